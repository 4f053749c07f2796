/*
 * Shows the desktop app, driver and connected app SDK versions in three input fields. The first
 * two are filled once in Start; the SDK version follows ServerVersionReceived and is cleared on
 * ConnectionLost, except when the desktop app itself is being destroyed.
 */
using AltTester.AltTesterSDK.Driver;
using UnityEngine;
using TMPro;

public class VersionsController : MonoBehaviour
{
    public TMP_InputField AltTesterDesktopVersionInputFieldText;
    public TMP_InputField DriverVersionInputFieldText;
    public TMP_InputField ServerVersionInputFieldText;

    string serverVersion = "";

    protected void Start()
    {
        UiEvents.Instance.ServerVersionReceived += SetServerVersion;
        UiEvents.Instance.ConnectionLost += onConnectionLost;

        AltTesterDesktopVersionInputFieldText.text = "AltTester® Desktop v." + Application.version;
        DriverVersionInputFieldText.text = "AltDriver v." + AltDriver.VERSION;
        ServerVersionInputFieldText.text = "";
    }


    protected void OnDestroy()
    {
        UiEvents.Instance.ServerVersionReceived -= SetServerVersion;
        UiEvents.Instance.ConnectionLost -= onConnectionLost;
    }
    public void SetServerVersion(string version)
    {
        // An empty version clears the field instead of showing a bare prefix; for example "2.1.0"
        // becomes "App SDK v.2.1.0".
        if (version != "")
        {
            serverVersion = "App SDK v." + version;
        }
        else
        {
            serverVersion = "";
        }

        // Writes only on change, so repeated identical versions do not reassign the field.
        if (ServerVersionInputFieldText.text != serverVersion)
        {
            ServerVersionInputFieldText.text = serverVersion;
        }
    }
    private void onConnectionLost(ConnectionLostReason reason)
    {
        // Skipped on app destruction, when the field is being torn down anyway.
        if (reason != ConnectionLostReason.AltTesterDesktopDestroyed)
        {
            SetServerVersion("");
        }
    }

}
