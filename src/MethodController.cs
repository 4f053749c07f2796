/*
 * Fills one row of the methods tree from a MethodElement. The name goes into the input field, and
 * the dropdown arrow shows only on top-level rows. The panel takes the accent colour when the
 * element is selected and the background colour otherwise. Pressing the dropdown toggles the row
 * and raises the expand event.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;

public class MethodController : BaseTreeElementController
{
    [SerializeField] public TMP_InputField NameInputField;
    [SerializeField] public ImageThemeColorController DropDownImageController;
    [SerializeField] public List<TMP_Text> TextElements;

    public void Setup(MethodElement methodElement, ElementsChanged elementsChanged)
    {
        Element = methodElement;
        NameInputField.text = methodElement.Name;
        DropDownImage.gameObject.SetActive(methodElement.Parent == null);
        SetToggleOrientation();
        ElementsChanged = elementsChanged;
        MatchedElement(DropDownImageController, TextElements);
        if (Element.isSelected)
        {
            PanelColor.ImageColorOption = ImageColorOptions.accent;
        }
        else
        {
            PanelColor.ImageColorOption = ImageColorOptions.background;
        }
        PanelColor.ThemeChanged();
    }

    public override void DropDownPressed()
    {
        ToggleElement();
        UiEvents.Instance.OnElementsExpand();
    }

    public override void PrimitivePressed()
    {
    }

}
