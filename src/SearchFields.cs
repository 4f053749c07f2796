/*
 * Provides a case-insensitive name search over a tree view's elements, with the Up and Down arrows
 * cycling through the matches. Each search, whether from typing or from the ElementsExpand event,
 * rebuilds the list from BaseTreeViewController. It flags matches, selects and scrolls to the
 * first, updates the "n of m" label and fires the controller's ElementsChanged. ObjectsFound,
 * indexOfNextMatch and nrOfAllMatches together describe the current match.
 */
using AltTester.AltTesterSDK.Driver.Model;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SearchFields : MonoBehaviour
{
    public TMP_InputField SearchInputField;
    private string SearchValue;
    public TMP_Text placeholder;
    public Button ResetSearchButton;
    public BaseTreeViewController BaseTreeViewController;
    public TMP_Text CurrentMatchOutOfAllMatches;

    private List<BaseTreeElement> Objects = new List<BaseTreeElement>();
    private List<BaseTreeElement> ObjectsFound = new List<BaseTreeElement>();
    public ScrollRect ScrollRect;
    public ElementsChanged ElementsChanged { get; private set; }

    private Image Panel;

    /// <summary>
    /// This is the 0-based index into ObjectsFound of the selected match, and it is valid only
    /// while nrOfAllMatches is above zero.
    /// </summary>
    private int indexOfNextMatch = 0;
    private int nrOfAllMatches = 0;

    protected void Start()
    {
        UiEvents.Instance.ElementsExpand += searchForObjects;
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.ElementsExpand -= searchForObjects;
    }
    public void ScrollElementIntoView(BaseTreeElement element)
    {
        float elemPosInHierarchy = Objects.IndexOf(element);
        // Scrollbar value 1 is the top. With 5 elements, index 2 gives 1 - 2/4 = 0.5, and a single
        // element gives the top.
        ScrollRect.verticalScrollbar.value = 1f - (Objects.Count > 1 ? elemPosInHierarchy / (Objects.Count - 1) : 0f);
    }

    public void Update()
    {
        // Arrow keys act only while the focus flag is set, which every search sets.
        if (!AltTesterDesktopController.Instance.IsElementsDetailsAreaFocused)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            this.selectNextMatch(1);
        }
    
        if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            selectNextMatch(-1);
        }
    }

    private void selectNextMatch(int increment)
    {
        if (this.nrOfAllMatches > 0)
        {
            ObjectsFound[this.indexOfNextMatch].isSelected = false;
            // Adding nrOfAllMatches keeps the sum non-negative, so Up wraps around: with 3
            // matches, index 0 gives (0 - 1 + 3) % 3 = 2.
            this.indexOfNextMatch = (this.indexOfNextMatch + increment + this.nrOfAllMatches) % this.nrOfAllMatches;
            this.setMatchingObjects();
        }
    }

    private void selectAndScrollToElement()
    {
        ObjectsFound[this.indexOfNextMatch].isSelected = true;
        this.ScrollElementIntoView(ObjectsFound[this.indexOfNextMatch]);
    }

    public void OnValueChanged(string value)
    {
        SearchValue = value.ToLowerInvariant();
        this.searchForObjects();
        this.ResetSearchButton.gameObject.SetActive(!string.IsNullOrEmpty(SearchValue));
        this.CurrentMatchOutOfAllMatches.gameObject.SetActive(!string.IsNullOrEmpty(SearchValue));
    }
    private void getObjects()
    {
        // Only previous matches need their flags reset here; the search loop resets all the
        // others.
        foreach (BaseTreeElement element in ObjectsFound)
        {
            element.isSelected = false;
            element.isMatched = false;
        }
        this.Objects.Clear();
        this.ObjectsFound.Clear();
        IEnumerable<object> elements = BaseTreeViewController.GetElements();
        foreach (BaseTreeElement element in elements)
        {
            Objects.Add(element);
        }
    }
    private void searchForObjects()
    {
        this.getObjects();
        foreach (BaseTreeElement baseTreeElement in this.Objects)
        {
            // An empty search matches nothing, so clearing the text unflags every element.
            if (!string.IsNullOrEmpty(this.SearchValue) && baseTreeElement.Name.ToLowerInvariant().Contains(this.SearchValue))
            {
                ObjectsFound.Add(baseTreeElement);
                baseTreeElement.isMatched = true;
            }
            else
            {
                baseTreeElement.isMatched = false;
            }
        }
        indexOfNextMatch = 0;
        nrOfAllMatches = ObjectsFound.Count;
        setMatchingObjects();
        AltTesterDesktopController.Instance.IsElementsDetailsAreaFocused = true;
    }

    private void setMatchingObjects()
    {
        if (nrOfAllMatches == 0)
        {
            this.CurrentMatchOutOfAllMatches.text = "0 of 0";
        }
        else
        {
            this.CurrentMatchOutOfAllMatches.text = $"{this.indexOfNextMatch + 1} of {this.nrOfAllMatches}";
            this.selectAndScrollToElement();
           
        }

       // This fires even with no matches, so the view redraws the cleared flags.
       BaseTreeViewController.ElementsChanged.Invoke();
    }


    public void ClearSolution()
    {
        SearchInputField.text = string.Empty;

        if (nrOfAllMatches > 0)
        {
            // The current match is deselected first, because the index points into the list that
            // is about to be emptied.
            ObjectsFound[this.indexOfNextMatch].isSelected = false;
        }
        this.ObjectsFound.Clear();
        this.ResetSearchButton.gameObject.SetActive(false);
        this.CurrentMatchOutOfAllMatches.text = "";
    }

}
