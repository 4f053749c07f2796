/*
 * Base data source for a scrolling tree view. Subclasses turn data into BaseTreeElement nodes
 * through CreateTreeElement and fill TreeElements, and GetElements returns only the visible nodes
 * in list order. Awake creates the ElementsChanged event and keeps the prefab's text component as
 * the measuring tool for GetTextSize, so both must exist before rows are measured or toggled.
 * Clear empties both the nodes and the width list.
 */
using System.Collections.Generic;
using AltTester.AltTesterSDK.Driver;
using TMPro;
using UnityEngine;
public abstract class BaseTreeViewController : MonoBehaviour, IScrollableElements
{
    public GameObject Prefab;
    public List<BaseTreeElement> TreeElements;
    public ElementsChanged ElementsChanged { get;private set; }
    protected float FontSize;
    private TMP_Text testText;
    protected BaseTreeViewController()
    {
        TreeElements = new List<BaseTreeElement>();
    }

    protected void Awake()
    {
        ElementsChanged = new ElementsChanged();
        TMP_Text textComponent =  Prefab.GetComponentInChildren<TMP_Text>();
        FontSize = textComponent.fontSize;
        testText = textComponent;
    }

    /// <summary>
    /// This starts with a single zero entry, but Clear empties it completely.
    /// </summary>
    protected List<float> CurrentMaxElementLength = new List<float>() { 0 };
    
    public abstract void Setup(object element, GameObject gameObject);

    protected abstract BaseTreeElement CreateTreeElement(object information, BaseTreeElement parent, bool isExpanded);

    public int GetElementHeight()
    {
        // The row height is the prefab's sizeDelta.y, truncated to an int.
        return (int)Prefab.transform.GetComponent<RectTransform>().sizeDelta.y;
    }

    public abstract float GetElementMaxWidth();

    public virtual GameObject GetElementPrefab(object element)
    {
        return Prefab;
    }

    public IEnumerable<object> GetElements()
    {
        return getVisibleElements();
    }

    public virtual void Clear()
    {
        TreeElements.Clear();
        CurrentMaxElementLength.Clear();
    }


    protected void AddHeaderAndHisChildToList<T>(List<T> list, string headerName)
    {
        // The header has no parent and starts expanded, while its children start collapsed.
        // Nothing at all is added for an empty list, so an empty group gets no header row.
        BaseTreeElement headerElement = CreateTreeElement(headerName, null,true);
        if(list.Count != 0)
        {
            TreeElements.Add(headerElement);
            foreach (var element in list)
            {
                TreeElements.Add(CreateTreeElement(element, headerElement, false));
            }
        }          
    }
    private IEnumerable<object> getVisibleElements()
    {
       List<BaseTreeElement> fieldElements = new List<BaseTreeElement>();

        for(int i = 0; i < TreeElements.Count; ++i)
        {
            // IsVisible walks up the parents, so each check costs one step per ancestor.
            if (TreeElements[i].IsVisible())
            {
                fieldElements.Add(TreeElements[i]);
            }
        }
        return fieldElements;
    }

    public float GetTextSize(string text)
    {
        Vector2 values = testText.GetPreferredValues(text);
        // This adds a 20% margin to the preferred width, so text measuring 100 units reports 120.
        return values.x * 1.2f;
    }
}
