/*
 * Displays one name/value row of a visual element tree and, while recording, records an assertion
 * on its value when the row's primitive is pressed. Setup stores the element, fills both fields,
 * sizes the row, and sets the panel to the accent color when the element is selected or the
 * background color otherwise. It then reapplies the theme so the color takes effect. The row is
 * sized so that the value field starts just after the name field, with a fixed gap between them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;


public class VisualElementController : BaseTreeElementController
{
    public GameObject PrimitivePrefab;
    public TMP_InputField Name;
    public List<TMP_Text> TextElements;
    public TMP_InputField Value;

    /// <summary>
    /// Gap in pixels between the name field and the value field, also counted in the row width.
    /// </summary>
    private int offsetBetweenKeyAndValue = 5;
    private EventTrigger eventTrigger;

    public ImageThemeColorController DropDownImageController;

    public void Setup(VisualElement visualElement, ElementsChanged elementsChanged, float elementHeight, float elementWidth, float valueWidth)
    {
        Element = visualElement;
        RectTransform nameRectTransform = Name.transform as RectTransform;
        eventTrigger = gameObject.GetComponent<EventTrigger>();

        Name.text = visualElement.Name;
        Value.text = visualElement.Value;
        setElementIndentationAndWidth(elementHeight, elementWidth, valueWidth, nameRectTransform);
        ElementsChanged = elementsChanged;
        // Applies the match highlight to the drop-down image and text elements using state from
        // the base class.
        MatchedElement(DropDownImageController, TextElements);
        if (Element.isSelected)
        {
            PanelColor.ImageColorOption = ImageColorOptions.accent;
        }
        else
        {
            PanelColor.ImageColorOption = ImageColorOptions.background;
        }
        // Needed after changing ImageColorOption, since the option alone does not recolor the
        // panel.
        PanelColor.ThemeChanged();
    }

    private void setElementIndentationAndWidth(float elementHeight, float elementWidth,float valueWidth, RectTransform nameRectTransform)
    {
        int indentation = 0;

        RectTransform rt = transform as RectTransform;
        rt.offsetMin = Vector2.right * indentation;
        rt.offsetMax = new Vector2(0, rt.offsetMax.y);
        // Row width is name width plus value width plus the gap; for example, 100 and 200 give
        // 305.
        rt.sizeDelta = new Vector2(elementWidth + valueWidth + offsetBetweenKeyAndValue, elementHeight);

        nameRectTransform.sizeDelta = new Vector2(elementWidth, elementHeight);

        RectTransform valueRectTransform = Value.transform as RectTransform;
        // Moves the value field's left edge past the name and gap, so with a name width of 100 it
        // starts at 105.
        valueRectTransform.offsetMin = new Vector2(elementWidth + offsetBetweenKeyAndValue, valueRectTransform.offsetMin.y);
        valueRectTransform.sizeDelta = new Vector2(valueWidth, elementHeight);
    }

    public override void DropDownPressed()
    {
    }

    public override void PrimitivePressed()
    {
        // Outside recording, pressing the primitive has no effect.
        if (!RecorderController.Instance.IsRecording)
        {
            return;
        }
        VisualElement visualElement = (VisualElement)Element;
        // Records a check that the element at this path has the value currently displayed.
        RecorderController.Instance.Register(new GetVisualElementProperty(visualElement.GetPath(), visualElement.Value));

        Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details(new string[] { "action=record_command", "details=assert" }));
        Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details(new string[] { "action=assert", "details=" + visualElement.GetPath() }));

    }
}
