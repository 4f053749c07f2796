/*
 * Context menu for the hierarchy view. The ShowHierarchyMenu event opens it at the mouse position,
 * with its pivot placed on the corner given by a Direction, and stores the scene it was opened
 * for. Its actions expand or collapse all children through UiEvents, or ask
 * AltTesterDesktopController to unload that scene or to call OnLoadScene on it with true. Each
 * action closes the menu, and Update also closes it on a left click outside its rectangle or on
 * any scroll.
 */
using System.Resources;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Says which corner of the menu sits at the click point; activateMenu turns it into a
/// RectTransform pivot.
/// </summary>
enum Direction
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}

public class MenuController : MonoBehaviour
{
    public GameObject Menu;
    public SceneData SceneData;
    public Button UnloadSceneButton;
    public Button UnloadOtherSceneButton;
    private TextThemeController unloadSceneTextThemeController;
    private TextThemeController unloadOtherScenesTextThemeController;
    private TMP_Text unloadSceneText;
    private TMP_Text unloadOtherScenesText;
    Color disableColor = new Color(0.55f, 0.55f, 0.55f);

    private RectTransform menuRectTransform;
    /// <summary>
    /// Overwritten each time the menu opens, so the unload actions act on the scene of the most
    /// recent open.
    /// </summary>
    private string sceneName;

    protected void Start()
    {
        // The menu can only be opened once Start has subscribed this handler; OnDestroy removes
        // it.
        UiEvents.Instance.ShowHierarchyMenu += activateMenu;

        // GetComponentInChildren also searches the button's own object, and by default it finds
        // only active components.
        unloadSceneTextThemeController = this.UnloadSceneButton.GetComponentInChildren<TextThemeController>();
        unloadOtherScenesTextThemeController = this.UnloadOtherSceneButton.GetComponentInChildren<TextThemeController>();
        unloadSceneText = this.UnloadSceneButton.GetComponentInChildren<TMP_Text>();
        unloadOtherScenesText = this.UnloadOtherSceneButton.GetComponentInChildren<TMP_Text>();

        // Cached for the hit test in Update.
        menuRectTransform = Menu.GetComponent<RectTransform>();
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.ShowHierarchyMenu -= activateMenu;
    }

    protected void Update()
    {
        // Example: a left press outside the menu rectangle closes it, while a press inside leaves
        // it open so that a menu button can take the click. Any nonzero scroll closes it. The null
        // camera is the value used for screen-space overlay canvases.
        if ((Input.GetKeyDown(KeyCode.Mouse0) && !RectTransformUtility.RectangleContainsScreenPoint(this.menuRectTransform, Input.mousePosition, null)) ||
            (Input.mouseScrollDelta != Vector2.zero))
        {
            Menu.SetActive(false);
        }
    }

    public void OnExpandAllChildrenInScene()
    {
        UiEvents.Instance.OnExpandChildrenInScene();
        Menu.SetActive(false);
    }

    public void OnCollapseAllChildrenInScene()
    {
        UiEvents.Instance.OnCollapseChildrenInScene();
        Menu.SetActive(false);
    }

    public void UnloadScene()
    {
        AltTesterDesktopController.Instance.OnUnloadScene(sceneName);
        Menu.SetActive(false);
    }

    public void UnloadOtherScenes()
    {
        AltTesterDesktopController.Instance.OnLoadScene(sceneName, true);
        Menu.SetActive(false);
    }

    private void activateMenu(Vector3 mousePos, string sceneName, Direction direction)
    {
        this.sceneName = sceneName;
        Menu.SetActive(true);

        // Both unload actions are disabled when only one scene is loaded, or when the entry is
        // DontDestroyOnLoad or UIToolkit Elements.
        if (this.SceneData.loadedScenesCount == 1 || sceneName.Equals("DontDestroyOnLoad") || sceneName.Equals("UIToolkit Elements"))
        {
            this.UnloadSceneButton.interactable = false;
            this.UnloadOtherSceneButton.interactable = false;
            // The custom-color flag goes with the 0.6 alpha that dims the text; the other branch
            // sets the flag back to false and the alpha to 1.
            this.unloadSceneTextThemeController.CustomFontColor = true;
            // for some reason UnloadOtherSceneButton button changes the color even if interactable = false;
            this.unloadSceneText.color = new Color(AltTesterDesktopController.Instance.ThemeData.TextColor.r, AltTesterDesktopController.Instance.ThemeData.TextColor.g, AltTesterDesktopController.Instance.ThemeData.TextColor.b, 0.6f);
            
            this.unloadOtherScenesTextThemeController.CustomFontColor = true;
            // for some reason UnloadOtherSceneButton button changes the color even if interactable = false;
            this.unloadOtherScenesText.color = new Color(AltTesterDesktopController.Instance.ThemeData.TextColor.r, AltTesterDesktopController.Instance.ThemeData.TextColor.g, AltTesterDesktopController.Instance.ThemeData.TextColor.b, 0.6f);
        }
        else
        {
            this.UnloadSceneButton.interactable = true;
            this.UnloadOtherSceneButton.interactable = true;
            this.unloadSceneTextThemeController.CustomFontColor = false;
            this.unloadSceneText.color = new Color(AltTesterDesktopController.Instance.ThemeData.TextColor.r, AltTesterDesktopController.Instance.ThemeData.TextColor.g, AltTesterDesktopController.Instance.ThemeData.TextColor.b, 1f);
            
            this.unloadOtherScenesTextThemeController.CustomFontColor = false;
            this.unloadOtherScenesText.color = new Color(AltTesterDesktopController.Instance.ThemeData.TextColor.r, AltTesterDesktopController.Instance.ThemeData.TextColor.g, AltTesterDesktopController.Instance.ThemeData.TextColor.b, 1f);
        }

        RectTransform rectTransform = Menu.GetComponent<RectTransform>();
        switch (direction)
        {
            case Direction.TopLeft:
                // Pivot (0, 1) puts the menu's top-left corner at the click, so the menu opens to
                // the right and downward; each other case picks a different corner.
                rectTransform.pivot = new Vector2(0, 1);
                break;
            case Direction.TopRight:
                rectTransform.pivot = new Vector2(1, 1);
                break;
            case Direction.BottomLeft:
                rectTransform.pivot = new Vector2(0, 0);
                break;
            case Direction.BottomRight:
                rectTransform.pivot = new Vector2(1, 0);
                break;
        }

        // Position is set after the pivot so that the chosen corner, not the center, lands on the
        // mouse point.
        rectTransform.position = new Vector3(mousePos.x, mousePos.y, mousePos.z);
        // Moves the menu to the end of its parent's children, so it draws above its siblings.
        rectTransform.SetAsLastSibling();
    }
}
