/*
 * Runs the hierarchy search bar: the typed text, the selector chosen from the selector menu, the
 * By chip drawn before the text, the match counter and arrow-key stepping through matches. Search
 * state lives in the shared SearchData, and changes are announced through UiEvents, text changes
 * through a Debouncer coroutine and resets immediately. The first text entry or selector choice
 * shows the Overlay once, and LockedPanel follows SelectorsImg whenever it opens or closes, gated
 * by the license flag. A lost connection resets the search and makes the field read-only until the
 * next connect.
 */
using System;
using System.Linq;
using AltTester.AltTesterSDK.Driver;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SearchHierarchyController : MonoBehaviour, IPointerClickHandler
{
    public TMP_InputField SearchInputField;
    public GameObject SelectorsImg;
    public GameObject LockedPanel;
    public GameObject Overlay;
    public TMP_Text InputSelector;
    public TMP_Text CurrentMatchOutOfAllMatches;
    public TMP_Text placeholder;
    public ThemeData ThemeData;
    public Button ResetSearchButton;
    public Button Selector;
    public SearchData SearchData;

    private bool isSubscriptionActive = true;
    /// <summary>
    /// Alpha byte appended to the accent RGB hex, so the mark color reads RRGGBBAA; for example,
    /// FF8800 becomes FF8800AA.
    /// </summary>
    private const string SELECTOR_OVERLAY_OPACITY = "AA";
    private bool FirstTime = true;
    private string hexMarkColor;
    private bool isContentEmpty;
    private ImageThemeColorController searchInputImageThemeController;
    
    private Tracker tracker;
    /// <summary>
    /// Seconds since the last arrow key press while stepping through matches; -1 means no step is
    /// pending.
    /// </summary>
    private float frameWithoutPressingAnInput = -1f;
    /// <summary>
    /// Net number of arrow presses not yet sent: Down adds one and Up subtracts one.
    /// </summary>
    int nextMatchCounter;

    // Start is called before the first frame update
    protected void Start()
    {
        tracker = Tracker.Instance;
       
        UiEvents.Instance.ResetSearch += OnResetSearch;
        UiEvents.Instance.SetCurrentMatchOutOfAllMatches += setCurrentMatchOutOfAllMatches;
        UiEvents.Instance.SelectorChosen += onSelectorChosen;
        UiEvents.Instance.ThemeChanged += setOverlayColor;
        UiEvents.Instance.ConnectionLost += onConnectionLost;
        UiEvents.Instance.Connected += onConnect;
        UiEvents.Instance.GetMatchingElementsError += onGetMatchingElementsError;
        UiEvents.Instance.SubscriptionStatusChanged += onSubscriptionStatusChanged;

        Overlay = GameObject.Find("ElementsList/Panel/Overlay");
        Overlay.SetActive(false);
        CurrentMatchOutOfAllMatches.text = "";
        SearchInputField.text = "";
        SearchData.SearchValue = "";
        SearchData.Selector = By.NAME;
        // Must run before any chip is drawn, since it fills hexMarkColor.
        setOverlayColor();
        placeholder = SearchInputField.placeholder.GetComponentInChildren<TMP_Text>();
        searchInputImageThemeController = SearchInputField.GetComponent<ImageThemeColorController>();
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.ResetSearch -= OnResetSearch;
        UiEvents.Instance.SetCurrentMatchOutOfAllMatches -= setCurrentMatchOutOfAllMatches;
        UiEvents.Instance.SelectorChosen -= onSelectorChosen;
        UiEvents.Instance.ThemeChanged -= setOverlayColor;
        UiEvents.Instance.ConnectionLost -= onConnectionLost;
        UiEvents.Instance.Connected -= onConnect;
        UiEvents.Instance.GetMatchingElementsError -= onGetMatchingElementsError;
        UiEvents.Instance.SubscriptionStatusChanged -= onSubscriptionStatusChanged;
    }

    // Update is called once per frame
    protected void Update()
    {
        // Arrow stepping is ignored while the search is empty or has no matches.
        if (string.IsNullOrEmpty(SearchData.SearchValue) || HierarchyController.NrOfAllMatches == 0)
        {
            return;
        }
        handleInput();
    }

    void handleInput()
    {
        if (Input.GetKeyDown(KeyCode.DownArrow) &&  !SelectorsImg.activeSelf && AltTesterDesktopController.Instance.IsHierarchyAreaFocused) 
        {
            frameWithoutPressingAnInput = 0f;
            nextMatchCounter += 1;
        }
        if (Input.GetKeyDown(KeyCode.UpArrow) && !SelectorsImg.activeSelf && AltTesterDesktopController.Instance.IsHierarchyAreaFocused) 
        {
            frameWithoutPressingAnInput = 0f;
            nextMatchCounter -= 1;
        }
       
        if (frameWithoutPressingAnInput != -1f) 
        {
            frameWithoutPressingAnInput += Time.deltaTime;
        }
        
        // Presses are batched: each press restarts the 0.3 second wait, and only after a quiet 0.3
        // seconds is the net count sent once. Example: Down, Down, Up in quick succession sends
        // OnFindNextMatch(1).
        if ( frameWithoutPressingAnInput > 0.3f) 
        {
            UiEvents.Instance.OnFindNextMatch(nextMatchCounter);
            frameWithoutPressingAnInput = -1f;
            nextMatchCounter = 0;
        }

    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // The menu toggles on click only while the field is empty and no selector chip is shown;
        // when it is open, the event lets MenuNavigationController move its highlight back to the
        // committed selector.
        if (SearchInputField.text == "" && !InputSelector.gameObject.activeSelf)
        {
            SelectorsImg.SetActive(!SelectorsImg.activeSelf);
            changeLockedPanelStatus(SelectorsImg.activeSelf);
        }

        if (SelectorsImg.activeSelf)
        {
            UiEvents.Instance.OnSelectorsMenuActivated();
        }
    }

    public void DiscardEnter()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            // Reactivating the field keeps it focused after Enter.
            SearchInputField.ActivateInputField();
        }
    }

    // change the SelectorsImg status when click on selectors image
    public void OnSelectorChosenChanged()
    {
        SelectorsImg.SetActive(!SelectorsImg.activeSelf);
        changeLockedPanelStatus(SelectorsImg.activeSelf);
        UiEvents.Instance.OnSelectorsMenuActivated();
    }

    // method called when deselect InputField
    public void OnDeselectInputField()
    {
        // A deselect caused by clicking inside the selector menu leaves the menu open, so the
        // click can still reach an option.
        if (!RectTransformUtility.RectangleContainsScreenPoint(SelectorsImg.GetComponent<RectTransform>(),
                Input.mousePosition))
        {
            SelectorsImg.SetActive(false);
            changeLockedPanelStatus(SelectorsImg.activeSelf);
            Selector.interactable = true;
        }
    }

    public void OnSearchTextChange(string content)
    {
        // Clears the custom-color flag set by onGetMatchingElementsError and reapplies the theme
        // color.
        searchInputImageThemeController.CustomImageColor = false;
        searchInputImageThemeController.ThemeChanged();
        //  side effect: set the selector if we have input in the searchbar and we have a search
        if (!InputSelector.gameObject.activeInHierarchy)
        {
            // Typing while no chip is shown applies the current selector automatically, which
            // Start sets to NAME.
            if (FirstTime)
            {
                Overlay.SetActive(true);
                FirstTime = false;
            }

            InputSelector.gameObject.SetActive(true);
            InputSelector.text =
                "<mark=#" + hexMarkColor + ">By." + toLowerExceptFirst(SearchData.Selector) + "</mark>";
            SelectorsImg.SetActive(false);
            changeLockedPanelStatus(SelectorsImg.activeSelf);
            ResetSearchButton.gameObject.SetActive(true);
            tracker.AddTracker(TrackerCategory.INSPECTOR, new Details(new[]{"action=search_by", "details="+toLowerExceptFirst(SearchData.Selector)}));
        }
        else
        {
            if (SearchInputField.text == "")
                placeholder.text = "";
        }

        // isContentEmpty still holds the previous call's state, so this fires only when Backspace
        // is down and the text was already empty before this change.
        if (Input.GetKeyDown(KeyCode.Backspace) && isContentEmpty)
        {
            OnResetSearch();
        }
        
        isContentEmpty = content.Length == 0;
        SearchData.SearchValue = content;
        StartCoroutine(Debouncer.Debounce(UiEvents.Instance.OnValueInSearchbarChanged));
    }

    // method called when ResetSearchButton is clicked
    public void OnResetSearch()
    {
        InputSelector.gameObject.SetActive(false);
        SearchInputField.Select();
        placeholder.text = "Search by";
        // Setting text without notify keeps OnSearchTextChange from running and showing the chip
        // again; the empty value is then announced directly rather than through the debouncer.
        SearchInputField.SetTextWithoutNotify(string.Empty);
        SearchData.SearchValue = "";
        UiEvents.Instance.OnValueInSearchbarChanged();
        SelectorsImg.SetActive(true);
        changeLockedPanelStatus(SelectorsImg.activeSelf);
        UiEvents.Instance.OnSelectorsMenuActivated();
        CurrentMatchOutOfAllMatches.text = "";
        ResetSearchButton.gameObject.SetActive(false);
        searchInputImageThemeController.CustomImageColor = false;
        searchInputImageThemeController.ThemeChanged();
    }

    private void onSelectorChosen(By selectorFromMenu)
    {
        SearchData.Selector = selectorFromMenu;
        InputSelector.gameObject.SetActive(true);
        Selector.interactable = true;
        InputSelector.text = "<mark=#" + hexMarkColor + ">By." + toLowerExceptFirst(selectorFromMenu) + "</mark>";
        SearchInputField.Select();
        placeholder.text = ""; 
        UiEvents.Instance.OnSelectorsMenuActivated();
        SelectorsImg.SetActive(false);
        changeLockedPanelStatus(SelectorsImg.activeSelf);
        ResetSearchButton.gameObject.SetActive(true);
        // A new selector reruns the search only when there is text to search for.
        if (SearchData.SearchValue != "")
            StartCoroutine(Debouncer.Debounce(UiEvents.Instance.OnValueInSearchbarChanged));
        
        searchInputImageThemeController.CustomImageColor = false;
        searchInputImageThemeController.ThemeChanged();
        
        tracker.AddTracker(TrackerCategory.INSPECTOR, new Details(new[]{"action=search_by", "details="+toLowerExceptFirst(selectorFromMenu)}));

        if (FirstTime)
        {
            Overlay.SetActive(true);
            FirstTime = false;
        }

        HierarchyController.isInArea = true;
    }

    private void setCurrentMatchOutOfAllMatches(string nrOfMatchesOutOfAllMatches)
    {
        // An empty search always shows a blank counter, whatever count arrives.
        if (SearchData.SearchValue == "")
        {
            CurrentMatchOutOfAllMatches.text = "";
        }
        else
        {
            CurrentMatchOutOfAllMatches.text = nrOfMatchesOutOfAllMatches;
        }
    }

    private void setOverlayColor()
    {
        // Also redraws a visible chip so a theme change recolors it at once.
        hexMarkColor = ColorUtility.ToHtmlStringRGB(ThemeData.AccentedColor) + SELECTOR_OVERLAY_OPACITY;
        if (InputSelector.gameObject.activeInHierarchy)
        {
            InputSelector.text =
                "<mark=#" + hexMarkColor + ">By." + toLowerExceptFirst(SearchData.Selector) + "</mark>";
        }
    }

    private string toLowerExceptFirst(By selector)
    {
        // Keeps the first letter and lowercases the rest, so NAME gives Name.
        return selector.ToString().Substring(0, 1) + selector.ToString().Substring(1).ToLowerInvariant();
    }

    private void onConnectionLost(ConnectionLostReason reason)
    {
        if (reason == ConnectionLostReason.AltTesterDesktopDestroyed)
            return;
        OnResetSearch();
        // OnResetSearch opens the selector menu, so it is closed again here.
        SelectorsImg.SetActive(false);
        changeLockedPanelStatus(SelectorsImg.activeSelf);
        SearchInputField.readOnly = true;
    }

    private void onConnect()
    {
        SearchInputField.readOnly = false;
    }

    private void onGetMatchingElementsError(Exception ex)
    {
        // Flags the image as custom-colored before the error tint is applied; the next text
        // change, selector choice or reset sets the flag back and reapplies the theme.
        searchInputImageThemeController.CustomImageColor = true;
        SearchInputField.GetComponent<Image>().color = new Color32(128,89,89,255);
        Debug.LogError(ex);
    }

    private void onSubscriptionStatusChanged(LicenseType licenseType)
    {
        isSubscriptionActive = licenseType == LicenseType.FREEMIUM;
    }

    private void changeLockedPanelStatus(bool selectorImgStatus)
    {
        // LockedPanel is visible only while the selector menu is open and the license type was
        // last reported as FREEMIUM.
        LockedPanel.SetActive(selectorImgStatus && isSubscriptionActive);
    }
}
