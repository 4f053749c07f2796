/*
 * Keeps the inspector's select button and action-type dropdown in step with the current screen
 * action, and announces every change through UiEvents as a ScreenAction. Awake finds its UI
 * objects by scene path, wires the button and dropdown, and starts in Selecting mode. The
 * isSelecting flag decides whether a click on the select button switches to the dropdown's action
 * or back to selecting, and SetSelectButtonColor shows that flag on the button's two text parts. A
 * FREEMIUM license disables the button, shows the lock panels and forces selecting mode.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ActionsController : MonoBehaviour
{
    /// <summary>
    /// True while selecting mode is active; selectButtonClicked reads it to choose which way to
    /// toggle.
    /// </summary>
    private bool isSelecting = true;

    private Button selectButton;
    public TMP_Dropdown actionTypeDropdown;

    private TextThemeController select_cursor;
    private TextThemeController select_square;

    public GameObject LockedPanelActionType;
    public GameObject LockedPanelTimeSlider;

    protected void Awake()
    {
        // These lookups use fixed scene paths, so renaming or moving those objects makes Find
        // return null and the GetComponent calls throw here in Awake.
        select_cursor = GameObject.Find("SelectObject/Button/Cursor").GetComponent<TextThemeController>();
        select_square = GameObject.Find("SelectObject/Button/Square").GetComponent<TextThemeController>();
        selectButton = GameObject.Find("SelectObject/Button").GetComponent<Button>();
        LockedPanelTimeSlider = GameObject.Find("TimeScale/LockedGameObject");
        LockedPanelActionType = GameObject.Find("ActionTypeHolder/Dropdown/Template/Viewport/LockedGameObject");
        selectButton.onClick.AddListener(selectButtonClicked);
        // Announces Selecting at start so listeners begin in the same mode as isSelecting.
        UiEvents.Instance.OnScreenActionChanged(ScreenAction.Selecting);
        // Any change of dropdown value leaves selecting mode at once, just as clicking the button
        // while selecting does.
        actionTypeDropdown.onValueChanged.AddListener(delegate { SetActionType(actionTypeDropdown); });
        UiEvents.Instance.SubscriptionStatusChanged += new UiEvents.SubscriptionStatusChangedEventHandler(onSubscriptionStatusChanged);
        isSelecting = true;
    }

    protected void OnDestroy()
    {
        // Removing a newly built delegate works because delegates with the same target and method
        // compare equal.
        UiEvents.Instance.SubscriptionStatusChanged -= new UiEvents.SubscriptionStatusChangedEventHandler(onSubscriptionStatusChanged);
    }

    private void selectButtonClicked()
    {
        if (isSelecting)
        {
            SetActionType(actionTypeDropdown);
        }
        else
        {
            SetCurrentAction(0);
            isSelecting = true;
            SetSelectButtonColor(true);
        }
    }

    /// <summary>
    /// Dropdown index 0 maps to action 1 (Press); every other index maps to action 2 (Swipe).
    /// </summary>
    private void SetActionType(TMP_Dropdown dropdown)
    {
        isSelecting = false;
        SetSelectButtonColor(false);
        if (dropdown.value == 0)
        {
            SetCurrentAction(1);
        }
        else
        {
            SetCurrentAction(2);
        }
    }

    /// <summary>
    /// True paints both glyphs with the theme button color and marks them as custom colors; false
    /// clears that mark and uses the theme text color at 30% alpha, so the button looks dimmed.
    /// </summary>
    private void SetSelectButtonColor(bool green)
    {
        Color buttonColorTheme = AltTesterDesktopController.Instance.ThemeData.ButtonColor;
        Color textColor = AltTesterDesktopController.Instance.ThemeData.TextColor;
        Color transparentTextColor = new Color(textColor.r, textColor.g, textColor.b, 0.3f);
        if (green)
        {

            select_cursor.CustomFontColor = true;
            select_cursor.GetComponent<TMP_Text>().color = buttonColorTheme;
            select_square.CustomFontColor = true;

            select_square.GetComponent<TMP_Text>().color = buttonColorTheme;

        }
        else
        {
            select_cursor.CustomFontColor = false;
            select_cursor.GetComponent<TMP_Text>().color = transparentTextColor;
            select_square.CustomFontColor = false;
            select_square.GetComponent<TMP_Text>().color = transparentTextColor;
        }
    }

    /// <summary>
    /// Freemium locks the controls and forces selecting mode; any other license only unlocks them
    /// and leaves the current action as it was.
    /// </summary>
    private void onSubscriptionStatusChanged(LicenseType licenseType)
    {
        bool isFreemium = licenseType == LicenseType.FREEMIUM;
        selectButton.interactable = !isFreemium;
        LockedPanelTimeSlider.SetActive(isFreemium);
        LockedPanelActionType.SetActive(isFreemium);
        if (isFreemium)
        {
            SetSelectButtonColor(true);
            isSelecting = true;
            SetCurrentAction(0);
        }
    }

    /// <summary>
    /// Maps the codes 0, 1, 2 and 4 to screen actions; any other value, such as 3, stays Selecting,
    /// and the result is broadcast even when it has not changed.
    /// </summary>
    public void SetCurrentAction(int value)
    {
        ScreenAction screenAction = ScreenAction.Selecting;
        switch (value)
        {
            case 0:
                screenAction = ScreenAction.Selecting;
                break;
            case 1:
                screenAction = ScreenAction.Press;
                break;
            case 2:
                screenAction = ScreenAction.Swipe;
                break;
            case 4:
                screenAction = ScreenAction.Swiping;
                break;
        }
        UiEvents.Instance.OnScreenActionChanged(screenAction);
    }
}
