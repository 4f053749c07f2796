/*
 * Shows the selected object's details in read-only-style input fields and lets the user change its
 * text. SetObjectInformation fills name, id and the world and screen coordinates, while Path,
 * AltId and Text are filled separately through SetPath, SetAltId and the GetText event. Event
 * subscriptions made in Awake are removed in OnDestroy. Submitting the Text field sends the new
 * text to the selected object and, while recording, also records it as a step. The FREEMIUM
 * license shows lock panels and disables the Path field.
 */
using AltTester.AltTesterSDK.Driver;
using UnityEngine;
using TMPro;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine.UI;
using static UiEvents;
using System.Globalization;
using System;

public class ObjectInformationView : MonoBehaviour
{
    public TMP_InputField ObjectName;
    public TMP_InputField ObjectId;

    public TMP_InputField ObjectWorldX;
    public TMP_InputField ObjectWorldY;
    public TMP_InputField ObjectWorldZ;

    public TMP_InputField ObjectScreenX;
    public TMP_InputField ObjectScreenY;
    public TMP_InputField ObjectScreenZ;
    public TMP_InputField Path;
    public TMP_InputField AltId;
    public TMP_InputField Text;
    public GameObject LockedPanel;
    public GameObject LockedTextPanel;

    Tracker tracker;
    /// <summary>
    /// The last object passed to SetObjectInformation; it stays unchanged when null is passed, so
    /// text submitted afterwards still targets it.
    /// </summary>
    public AltObject SelectedAltObject;

    protected void Awake()
    {
    
        UiEvents.Instance.SubscriptionStatusChanged += onSubscriptionStatusChanged;
        UiEvents.Instance.GetText += onGetText;
        // Fires when the user submits the field, not on each keystroke.
        Text.onSubmit.AddListener(onSubmitText);
    }

    void onSubmitText(string text)
    {
        AltTesterDesktopController.Instance.AltDriverController.SetTextForObject(SelectedAltObject, text);
        RecorderController recorderController = RecorderController.Instance;
        // The text is always applied to the live object; it is only added to the recording while
        // recording is active.
        if (recorderController.IsRecording)
        {
            SetText setText = new SetText(new SetTextParams { Text = text });
            recorderController.Register(setText);
        }

    }
    void onGetText(bool isTextFound, string text)
    {
        // Not interactable when no text was found, so the placeholder message cannot be submitted
        // back as the object's text.
        Text.interactable = isTextFound;
        Text.text = isTextFound ? text : "No Text was found on this Object";
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.SubscriptionStatusChanged -= onSubscriptionStatusChanged;
        UiEvents.Instance.GetText -= onGetText;
    }

    protected void Start()
    {
        tracker = Tracker.Instance;
        
        // The lambda argument (the field's current text) is ignored; only which field was selected
        // is tracked.
        Path.onSelect.AddListener((a) => onSelect("Path"));
        AltId.onSelect.AddListener((a) => onSelect("AltId"));
    }

    public void SetObjectInformation(AltObject altObject)
    {
        if (altObject == null)
        {
            ObjectName.text = "";
            ObjectId.text = "";

            ObjectWorldX.text = "";
            ObjectWorldY.text = "";
            ObjectWorldZ.text = "";

            ObjectScreenX.text = "";
            ObjectScreenY.text = "";
            ObjectScreenZ.text = "";

            Path.text = "";
            AltId.text = "";
            Text.text = "";
        }
        else
        {
            ObjectName.text = altObject.name;
            // Invariant culture keeps the decimal point fixed regardless of the user's locale.
            ObjectId.text = altObject.id.ToString(CultureInfo.InvariantCulture);

            // The "0.0" format rounds to one decimal, so a worldX of 12.345 shows as "12.3" and 3
            // shows as "3.0".
            ObjectWorldX.text = altObject.worldX.ToString("0.0",CultureInfo.InvariantCulture);
            ObjectWorldY.text = altObject.worldY.ToString("0.0", CultureInfo.InvariantCulture);
            ObjectWorldZ.text = altObject.worldZ.ToString("0.0", CultureInfo.InvariantCulture);

            ObjectScreenX.text = altObject.x.ToString("0.0", CultureInfo.InvariantCulture);
            ObjectScreenY.text = altObject.y.ToString("0.0", CultureInfo.InvariantCulture);
            ObjectScreenZ.text = altObject.z.ToString("0.0", CultureInfo.InvariantCulture);

            // Path and AltId are kept only when the same object is set again (for example a
            // refresh of its coordinates); for a different object they are cleared, because they
            // were filled for the previous selection.
            Path.text = SelectedAltObject?.id == altObject.id ? Path.text : "";
            AltId.text = SelectedAltObject?.id == altObject.id ? AltId.text : "";
            // Assigned after the two comparisons above, which need the previous selection.
            SelectedAltObject = altObject;
        }
    }

    internal void SetPath(string path)
    {
        Path.text = path;
    }
    internal void SetAltId(string id)
    {
        AltId.text = id;
    }

    private void onSubscriptionStatusChanged(LicenseType licenseType)
    {
        // The lock panels are optional, so they are null-checked, whereas Path is assumed to be
        // assigned.
        LockedPanel?.SetActive(licenseType == LicenseType.FREEMIUM);
        Path.interactable = !(licenseType == LicenseType.FREEMIUM);
        LockedTextPanel?.SetActive(licenseType == LicenseType.FREEMIUM);
    }

    private void onSelect(string selectedInputField)
    {
        tracker.AddTracker(TrackerCategory.INSPECTOR, new Details(new string[]
        {
             "action=input_field_selected",
             "details=" + selectedInputField,
        }));
    }

}
