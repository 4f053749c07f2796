/*
 * Drives the selector menu, where each option button's label names a By value, and choosing one by
 * click or by Enter raises the selector-chosen event. indexOfSelectedOption tracks the option
 * highlighted by the arrow keys and indexMain tracks the last committed one.
 * SetCurrentSelectorAccentedColor runs on every menu activation and moves the highlight back to
 * the committed option. A left click outside the menu can close it together with LockedObject, and
 * arrow or Enter keys are ignored while LockedObject is active.
 */
using System;
using AltTester.AltTesterSDK.Driver;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MenuNavigationController : MonoBehaviour
{
    public Button[] Options = new Button[7];
    public GameObject SearchInputField;
    public GameObject InputSelector;
    public GameObject LockedObject;
    public ThemeData ThemeData;
    private int indexOfSelectedOption;
    private int indexMain;
    private RectTransform menuRectTransform;
    private RectTransform searchbarRectTransform;
    private RectTransform selectorRectTransform; 

    // Start is called before the first frame update
    protected void Start()
    {
        for (int i = 0; i < Options.Length; i++)
        {
            // The loop variable is copied so each listener captures its own index rather than the
            // final value of i.
            int index = i;
            Options[index].onClick.AddListener(() => onButtonClicked(index));
            // Each button is renamed to the By name parsed from its uppercased label, so every
            // label must spell a By member or Enum.Parse throws.
            Options[index].name = ((By)Enum.Parse(typeof(By), Options[index].GetComponentInChildren<TMP_Text>().text.ToUpperInvariant())).ToString();
        }
        Options[indexMain].image.color = ThemeData.AccentedColor;
        UiEvents.Instance.SelectorsMenuActivated += SetCurrentSelectorAccentedColor;
        menuRectTransform = gameObject.GetComponent<RectTransform>();
        searchbarRectTransform = SearchInputField.GetComponent<RectTransform>();
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.SelectorsMenuActivated -= SetCurrentSelectorAccentedColor;
    }

    // Update is called once per frame
    protected void Update()
    {
        if (isClickOutsideMenu())
        {
            // Closes only when InputSelector is inactive and the click missed the search bar, or
            // when InputSelector is active and the click missed it.
            if (noSelectorAndOutsideSearchbar() || outsideActiveSelector())
            {
                deactivateInputSelectorsAndLockedObject();
            }
        }

        if (LockedObject.activeSelf)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            Options[indexOfSelectedOption].image.color = ThemeData.BackgroundColor;
            indexOfSelectedOption = (indexOfSelectedOption + 1) % Options.Length;
            Options[indexOfSelectedOption].image.color = ThemeData.AccentedColor;
        }

        if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            Options[indexOfSelectedOption].image.color = ThemeData.BackgroundColor;
            // Adding Length keeps the left operand non-negative, since C# % keeps the sign; with 7
            // options, index 0 gives (7 + 0 - 1) % 7 = 6.
            indexOfSelectedOption = (Options.Length + indexOfSelectedOption - 1) % Options.Length;
            Options[indexOfSelectedOption].image.color = ThemeData.AccentedColor;
        }

        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            Options[indexOfSelectedOption].image.color = ThemeData.AccentedColor;
            indexMain = indexOfSelectedOption;
            onButtonClicked(indexMain);
        }
    }

    public void SetCurrentSelectorAccentedColor()
    {
        Options[indexOfSelectedOption].image.color = ThemeData.BackgroundColor;
        Options[indexMain].image.color = ThemeData.AccentedColor;
        indexOfSelectedOption = indexMain;
    }

    private void onButtonClicked(int index)
    {
        By selectorFromMenu = (By)Enum.Parse(typeof(By), Options[index].GetComponentInChildren<TMP_Text>().text.ToUpperInvariant());
        UiEvents.Instance.OnSelectorChosen(selectorFromMenu);
        // Only the previous highlight is cleared here; the Enter path colors the new option before
        // calling, and SetCurrentSelectorAccentedColor recolors on the next menu activation.
        Options[indexOfSelectedOption].image.color = ThemeData.BackgroundColor;
        indexOfSelectedOption = index;
        indexMain = index;
    }

    private bool isClickOutsideMenu()
    {
        return Input.GetMouseButtonDown(0) && !RectTransformUtility.RectangleContainsScreenPoint(menuRectTransform, Input.mousePosition);
    }

    private bool noSelectorAndOutsideSearchbar()
    {
        return !InputSelector.activeSelf && !RectTransformUtility.RectangleContainsScreenPoint(searchbarRectTransform, Input.mousePosition);
    }

    private bool outsideActiveSelector()
    {
        selectorRectTransform = InputSelector.GetComponent<RectTransform>();
        return InputSelector.activeSelf && !RectTransformUtility.RectangleContainsScreenPoint(selectorRectTransform, Input.mousePosition);
    }

    private void deactivateInputSelectorsAndLockedObject()
    {
        gameObject.SetActive(false);
        LockedObject.SetActive(false);
    }
}
