/*
 * Drives the help panel buttons, each of which opens the logs, a guide, the terms, a web page or a
 * prefilled support email. Start finds the guide and terms controllers in the scene and reads the
 * stored license key. Each later subscription change re-reads the key, so the support email
 * carries the key last read.
 */
using System;
using Assets.Scripts;
using Assets.Scripts.CompareVersions;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class HelpPanelController : MonoBehaviour
{
    private string licenseText = "";

    public GameObject                     HelpPanel;
    public LogsData                       LogsData;
    public GettingStartedController       GettingStartedController;
    public TermsAndConditionsController   TermsAndConditionsController;

    /// <summary>
    /// True while the help panel is open.
    /// </summary>
    public static bool IsOpen { get; private set; }

    /// <summary>
    /// IsOpen is static, so other code can check it without a reference; it follows this
    /// component's enabled state.
    /// </summary>
    protected void OnEnable()
    {
        IsOpen = true;
    }

    protected void OnDisable()
    {
        IsOpen = false;
    }

    protected void Start()
    {
        // The guide controller is expected at child 1 of child 0 of its canvas; this lookup
        // depends on that exact hierarchy.
        GettingStartedController = GameObject.Find("CanvasGettingStarted").transform.GetChild(0).GetChild(1)
                                             .GetComponent<GettingStartedController>();
        TermsAndConditionsController = GameObject.Find("CanvasTermsAndConditions").transform
                                                 .GetComponent<TermsAndConditionsController>();
        LicenseType licenseType = SubscriptionController.GetCapabilities().LicenseType;
        setLicenseInfo(licenseType.Equals(LicenseType.ENTERPRISE) ? LicenseType.ENTERPRISE : LicenseType.PROFESSIONAL);
        UiEvents.Instance.SubscriptionStatusChanged += setLicenseInfo;
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.SubscriptionStatusChanged -= setLicenseInfo;
    }

    public void LogsButtonPressed()
    {
        UiEvents.Instance.OnLogsActivated();
    }

    public void GettingStartedGuideButtonPressed()
    {
        GettingStartedController.CanvasPanelController.Show();
    }

    public void TermsAndConditionsButtonPressed()
    {
        TermsAndConditionsController.TermsAndConditionsPanel.Show();
    }

    public void FeedbackButtonPressed()
    {
        Application.OpenURL("https://forms.gle/ExampleForm");
    }

    public void DocsButtonPressed()
    {
        Application.OpenURL("https://docs.example/desktop/latest/home.html");
    }

    public void DiscordButtonPressed()
    {
        Application.OpenURL("https://discord.gg/ExampleInvite");
    }

    public void SupportEmailPressed()
    {
        try
        {
            string recipient = "support@helpdesk.example";
            // EscapeURL turns spaces into '+', which a mail client would show literally, so they
            // are swapped for %20.
            string subject = UnityWebRequest.EscapeURL("AltTester® Desktop Support Request").Replace("+", "%20");

            // The whole log text gathered by the logs panel goes into the body after the license
            // key.
            string logs = this.LogsData.LogText.ToString();

            string body =
                UnityWebRequest.EscapeURL(
                                "\n\n\n________________________________\n\nLicense Key: " +
                                this.licenseText + "\n\n\nLogs:\n\n" +
                                logs).Replace(
                                "+",
                                "%20");
            Application.OpenURL("mailto:" + recipient + "?subject=" + subject + "&body=" + body);
        }
        catch
        {
            Debug.Log("Could not open an email client with prefilled information - maybe no email client is configured?");
        }
    }

    private void setLicenseInfo(LicenseType licenseType)
    {
        // Falls back to an empty string when no key is stored in PlayerPrefs.
        this.licenseText = PlayerPrefs.GetString("TrialKey", "");
    }
}
