/*
 * Drives the inspector's three tabs for methods, fields and properties. Pressing a tab button
 * highlights it and shows its panel's parent view while hiding the other two views. It also
 * records the panel in LastPanelOpen and logs a tracker event. OpenLastPanel restores the
 * remembered tab; when the engine is UNREAL, the fields tab is hidden and properties opens in its
 * place. Disabling the object clears each view's search box, and Clear hides the object and
 * empties all three tree controllers.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using AltTester.AltTesterSDK.Driver;

public class MethodsFieldsPropertiesController : MonoBehaviour
{
    [SerializeField] public GameObject MethodsButton;
    [SerializeField] public GameObject FieldsButton;
    [SerializeField] public GameObject PropertiesButton;
    [SerializeField] public GameObject MethodsPanel;
    [SerializeField] public GameObject FieldsPanel;
    [SerializeField] public GameObject PropertiesPanel;
    [SerializeField] public ThemeData ThemeData;
    /// <summary>
    /// Set to MethodsPanel in Awake and updated by showPanel each time a tab opens.
    /// </summary>
    [SerializeField] public GameObject LastPanelOpen;
    [SerializeField] public GameObject LockedPanel;
    [SerializeField] public TMP_InputField ComponentName;
    [SerializeField] public TMP_InputField AssemblyName;

    private Tracker tracker;
    /// <summary>
    /// Parents of the three panels. These are the objects actually shown or hidden, and each one
    /// must hold a child named SearchInputField.
    /// </summary>
    private GameObject FieldView, MethodView, PropertyView;
    private GameEngine gameEngine = GameEngine.UNKNOWN;

    public void Awake()
    {
        // All three panels are switched on here; visibility is then governed by their parent views
        // in showPanel.
        FieldsPanel.SetActive(true);
        PropertiesPanel.SetActive(true);
        MethodsPanel.SetActive(true);

        LastPanelOpen = MethodsPanel;

        // Selecting either text field logs which one was chosen.
        ComponentName.onSelect.AddListener(delegate { OnSelect("Component"); });
        AssemblyName.onSelect.AddListener(delegate { OnSelect("Assembly"); });

        FieldView = FieldsPanel.transform.parent.gameObject;
        MethodView = MethodsPanel.transform.parent.gameObject;
        PropertyView = PropertiesPanel.transform.parent.gameObject;

        UiEvents.Instance.SubscriptionStatusChanged += onSubscriptionStatusChanged;
        UiEvents.Instance.GameEngineReceived += onGameEngineReceived;
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.SubscriptionStatusChanged -= onSubscriptionStatusChanged;
        UiEvents.Instance.GameEngineReceived -= onGameEngineReceived;
    }

    public void OnDisable()
    {
        clearSearchInputs();
    }

    private void clearSearchInputs()
    {
        GameObject[] panels = { FieldView, MethodView, PropertyView };
        foreach (GameObject panel in panels)
        {
            // The search field is found by child name, so renaming that child breaks this lookup.
            var searchInputField = panel.transform.Find("SearchInputField").GetComponent<SearchFields>();
            searchInputField.ClearSolution();

        }
    }

    protected void Start()
    {
        // tracker is assigned only here, so the tab handlers and OnSelect rely on Start having run
        // first.
        tracker = Tracker.Instance;
        gameObject.SetActive(false);
    }

    public void MethodsButtonPressed()
    {
        hightLightButton(MethodsButton, FieldsButton, PropertiesButton);
        showPanel(MethodsPanel, FieldsPanel, PropertiesPanel);
        tracker.AddTracker(TrackerCategory.INSPECTOR, new Details("action=button_pressed", "details=methods"));
    }

    public void FieldsButtonsPressed()
    {
        hightLightButton(FieldsButton, PropertiesButton, MethodsButton);
        showPanel(FieldsPanel, MethodsPanel, PropertiesPanel);
        tracker.AddTracker(TrackerCategory.INSPECTOR, new Details("action=button_pressed", "details=fields"));
    }

    public void PropertiesButtonPressed()
    {
        hightLightButton(PropertiesButton, MethodsButton, FieldsButton);
        showPanel(PropertiesPanel, MethodsPanel, FieldsPanel);
        tracker.AddTracker(TrackerCategory.INSPECTOR, new Details("action=button_pressed", "details=properties"));
    }

    public void OpenLastPanel()
    {
        // Fields is restored only when the engine is not UNREAL. In that case, or for any other
        // remembered panel, the properties tab opens.
        if (LastPanelOpen == MethodsPanel)
        {
            MethodsButtonPressed();
        } 
        else if (LastPanelOpen == FieldsPanel && gameEngine != GameEngine.UNREAL)
        {
            FieldsButtonsPressed();
        }  
        else
        {
            PropertiesButtonPressed();
        }   
    }

    /// <summary>
    /// The selected button becomes non-interactable and takes the button colour. The other two
    /// become interactable and take the accent colour. Both the theme option and the Image colour
    /// are set for each button.
    /// </summary>
    private void hightLightButton(GameObject SelectedButton, GameObject DeselectedButton1, GameObject DeselectedButton2)
    {
        SelectedButton.GetComponent<ImageThemeColorController>().ImageColorOption = ImageColorOptions.button;
        SelectedButton.GetComponent<Button>().interactable = false;
        SelectedButton.GetComponent<Image>().color = ThemeData.ButtonColor;

        DeselectedButton1.GetComponent<ImageThemeColorController>().ImageColorOption = ImageColorOptions.accent;
        DeselectedButton1.GetComponent<Button>().interactable = true;
        DeselectedButton1.GetComponent<Image>().color = ThemeData.AccentedColor;

        DeselectedButton2.GetComponent<ImageThemeColorController>().ImageColorOption = ImageColorOptions.accent;
        DeselectedButton2.GetComponent<Button>().interactable = true;
        DeselectedButton2.GetComponent<Image>().color = ThemeData.AccentedColor;
    }

    /// <summary>
    /// LastPanelOpen is set first, then the parent views are toggled. The focused panel itself is
    /// also switched on.
    /// </summary>
    private void showPanel(GameObject FocusedPanel, GameObject UnfocusedPanel1, GameObject UnfocusedPanel2)
    {
        LastPanelOpen = FocusedPanel;
        FocusedPanel.transform.parent.gameObject.SetActive(true);
        FocusedPanel.SetActive(true);
        UnfocusedPanel1.transform.parent.gameObject.SetActive(false);
        UnfocusedPanel2.transform.parent.gameObject.SetActive(false);
    }

    private void OnSelect(string selectedInputField)
    {
        tracker.AddTracker(TrackerCategory.INSPECTOR, new Details("action=input_field_selected", $"details={selectedInputField}"));
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        MethodsPanel.GetComponent<MethodsViewController>().Clear();
        FieldsPanel.GetComponent<FieldsViewController>().Clear();
        // The properties panel is driven by a FieldsViewController as well.
        PropertiesPanel.GetComponent<FieldsViewController>().Clear();
    }

    public void SetComponentAndAssembly(string component, string assembly)
    {
        ComponentName.text = component;
        AssemblyName.text = assembly;
    }

    private void onSubscriptionStatusChanged(LicenseType licenseType)
    {
        // The lock overlay is shown only for FREEMIUM licences.
        LockedPanel?.SetActive(licenseType == LicenseType.FREEMIUM);
    }

    private void onGameEngineReceived(GameEngine gameEngine)
    {
        this.gameEngine = gameEngine;
        // The stored engine also decides how OpenLastPanel restores a fields tab.
        if (this.gameEngine == GameEngine.UNREAL)
        {
            FieldsButton.SetActive(false);
        }
        else
        {
            FieldsButton.SetActive(true);
        }
    }
}
