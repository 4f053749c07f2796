/*
 * Base behaviour for one row of a tree view, bound to a BaseTreeElement. Pointer enter and exit,
 * and enable and disable, switch the panel between the highlight and default theme colors, and the
 * highlight stays after exit while the element is selected. ToggleElement rotates the dropdown
 * arrow, flips IsExpanded and then raises ElementsChanged so the list can rebuild. MatchedElement
 * remembers the controllers it colored, so a HighlightColorChanged event can recolor them; until
 * it has run once, that refresh does nothing.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public abstract class BaseTreeElementController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public ImageThemeColorController PanelColor;
    public Image DropDownImage;
    public BaseTreeElement Element;
    public SettingsData SettingsData;
    public ElementsChanged ElementsChanged;
    public abstract void DropDownPressed();

    public abstract void PrimitivePressed();
    private ImageThemeColorController matchedDropDownImageController;
    private List<TMP_Text> matchedTextElements;
    protected void Awake()
    {
        highlightElement(false);
    }
    protected void ToggleElement()
    {
        SetToggleOrientation();
        Element.IsExpanded = !Element.IsExpanded;
        ElementsChanged.Invoke();
    }
    protected void SetToggleOrientation()
    {
        // The arrow is turned -90 degrees about Z while expanded and has no rotation while
        // collapsed.
        DropDownImage.rectTransform.eulerAngles = Element.IsExpanded ? Vector3.forward * -90 : Vector3.zero;
    }


    public void OnPointerEnter(PointerEventData eventData)
    {
        highlightElement(true);
    }

    private void highlightElement(bool isSelected)
    {
        PanelColor.ImageColorOption = isSelected ? ImageColorOptions.primaryColor : ImageColorOptions.backgroundDark;
        PanelColor.ThemeChanged();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // A selected element keeps its highlight after the pointer leaves.
        if (!Element.isSelected)
        {
            highlightElement(false);

        }
    }
    protected void OnEnable()
    {
        UiEvents.Instance.HighlightColorChanged += refreshMatchedColor;
    }
    
    protected void OnDisable()
    {
        UiEvents.Instance.HighlightColorChanged -= refreshMatchedColor;
        // Disabling resets the panel to the default color, so a hidden row does not keep its hover
        // highlight.
        highlightElement(false);
    }
    private void refreshMatchedColor()
    {
        // These stay null until MatchedElement has run, so a color event that arrives earlier is
        // ignored.
        if (matchedTextElements != null)
        {
            MatchedElement(matchedDropDownImageController, matchedTextElements);
        }
    }
    protected void MatchedElement(ImageThemeColorController DropDownImageController, List<TMP_Text> TextElements)
    {
        matchedDropDownImageController = DropDownImageController;
        matchedTextElements = TextElements;
        Color color;
        if (Element.isMatched)
        {
            // Only the RGB channels are copied, so the three-argument Color constructor gives the
            // highlight full alpha.
            color = new Color(SettingsData.HighlightColor.r, SettingsData.HighlightColor.g, SettingsData.HighlightColor.b);
        }
        else
        {
            color = AltTesterDesktopController.Instance.ThemeData.TextColor;
        }

        foreach (var textElement in TextElements)
        {
            // The text's custom-color flag follows isMatched and is set together with the color
            // itself.
            textElement.GetComponent<TextThemeController>().CustomFontColor = Element.isMatched;
            textElement.color = color;
        }
        DropDownImage.color = color;
        DropDownImageController.CustomImageColor = Element.isMatched;
    }
}
