using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ElementController : MonoBehaviour, IPointerClickHandler
{
    public bool IsExpandable = true;
    public bool IsExpanded = true;
    public HierarchyData HierarchyData;
    public LayoutElement LayoutElement;
    public RectTransform RectTransformPanel;
    public HierarchyElement HierarchyElement;
    public Image PanelImage;
    public Image DropDownImage;
    public TMP_Text SceneIconText;
    public TMP_Text ObjectTypeText;
    public TMP_Text Text;
    public bool IsSelected;
    public bool IsScene;
    public ThemeData ThemeData;
    public SettingsData SettingsData;

    public int ElementId
    {
        get
        {
            return HierarchyElement.Id;
        }
    }
    public Button ObjectSelectionButton;


    protected void Start()
    {
        UiEvents.Instance.ScreenSizeChanged += setElementIndentationAndWidth;
    }


    protected void OnDestroy()
    {
        UiEvents.Instance.ScreenSizeChanged -= setElementIndentationAndWidth;
    }

    public void Setup()
    {
        Text.text = HierarchyElement.Name;

        Text.color = new Color(Text.color.r, Text.color.g, Text.color.b, HierarchyElement.Enabled ? 1f : 0.6f);
        SetSelected(HierarchyElement.Selected);
        setElementIndentationAndWidth();
        setDropDownImageAngle();
        setSceneTypeObject();
        setObjectType();
    }

    private void setObjectType()
    {
        ObjectTypeText?.gameObject.SetActive(!HierarchyElement.IsScene);

        // According to the font characters table, different characters are used for the font  - 'Font Awesome 6 Brands Regular' and 'Font Awesome 6 Free Solid'
        // by adding the element 'br' or 'fa-solid' next to the index 'fa.shield' ; example: <text="fa-brands fa-unity"> 
        // https://docs.unity3d.com/Packages/com.unity.textmeshpro@1.2/manual/FontAssetsChooseFormatAndSettings.html#noteaboutfontawesome
        // https://fontawesome.com/v5/cheatsheet 
        // https://fontawesome.com/search?o=r&m=free&q=brand 
        ObjectTypeText.text = HierarchyElement.IsUiToolkit ? "\uf121" : "\uf1b2";
    }

    private void setSceneTypeObject()
    {
        SceneIconText?.gameObject.SetActive(HierarchyElement.IsScene);
        ObjectSelectionButton.enabled = !HierarchyElement.IsScene;

        // because the icon characters are from the FontAwesome library they are NOT shown in the Editor as UPPERCASE CHARACTERS
        // this is on purpose to further indicate that the characters are not that of a standard font and shouldn't be changed
        if (HierarchyElement.IsScene && SceneIconText != null)
        {
            SceneIconText.text = AppHolderController.Instance?.GameEngine == GameEngine.UNREAL ? "\uE85C" : "\uE049";
        }
    }

    private void setElementFontColor(Color fontColor)
    {
        var isHighlighted = fontColor.r == SettingsData.HighlightColor.r && fontColor.g == SettingsData.HighlightColor.g && fontColor.b == SettingsData.HighlightColor.b;
        Text.color = new Color(fontColor.r, fontColor.g, fontColor.b, Text.color.a);
        Text.GetComponent<TextThemeController>().CustomFontColor = isHighlighted;

        if (IsExpandable)
        {
            setImageThemeColorAndTextAlpha(DropDownImage, Text, isHighlighted, fontColor);
        }

        // The direct parent has the same controller to handle the font color,
        // which overrides this controller to choose the highlit color based on the setting values
        // that is why we do the isHighlighted check and not sending directly aprameters from the topt component
        if (HierarchyElement.IsScene)
        {
            setTextThemeColorAndTextAlpha(SceneIconText, Text, isHighlighted, fontColor);
        }
    }

    private static void setImageThemeColorAndTextAlpha(Image image, TMP_Text text, bool isHighlighted, Color fontColor)
    {
        var imageThemeColorController = image.GetComponent<ImageThemeColorController>();
        imageThemeColorController.CustomImageColor = isHighlighted;
        if (!isHighlighted)
        {
            imageThemeColorController.ThemeChanged();
        }
        image.color = new Color(fontColor.r, fontColor.g, fontColor.b, text.color.a);
    }

    private static void setTextThemeColorAndTextAlpha(TMP_Text icon, TMP_Text text, bool isHighlighted, Color fontColor)
    {
        if (icon == null)
        {
            return;
        }

        var iconThemeController = icon.GetComponent<TextThemeController>();

        if (iconThemeController != null)
        {
            iconThemeController.CustomFontColor = isHighlighted;
        }

        icon.color = new Color(fontColor.r, fontColor.g, fontColor.b, text.color.a);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right && HierarchyElement.IsScene)
        {
            UiEvents.Instance.OnRightClickSceneInHierarchy(HierarchyElement.Id, HierarchyElement.Name);
        }
    }

    public void OnElementClicked()
    {
        Tracker.Instance.AddTracker(TrackerCategory.INSPECTOR,
                    new Details(new string[]
                    {
                        "action=object_selected_from_hierarchy"
                    }));
        AltTesterDesktopController.Instance.OnSelectInHierarchy(HierarchyElement);
    }

    public void OnDropDownButtonClick()
    {
        AltTesterDesktopController.Instance.OnElementExpandToggled(HierarchyElement.Id);
    }

    public void SetSelected(bool isSelected)
    {
        IsSelected = isSelected;
        var highlightedColor = new Color(SettingsData.HighlightColor.r,
                                        SettingsData.HighlightColor.g,
                                        SettingsData.HighlightColor.b);
        setElementFontColor(HierarchyElement.Matched ? highlightedColor : ThemeData.TextColor);
        PanelImage.enabled = isSelected;
    }

    private void setElementIndentationAndWidth()
    {
        int indentation = HierarchyElement.Generation * 11 + 2;

        RectTransformPanel.offsetMin = Vector2.right * indentation;
        LayoutElement.preferredWidth = Mathf.Max(HierarchyData.ScrollWidth - 20, Text.preferredWidth + indentation + 15);
    }

    private void setDropDownImageAngle()
    {
        if (!IsExpandable)
        {
            return;
        }
        DropDownImage.rectTransform.eulerAngles = (HierarchyElement.Expanded ? Vector3.forward * -90 : Vector3.zero);
    }
}
