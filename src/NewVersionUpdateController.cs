/*
 * Checks once at startup whether a newer desktop build has been published and offers it in a
 * popup. Awake fetches the versions page through NetworkController and reads a tracking switch
 * from it. It then finds the installer link for the current OS and takes the release version from
 * that link. It compares that version with Application.version part by part and shows the panel
 * only when the release is newer. A failed request or any exception reports tracking as off, and
 * the failed request also hides the panel.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Text.RegularExpressions;


public class NewVersionUpdateController : MonoBehaviour
{
    /// <summary>
    /// Set only when an installer link is found; UpdateButtonPressed opens whatever value it holds.
    /// </summary>
    private string downloadURl;
    private string releasedVersion;
    public TMP_Text PopupDescription;
    public CanvasPanelController UpdatePanel;

    protected async void Awake()
    {
        try
        {
            await getRequest();
        }
        catch (Exception e)
        {
            UiEvents.Instance.OnTrackingStatusChanged(false, false);
            Debug.LogWarning($"Couldn't check for a new AltTester(R) Desktop version: {e.Message}");
        }
    }


    public void Show()
    {
        UpdatePanel.Show();
    }

    public void Hide()
    {
        UpdatePanel.Hide();
    }

    public void UpdateButtonPressed()
    {
        Application.OpenURL(downloadURl);
    }

    private async Task getRequest()
    {
        using HttpResponseMessage response = await AltTesterDesktop.Networking.NetworkController.Get(AltTesterDesktop.Networking.NetworkController.ALTTESTERDOTCOM + "/alttester-desktop-versions");
        if (response.IsSuccessStatusCode)
        {
            string responseString = await response.Content.ReadAsStringAsync();
            // A plain substring test on the whole page, so the flag's exact spelling and case
            // decide it.
            bool trackingEnabled = responseString.Contains("AltDesktopTracking:true");
            UiEvents.Instance.OnTrackingStatusChanged(trackingEnabled, false);
            Regex pattern = null;
            if (SystemInfo.operatingSystemFamily == OperatingSystemFamily.Windows)
            {
                pattern = new Regex(AltTesterDesktop.Networking.NetworkController.ALTTESTERDOTCOM + @"/app/uploads/AltTester/desktop/AltTesterDesktop[\w\.]*.exe");
            }
            else if (SystemInfo.operatingSystemFamily == OperatingSystemFamily.MacOSX)
            {
                pattern = new Regex(AltTesterDesktop.Networking.NetworkController.ALTTESTERDOTCOM + @"/app/uploads/AltTester/desktop/AltTesterDesktop[\w\.]*.dmg");
            }

            Match matchDownloadLink = pattern?.Match(responseString) ?? Match.Empty;
            if (matchDownloadLink.Success)
            {
                downloadURl = matchDownloadLink.Value;
                // The version is the third underscore-separated piece minus its first character,
                // e.g. a link ending "Desktop_A_v2.1.0.exe" gives "2.1.0.exe"; the extension
                // remains until the popup text is built, and the comparison only reads the first
                // three dot parts.
                string[] downloadURL_splited = matchDownloadLink.Value.Split('_');
                releasedVersion = downloadURL_splited[2].Substring(1);
                if (isCurrentVersionEqualOrNewer(releasedVersion, Application.version))
                {
                    Hide();
                }
                else
                {
                    releasedVersion = releasedVersion.Replace(".dmg", "").Replace(".exe", "");
                    PopupDescription.text = "There is a new version (v." + releasedVersion + ") available to download";
                    Show();
                }
            }
        }
        else
        {
            UiEvents.Instance.OnTrackingStatusChanged(false, false);
            Hide();
        }
    }

    /// <summary>
    /// Compares major, then minor, then build as numbers, so "10" beats "9"; e.g. local "2.0.5"
    /// against released "2.1.0" returns false at the minor part and the popup shows. Non-numeric
    /// parts make short.Parse throw, and Awake logs that as a warning.
    /// </summary>
    private bool isCurrentVersionEqualOrNewer(string releasedVersion, string version)
    {
        string[] releasedVersionSplited = releasedVersion.Split('.'); //major.minor.build
        string[] versionSplited = version.Split('.'); //major.minor.build

        if (short.Parse(versionSplited[0]) != short.Parse(releasedVersionSplited[0]))
        {
            if (short.Parse(versionSplited[0]) < short.Parse(releasedVersionSplited[0]))
            {
                //version is older than the released one we will show the update pop-up
                return false;
            }
            else
            {
                //version is newer than the released one we will not show the update pop-up
                return true;
            }
        }
        else if (short.Parse(versionSplited[1]) != short.Parse(releasedVersionSplited[1]))
        {
            if (short.Parse(versionSplited[1]) < short.Parse(releasedVersionSplited[1]))
            {
                //version is older than the released one we will show the update pop-up
                return false;
            }
            else
            {
                //version is newer than the released one we will not show the update pop-up
                return true;
            }
        }
        else if (short.Parse(versionSplited[2]) >= short.Parse(releasedVersionSplited[2]))
        {
            //version is newer or equal than the released one we will not show the update pop-up
            return true;
        }
        else
        {
            //version is older than the released one we will show the update pop-up
            return false;
        }
    }
}
