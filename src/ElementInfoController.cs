/*
 * Drives the details column for the selected object. It listens to UiEvents. A selection change
 * either clears the column, opens the UI Toolkit properties panel, or shows the object's
 * information and asks AltTesterDesktopController for its components. That reply arrives later
 * through ObjectComponentsChanged and fills a pooled list of component rows. Choosing a row stores
 * the component in ElementInfoData and opens the methods, fields and properties panel for it.
 * Instance is set in Awake, and every handler added there is removed in OnDestroy.
 */
using System.Collections.Generic;
using AltTester.AltTesterSDK.Driver;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
 
public class ElementInfoController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{

    /// <summary>
    /// Holds the last non-UI Toolkit object whose components were requested, and is reset to null
    /// whenever the column is cleared.
    /// </summary>
    public AltObject currentElementSelected = null;

    public ObjectInformationView ObjectInformationView;
    public MethodsFieldsPropertiesController MethodsFieldsPropertiesController;

    public List<AltComponent> Components
    {
        get { return components; }
        set { components = value; }
    }
    public GameObject ComponentPrefab;
    public GameObject ComponentContent;
    public GameObject ComponentArea;
    public ElementInfoData ElementInfoData;
    public GameObject UIToolkitPropertiesPanel;
    private UIToolkitPropertiesController uIToolkitPropertiesController;
    /// <summary>
    /// This static handle is assigned in Awake, and FieldController reads ElementInfoData through
    /// it.
    /// </summary>
    public static ElementInfoController Instance;
    long FocusTimeStart;
    public bool HasText = false;
    
    /// <summary>
    /// Rows hidden by DeleteAllComponentChildren wait here to be reused instead of being destroyed.
    /// </summary>
    private Queue<GameObject> poolComponentElements = new Queue<GameObject>();
    private List<AltComponent> components = new List<AltComponent>();
    protected void Awake()
    {
        Instance = this;
        UiEvents.Instance.SelectedElementChanged += onSelectedElementChanged;
        UiEvents.Instance.ObjectComponentsChanged += onComponentsChanged;
        UiEvents.Instance.ConnectionLost += onConnectionLost;
        UiEvents.Instance.ObjectPathChanged += onPathChanged;
        UiEvents.Instance.ObjectAltIdChanged += onAltIdChanged;
        UiEvents.Instance.GetText += onGetText;
        uIToolkitPropertiesController = UIToolkitPropertiesPanel.GetComponentInChildren<UIToolkitPropertiesController>();
    }
    protected void Start()
    {
        UIToolkitPropertiesPanel.SetActive(false);
    }
    protected void OnDestroy()
    {
        UiEvents.Instance.SelectedElementChanged -= onSelectedElementChanged;
        UiEvents.Instance.ObjectComponentsChanged -= onComponentsChanged;
        UiEvents.Instance.ConnectionLost -= onConnectionLost;
        UiEvents.Instance.ObjectPathChanged -= onPathChanged;
        UiEvents.Instance.ObjectAltIdChanged -= onAltIdChanged;
        UiEvents.Instance.GetText -= onGetText;
    }

    private void onSelectedElementChanged(AltObject altObject, bool fromScreenshot)
    {
        if (altObject == null)
        {
            clearElementInfoColumn(altObject);
            return;
        }
        // Selecting the object that is already shown again does nothing. UI Toolkit objects are
        // keyed by transformId rather than id.
        if ((altObject.type == "UIToolkit" ? altObject.transformId : altObject.id) != currentElementSelected?.id)
        {

            if (altObject.type == "UIToolkit")
            {
                clearElementInfoColumn(altObject);
                // Clearing the column has just hidden this panel, so it must be shown again
                // afterwards.
                UIToolkitPropertiesPanel.SetActive(true);
                AltTesterDesktopController.Instance.OnGetAllUIToolkitProperties(altObject);
            }
            else
            {
                UIToolkitPropertiesPanel.SetActive(false);
                ObjectInformationView.SetObjectInformation(altObject);
                MethodsFieldsPropertiesController.Clear();
                AltTesterDesktopController.Instance.OnGetAllComponents(altObject);
                // This is stored only after the request is sent. onComponentsChanged checks the
                // desktop controller's SelectedObject, not this field.
                currentElementSelected = altObject;
            }
        }
    }

    private void onPathChanged(string path)
    {
        ObjectInformationView.SetPath(path);
    }

        private void onAltIdChanged(string altID)
    {
        ObjectInformationView.SetAltId(altID);
    }

    private void onGetText(bool isTextFound, string text)
    {
        // Only the found flag is kept; the text itself is dropped.
        HasText = isTextFound;
    }
    private void onComponentsChanged(List<AltComponent> altComponents)
    {
        // The reply is ignored when nothing is selected, or when it lists the same components as
        // the rows already shown, so the rows are not rebuilt.
        if (AltTesterDesktopController.Instance.SelectedObject == null || compareListAltCompononentIsTheSameAsThePrevious(altComponents))
        {
            return;
        }
        DeleteAllComponentChildren();
        Components.Clear();
        Debug.Log("GetAllComponents response received! Received "+ altComponents.Count +" components.");
        ComponentArea.SetActive(true);
        foreach (var altComponent in altComponents)
        {
            GameObject component;
            if (poolComponentElements.Count > 0)
            {
                component = poolComponentElements.Dequeue();
                component.SetActive(true);
            }
            else
            {
                component = Instantiate(ComponentPrefab, ComponentContent.transform);
            }
            // Moving each row to the end keeps reused and new rows in the same order as the reply.
            component.transform.SetAsLastSibling();

            var componentController = component.GetComponent<ComponentController>();
            Components.Add(altComponent);
            componentController.Name.text = altComponent.componentName;
            componentController.AssemblyNameValue.text = altComponent.assemblyName;
        }

        // The list has changed, so any previous component choice is replaced with an empty
        // AltComponent.
        ElementInfoData.SelectedComponent = new AltComponent();
    }
    private bool compareListAltCompononentIsTheSameAsThePrevious(List<AltComponent> altComponents)
    {
        // The comparison depends on order: the same components in a different order count as a
        // change.
        if (altComponents.Count != Components.Count)
        {
            return false;
        }
        for (int i = 0; i < altComponents.Count; i++)
        {
            if(!altComponents[i].assemblyName.Equals(Components[i].assemblyName)
             || !altComponents[i].componentName.Equals(Components[i].componentName))
            {
                return false;
            }
        }
        return true;
    }

    private void onConnectionLost(ConnectionLostReason reason)
    {
        // Passing null blanks the information view.
        clearElementInfoColumn(null);
        currentElementSelected = null;
    }
    private void clearElementInfoColumn(AltObject altObject)
    {
        ObjectInformationView.SetObjectInformation(altObject);
        MethodsFieldsPropertiesController.Clear();
        uIToolkitPropertiesController.Clear();
        UIToolkitPropertiesPanel.SetActive(false);
        DeleteAllComponentChildren();
        currentElementSelected = null;
        
    }
    public void DeleteAllComponentChildren()
    {
        // The loop starts at index 1, so the first child of ComponentContent is never pooled or
        // hidden. Only active children are queued, so rows that are already pooled are not queued
        // twice.
        for (int i = 1; i < ComponentContent.transform.childCount; i++)
        {
            GameObject child = ComponentContent.transform.GetChild(i).gameObject;
            if (child.activeSelf)
            {
                poolComponentElements.Enqueue(child);
                child.SetActive(false);
            }
        }

        Components.Clear();
        ComponentArea.SetActive(false);
        Debug.Log("Finished deleting all components");
    }

    public void OnSelectComponent(string componentName, string assemblyName)
    {
        // The component is stored first, because FieldController builds its property requests from
        // it.
        ElementInfoData.SelectedComponent = new AltComponent(componentName, assemblyName);

        AltTesterDesktopController.Instance.OnSelectComponent(componentName, assemblyName);

        MethodsFieldsPropertiesController.gameObject.SetActive(true);
        MethodsFieldsPropertiesController.transform.SetAsLastSibling();
        MethodsFieldsPropertiesController.OpenLastPanel();
        MethodsFieldsPropertiesController.SetComponentAndAssembly(componentName, assemblyName);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Entering makes this the only focused area of the three flags; exiting clears only this
        // area's own flag.
        AltTesterDesktopController.Instance.IsScreenshotAreaFocused = false;
        AltTesterDesktopController.Instance.IsElementsDetailsAreaFocused = true;
        AltTesterDesktopController.Instance.IsHierarchyAreaFocused = false;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        AltTesterDesktopController.Instance.IsElementsDetailsAreaFocused = false;
    }
}
