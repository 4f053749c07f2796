/*
 * Row view for one FieldElement in the fields tree. Setup shows either the primitive layout, with
 * name and value inputs, or the non-primitive layout, with a name and a dropdown. It then sizes
 * and indents the row, applies match coloring and picks the accent or background panel color from
 * the selection. The first time a non-primitive row is expanded, it asks
 * AltTesterDesktopController for the row's contents, using the selected object, the selected
 * component and the element's path. Pressing a primitive row while recording registers a property
 * assertion and logs two tracker entries.
 */
using System.Collections.Generic;
using AltTester.AltTesterSDK.Driver;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class FieldController : BaseTreeElementController
{
    public GameObject PrimitivePrefab;
    public GameObject NonPrimitivePrefab;
    public TMP_InputField PrimitiveName;
    public List<TMP_Text> TextElements;
    public TMP_InputField PrimitiveValue;
    public TMP_InputField NonPrimitiveName;
    public TMP_Text NonPrimitiveText;
    private EventTrigger eventTrigger;
    public ImageThemeColorController DropDownImageController;
    private int offsetBetweenKeyAndValue = 5;
    public void Setup(FieldElement fieldElement, ElementsChanged elementsChanged, float elementHeight, float elementWidth, float valueWidth)
    {
        Element = fieldElement;
        // The primitive name field is the default, and it is replaced below for non-primitive
        // rows.
        RectTransform nameRectTransform = PrimitiveName.transform as RectTransform;

        eventTrigger = GetComponent<EventTrigger>();
        if (fieldElement.Type == AltType.PRIMITIVE)
        {
            PrimitivePrefab.SetActive(true);
            NonPrimitivePrefab.SetActive(false);

            PrimitiveName.text = fieldElement.Name;
            PrimitiveValue.text = fieldElement.Value;
        }
        else {
            PrimitivePrefab.SetActive(false);
            NonPrimitivePrefab.SetActive(true);

            NonPrimitiveName.text = fieldElement.Name;
            SetToggleOrientation();
            nameRectTransform = NonPrimitiveName.transform as RectTransform;
        }
        setElementIndentationAndWidth(elementHeight, elementWidth, valueWidth, nameRectTransform);

        // The event is assigned here because ToggleElement raises it when the row is expanded or
        // collapsed.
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

    private void setElementIndentationAndWidth(float elementHeight, float elementWidth, float valueWidth, RectTransform nameRectTransform)
    {
        RectTransform rectTransform = transform as RectTransform;
        int generation = ((FieldElement)Element).Generation;
        // The indent is 15 units per generation, so generation 2 is indented by 30.
        int elementOffsetBasedOnGeneration =  generation * 15;
        rectTransform.offsetMin = Vector2.right * elementOffsetBasedOnGeneration;
        rectTransform.offsetMax = new Vector2(0, rectTransform.offsetMax.y);

        // The row width is name width plus the 5-unit gap plus value width; for example, a name of
        // 100 and a value of 80 give a width of 185.
        rectTransform.sizeDelta = new Vector2(elementWidth + valueWidth + offsetBetweenKeyAndValue , elementHeight);
        nameRectTransform.sizeDelta = new Vector2(elementWidth , elementHeight);
        RectTransform valueRectTransform = PrimitiveValue.transform as RectTransform;
        // The value field starts where the name ends, plus the gap.
        valueRectTransform.offsetMin = new Vector2(elementWidth + offsetBetweenKeyAndValue, valueRectTransform.offsetMin.y);
        valueRectTransform.sizeDelta = new Vector2(valueWidth,elementHeight );
    }

    public override void DropDownPressed()
    {

        // ContentLoaded is set right after the request is sent, before any reply, so later presses
        // do not send it again.
        if (!((FieldElement)Element).ContentLoaded)
        {
            AltTesterDesktopController.Instance.OnGetProperty(AltTesterDesktopController.Instance.SelectedObject, ElementInfoController.Instance.ElementInfoData.SelectedComponent, ((FieldElement)Element).GetPath(), (FieldElement)Element);
            ((FieldElement)Element).ContentLoaded = true;
        }
        
        ToggleElement();
        UiEvents.Instance.OnElementsExpand();
    }

    public override void PrimitivePressed()
    {
        // Outside recording, pressing a primitive row does nothing.
        if (!RecorderController.Instance.IsRecording) return;

        string propertyPath = ((FieldElement)Element).GetPath();
        // The assertion records the value currently shown in the input as the expected value.
        RecorderController.Instance.Register(new GetComponentProperty(new GetPropertyInfoCommandParams()
        {
            AltComponent = ElementInfoController.Instance.ElementInfoData.SelectedComponent,
            PropertyPath = propertyPath,
            Value = PrimitiveValue.text
        }));
        Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details(new string[] { "action=record_command", "details=assert" }));
        Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details(new string[] { "action=assert", "details=" + propertyPath }));
    }
}
