/*
 * Builds the expandable tree of a selected component's fields or properties, shown as key/value
 * rows. Each instance works in one mode, picked by DisplayFields in Awake. It fills its list when
 * the matching UI event delivers class and inherited entries, which go under two header rows. When
 * the user expands an object or array row, the ComponentPropertyAdded event delivers that row's
 * JSON value. The value is either split into child rows inserted right after the parent, or
 * collapsed into a primitive value shown on the parent. Per-generation maximum key and value text
 * widths are kept in parallel lists and drive row layout and the overall tree width.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AltTester.AltTesterSDK.Driver;

public class FieldsViewController : BaseTreeViewController
{

    /// <summary>
    /// Set in the editor before Awake. True subscribes to field events and false to property
    /// events; OnDestroy needs the same value to unsubscribe the matching handler.
    /// </summary>
    [HideInInspector] public bool DisplayFields;
    [HideInInspector] public ElementInfoData ElementInfoData;

    /// <summary>
    /// Indexed by generation (depth), this holds the widest key text seen at that depth. It stays
    /// the same length as the base CurrentMaxElementLength and CurrentMaxValueLength because
    /// addNewGenerationInLengthLists grows all three together.
    /// </summary>
    protected List<float> CurrentMaxKeyLength = new List<float>();
    /// <summary>
    /// Widest primitive value text per generation. Object and array rows add nothing here until
    /// they are turned into primitives.
    /// </summary>
    protected List<float> CurrentMaxValueLength = new List<float>();
    /// <summary>
    /// Stays UNKNOWN until GameEngineReceived fires. OnEnable reads it to choose between requesting
    /// fields or properties.
    /// </summary>
    private GameEngine gameEngine = GameEngine.UNKNOWN;
    protected void Awake()
    {
        base.Awake();
        if (DisplayFields)
        {
            UiEvents.Instance.ComponentFieldsChanged += onFieldsForComponentChanged;
        }
        else
        {
            UiEvents.Instance.ComponentPropertiesChanged += onPropertiesForComponentChanged;
        }
        UiEvents.Instance.ComponentPropertyAdded += getPropertyValue;
        UiEvents.Instance.GameEngineReceived += onGameEngineReceived;
        // The object starts hidden once its handlers are subscribed; the data request waits for
        // OnEnable.
        this.gameObject.SetActive(false);
    }

    protected void OnDestroy()
    {
        if (DisplayFields)
        {
            UiEvents.Instance.ComponentFieldsChanged -= onFieldsForComponentChanged;
        }
        else
        {
            UiEvents.Instance.ComponentPropertiesChanged -= onPropertiesForComponentChanged;
        }
        UiEvents.Instance.ComponentPropertyAdded -= getPropertyValue;
        UiEvents.Instance.GameEngineReceived -= onGameEngineReceived;
    }

    protected void OnEnable()
    {
        // Data is requested only when the tree is empty, so reopening the panel reuses the loaded
        // rows. When the engine is UNREAL, the fields view asks for properties instead of fields.
        if (TreeElements.Count == 0)
        {
            if (DisplayFields && gameEngine != GameEngine.UNREAL)
            {
                AltTesterDesktopController.Instance.OnGetAllFields(AltTesterDesktopController.Instance.SelectedObject, ElementInfoData.SelectedComponent);
            }
            else
            {
                AltTesterDesktopController.Instance.OnGetAllProperties(AltTesterDesktopController.Instance.SelectedObject, ElementInfoData.SelectedComponent);

            }
        }
        // The redraw runs either way; requested data arrives later through the event handlers.
        ElementsChanged.Invoke();
    }

    public override void Setup(object element, GameObject gameObject)
    {
        FieldElement fieldElement = element as FieldElement;
        int height = GetElementHeight();
        // The key column width comes from the widest key in the element's own generation plus
        // padding (see GetKeyMaxWidth), so keys at the same depth line up.
        float keyLength = GetKeyMaxWidth(fieldElement.Generation);
        float longestValue = fieldElement.Value != null ? GetTextSize(fieldElement.Value) : 0;

        gameObject.GetComponent<FieldController>().Setup(fieldElement, ElementsChanged, height, keyLength, longestValue);
    }

    protected override BaseTreeElement CreateTreeElement(object information, BaseTreeElement parent, bool isExpanded)
    {
        // A null parent means a header row. Every non-header entry must have a parent, because its
        // Generation is read below.
        FieldElement fieldParent = (FieldElement)parent;

        // A width slot must exist before anything writes to it. Index 0 is needed for a header,
        // and index parent.Generation + 1 is needed for a child entry. For example, a parent at
        // generation 0 needs a Count of at least 2.
        if (fieldParent == null && CurrentMaxElementLength.Count == 0)
        {
            addNewGenerationInLengthLists();
        }

        if (fieldParent != null && CurrentMaxElementLength.Count <= fieldParent.Generation + 1)
        {
            addNewGenerationInLengthLists();
        }

        // Strings are header names such as ClassFields. Headers sit at generation 0, are created
        // as OBJECT with an empty value, and reset that generation's value width to 0.
        string headerName = information as string;
        if (headerName != null)
        {
            CurrentMaxElementLength[0] = Mathf.Max(CurrentMaxElementLength[0], GetTextSize(headerName));
            CurrentMaxKeyLength[0] = Mathf.Max(CurrentMaxKeyLength[0], GetTextSize(headerName));
            CurrentMaxValueLength[0] = 0;

            return new FieldElement(AltType.OBJECT, fieldParent, headerName, "", -1, 0, true, isExpanded);
        }

        // Anything that is not a string must be an AltProperty. Primitives count both name and
        // value toward the element width; other types count only the name.
        AltProperty altProperty = (AltProperty)information;

        float valueTextLength = altProperty.type == AltType.PRIMITIVE
        ? GetTextSize(altProperty.name) + GetTextSize(altProperty.value) 
        : GetTextSize(altProperty.name);
        CurrentMaxElementLength[fieldParent.Generation + 1] = Mathf.Max(CurrentMaxElementLength[fieldParent.Generation + 1], valueTextLength);
        CurrentMaxKeyLength[fieldParent.Generation + 1] = Mathf.Max(CurrentMaxKeyLength[fieldParent.Generation + 1], GetTextSize(altProperty.name));
        float valueTextSize = altProperty.type == AltType.PRIMITIVE
        ? GetTextSize(altProperty.value) : 
        0;

        CurrentMaxValueLength[fieldParent.Generation + 1] = Mathf.Max(CurrentMaxValueLength[fieldParent.Generation + 1], valueTextSize);

        // Index -1 marks a named entry; array children get their position instead.
        return new FieldElement(altProperty.type, fieldParent, altProperty.name, altProperty.value, -1, fieldParent.Generation + 1, false, isExpanded);
    }
    /// <summary>
    /// Adds one generation slot to all three width lists at once, so they stay the same length.
    /// </summary>
    private void addNewGenerationInLengthLists()
    {
        CurrentMaxElementLength.Add(0);
        CurrentMaxKeyLength.Add(0);
        CurrentMaxValueLength.Add(0);
    }
    private void onPropertiesForComponentChanged(List<AltProperty> classProperties, List<AltProperty> inheritedPropeties, AltComponent altComponent)
    {
        processResponse(classProperties, inheritedPropeties, altComponent, "Properties");
    }
    private void onFieldsForComponentChanged(List<AltProperty> classFields, List<AltProperty> inheritedFields, AltComponent altComponent)
    {
        processResponse(classFields, inheritedFields, altComponent, "Fields");
    }

    /// <summary>
    /// Replaces the whole tree. It clears rows and widths, then adds the class list and the
    /// inherited list, each under its own header. For example, type "Fields" gives the headers
    /// ClassFields and InheritedFields.
    /// </summary>
    private void processResponse(List<AltProperty> classList, List<AltProperty> inheritedList, AltComponent altComponent, string type)
    {
        Clear();

        AddHeaderAndHisChildToList(classList, $"Class{type}");
        AddHeaderAndHisChildToList(inheritedList, $"Inherited{type}");

        ElementsChanged.Invoke();
    }
    private void getPropertyValue(JToken propertyValueJson, FieldElement parent)
    {
        // Both the fields view and the properties view receive this event; only the view whose
        // list holds the parent reacts.
        if (!TreeElements.Contains(parent))
        {
            return;
        }

        // A missing value becomes the text null on the parent. An array is detected from either
        // the parent's declared type or the JSON itself. A parent typed ARRAY whose JSON is not an
        // array is made primitive inside addPropertyFromArray.
        if (propertyValueJson == null)
        {
            transformToPrimitive(propertyValueJson, parent);
        }
        else if (parent.Type == AltType.ARRAY || propertyValueJson.Type == JTokenType.Array)
        {
            addPropertyFromArray(propertyValueJson, parent);
        }
        else
        {
            addPropertyFromObject(propertyValueJson, parent);
        }
        ElementsChanged.Invoke();

        // Listeners are notified only after the new rows have been inserted.
        UiEvents.Instance.OnElementsExpand();
    }
    private void addPropertyFromObject(JToken propertyValueJson, FieldElement parent)
    {
        try
        {
            // A non-object token or an empty object has no children to show, so its text is put on
            // the parent instead.
            JObject jobject = propertyValueJson as JObject;

            if (jobject == null || !jobject.HasValues)
            {
                transformToPrimitive(propertyValueJson, parent);
                return;
            }

            List<FieldElement> newElements = new List<FieldElement>();
            // Children live one generation below the parent, so that width slot must exist before
            // the loop writes to it.
            if (parent != null && CurrentMaxElementLength.Count <= parent.Generation + 1)
            {
                addNewGenerationInLengthLists();
            }
            foreach (KeyValuePair<string, JToken> keyValue in jobject)
            {
                FieldElement elem;
                // Object and array children start collapsed with empty values and are filled later
                // when expanded. Primitive children store their value text and widen the value
                // column.
                switch (keyValue.Value.Type)
                {
                    case JTokenType.Object:
                        elem = new FieldElement(AltType.OBJECT, parent, keyValue.Key, "", -1, parent.Generation + 1, false, false);
                        break;
                    case JTokenType.Array:
                        elem = new FieldElement(AltType.ARRAY, parent, keyValue.Key, "", -1, parent.Generation + 1, false, false);
                        break;
                    case JTokenType.String:
                        elem = new FieldElement(AltType.PRIMITIVE, parent, keyValue.Key, keyValue.Value.ToString(), -1, parent.Generation + 1, true, false);
                        CurrentMaxValueLength[parent.Generation + 1] = Mathf.Max(CurrentMaxValueLength[parent.Generation + 1], GetTextSize(keyValue.Value.ToString()));
                        break;
                    default:
                        elem = new FieldElement(AltType.PRIMITIVE, parent, keyValue.Key, keyValue.Value.ToString(Formatting.None), -1, parent.Generation + 1, true, false);
                        CurrentMaxValueLength[parent.Generation + 1] = Mathf.Max(CurrentMaxValueLength[parent.Generation + 1], GetTextSize(keyValue.Value.ToString()));
                        break;

                }
                CurrentMaxKeyLength[parent.Generation + 1] = Mathf.Max(CurrentMaxKeyLength[parent.Generation + 1], GetTextSize(keyValue.Key));
                newElements.Add(elem);
            }

            // Inserting right after the parent in the flat list is what places the children under
            // it in display order.
            int index = TreeElements.IndexOf(parent);
            TreeElements.InsertRange(index + 1, newElements);
        }
        catch (JsonReaderException)
        {
            // A JsonReaderException falls back to showing the token as text on the parent.
            transformToPrimitive(propertyValueJson, parent);
        }
    }

    /// <summary>
    /// Turns an expandable row into a leaf. The parent's value becomes the compact JSON text, or
    /// null, and it widens the value column of the parent's own generation rather than a child's.
    /// </summary>
    private void transformToPrimitive(JToken value, FieldElement parent)
    {
        parent.Type = AltType.PRIMITIVE;
        parent.Value = (value == null) ? "null" : value.ToString(Formatting.None);
        CurrentMaxValueLength[parent.Generation] = Mathf.Max(CurrentMaxValueLength[parent.Generation], GetTextSize($"{parent.Value}"));
    }

    private void addPropertyFromArray(JToken propertyValueJson, FieldElement parent)
    {
        try
        {
            if (propertyValueJson.Type != JTokenType.Array)
            {
                transformToPrimitive(propertyValueJson, parent);
                return;
            }

            JArray jArray = propertyValueJson as JArray;
            if (!jArray.HasValues)
            {
                transformToPrimitive(propertyValueJson, parent);
                return;
            }

            // Array children are keyed by position: the first item is "0", the next "1", and so
            // on. The same number is stored as the element index.
            int index = 0;
            List<FieldElement> newElements = new List<FieldElement>();
            if (parent != null && CurrentMaxElementLength.Count <= parent.Generation + 1)
            {
                addNewGenerationInLengthLists();
            }
            foreach (JToken token in jArray)
            {
                FieldElement elem;
                switch (token.Type)
                {
                    case JTokenType.Object:
                        elem = new FieldElement(AltType.OBJECT, parent, $"{index}", "", index, parent.Generation + 1, false, false);
                        break;
                    case JTokenType.Array:
                        elem = new FieldElement(AltType.ARRAY, parent, $"{index}", "", index, parent.Generation + 1, false, false);
                        break;
                    case JTokenType.String:
                        {
                            // String items use the JValue's plain text; other primitives use
                            // compact JSON formatting.
                            JValue jValue = (JValue)token;
                            elem = new FieldElement(AltType.PRIMITIVE, parent, $"{index}", $"{jValue}", index, parent.Generation + 1, true, false);
                            CurrentMaxValueLength[parent.Generation + 1] = Mathf.Max(CurrentMaxValueLength[parent.Generation + 1], GetTextSize($"{jValue}"));
                        }
                        break;
                    default:
                        {
                            JValue jValue = (JValue)token;
                            elem = new FieldElement(AltType.PRIMITIVE, parent, $"{index}", jValue.ToString(Formatting.None), index, parent.Generation + 1, true, false);
                            CurrentMaxValueLength[parent.Generation + 1] = Mathf.Max(CurrentMaxValueLength[parent.Generation + 1], GetTextSize($"{jValue}"));
                        }
                        break;
                }
                // Key width is measured on the index text, for example "10" for the eleventh item.
                CurrentMaxKeyLength[parent.Generation + 1] = Mathf.Max(CurrentMaxKeyLength[parent.Generation + 1], GetTextSize($"{index}"));
                newElements.Add(elem);
                index += 1;
            }

            int insertIndex = TreeElements.IndexOf(parent);
            TreeElements.InsertRange(insertIndex + 1, newElements);
        }
        catch (JsonReaderException)
        {
            transformToPrimitive(propertyValueJson, parent);
        }
    }

    /// <summary>
    /// Returns the key column width for a depth: the widest key at that generation plus 10 points
    /// of padding, or 0 if that generation has no slot. For example, widths [80, 40] give 50 for
    /// generation 1 and 0 for generation 2.
    /// </summary>
    public float GetKeyMaxWidth(int generation)
    {
        if (CurrentMaxKeyLength.Count <= generation)
        {
            return 0;
        }
        return CurrentMaxKeyLength[generation] + 10;
    }

    public override void Clear()
    {
        base.Clear();
        // Also empties the per-generation key and value lists, so the next load starts measuring
        // from zero.
        CurrentMaxKeyLength.Clear();
        CurrentMaxValueLength.Clear();
    }
    /// <summary>
    /// Finds the widest row over all generations: key width plus value width plus 15 per level of
    /// indentation, then adds 25 of padding. For example, generation 1 with key 60 and value 100
    /// gives 175, so the result is 200 if that is the largest.
    /// </summary>
    public override float GetElementMaxWidth()
    {
        float maxLength = 0;
        for (int generation = 0; generation < CurrentMaxKeyLength.Count; generation++)
        {
            float currentGenerationKeyLength = CurrentMaxKeyLength[generation];
            float currentGenerationValueLength = CurrentMaxValueLength[generation];

            maxLength = Mathf.Max(maxLength, (currentGenerationKeyLength + currentGenerationValueLength) + generation * 15);
        }
        return maxLength + 25;
    }

    private void onGameEngineReceived(GameEngine gameEngine)
    {
        this.gameEngine = gameEngine;
    }
}
