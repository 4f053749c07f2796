/*
 * Lists UI element properties as flat key/value rows. Each entry of the dictionary delivered by
 * the UIToolkitPropertiesChanged event becomes a root VisualElement, with its value text on one
 * line. Widths are single values rather than per generation. Every row shares the widest key as
 * its key width, and slot 0 holds the widest key plus the widest value.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class UIToolkitPropertiesController : BaseTreeViewController
{
    [SerializeField] public ThemeData ThemeData;

    protected float CurrentMaxKeyLength;

    protected float CurrentMaxValueLength;

    private SearchFields searchFields;

    public void Awake()
    {
        base.Awake();
        UiEvents.Instance.UIToolkitPropertiesChanged += uiToolkitPropertiesChanged;
        // The search field is looked up under the parent transform, and Clear tolerates it being
        // absent.
        searchFields = transform.parent.GetComponentInChildren<SearchFields>();
    }

    public override float GetElementMaxWidth()
    {
        if (CurrentMaxElementLength.Count == 0) return 0;

        return CurrentMaxElementLength[0];
    }

    public override void Setup(object element, GameObject gameObject)
    {
        VisualElement visualElement = element as VisualElement;
        int height = GetElementHeight();
        float keyLength = CurrentMaxKeyLength;
        float longestValue = visualElement.Value != null ? GetTextSize(visualElement.Value) : 0;
        // Every row takes the shared width from slot 0.
        gameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(CurrentMaxElementLength[0], GetElementHeight());
        gameObject.GetComponent<VisualElementController>().Setup(visualElement, ElementsChanged, height, keyLength, longestValue);
    }

    protected override BaseTreeElement CreateTreeElement(object information, BaseTreeElement parent, bool isExpanded)
    {
        // Only string-to-object pairs become rows; any other input yields null. A null value is
        // shown as empty text, and newlines are removed so the value fits one row.
        if (information is KeyValuePair<string, object>)
        {
            KeyValuePair<string, object> informationKeyValuePair = (KeyValuePair<string, object>)information;
            VisualElement elementParent = (VisualElement)parent;
            string value = informationKeyValuePair.Value == null ? "" : informationKeyValuePair.Value.ToString();
            value = value.Replace(Environment.NewLine, "");
            if (CurrentMaxElementLength.Count == 0)
            {
                CurrentMaxElementLength.Add(0);
            }

            CurrentMaxKeyLength = Mathf.Max(CurrentMaxKeyLength, GetTextSize(informationKeyValuePair.Key));
            CurrentMaxValueLength = Mathf.Max(CurrentMaxValueLength, GetTextSize(value));

            // For example, a widest key of 80 and a widest value of 120 give a row width of 200,
            // even if no single row holds both.
            CurrentMaxElementLength[0] = Mathf.Max(CurrentMaxElementLength[0], CurrentMaxKeyLength + CurrentMaxValueLength);

            return new VisualElement(elementParent, informationKeyValuePair.Key, isExpanded, value);
        }
        return null;
    }

    public override void Clear()
    {
        base.Clear();
        CurrentMaxKeyLength = 0;
        CurrentMaxValueLength = 0;
        searchFields?.ClearSolution();
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.UIToolkitPropertiesChanged -= uiToolkitPropertiesChanged;
    }

    private void uiToolkitPropertiesChanged(Dictionary<string, object> properties)
    {
        if (properties == null)
        {
            return;
        }

        // Rows are appended to the existing list; a null dictionary leaves the tree untouched.
        foreach (var keyValue in properties)
        {
            TreeElements.Add(CreateTreeElement(keyValue, null, false));
        }

        ElementsChanged.Invoke();
    }
}
