/*
 * Decides whether a local AltTester® Server is installed and current, and drives one popup that
 * offers to download or update it. runCheckAsync settles the case from disk and the latest
 * published version, then shows the popup or resolves silently; resolve publishes the outcome once
 * through IsCheckResolved, IsServerAvailable and CheckResolved. A download first stops the local
 * server, then a coroutine waits on the installer and either shows an error or hides the popup and
 * fires ServerInstalled.
 */
using System;
using System.Threading.Tasks;
using AltTesterDesktop.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ServerDownloadController : MonoBehaviour
{
    public CanvasPanelController ServerDownloadPanel;
    public ConnectionController ConnectionController;
    public TMP_Text PopupDescription;
    public Button DownloadButton;
    public Button CancelButton;
    public Toggle DontShowAgainToggle;

    private const string DONT_SHOW_AGAIN_PREF_KEY = "DontShowServerUpdatePopupAgain";
    /// <summary>
    /// Stored value is SUPPRESSED (2) when the box was ticked on dismissal, ACKNOWLEDGED (1)
    /// otherwise or after a successful install, and 0 when never set; only 2 silences the silent
    /// check.
    /// </summary>
    private const int SUPPRESSED = 2;
    private const int ACKNOWLEDGED = 1;

    /// <summary>
    /// Chosen by runCheckAsync before Show; it selects the popup text, the button labels and
    /// whether the toggle appears.
    /// </summary>
    private enum PopupCase { NotInstalled, UpdateAvailable, UpToDate }

    /// <summary>
    /// Set while an install runs; it blocks a second download and makes CheckAndShow only reopen
    /// the popup.
    /// </summary>
    private bool isDownloading;
    /// <summary>
    /// Latches on the first CheckServerDownloaded so the silent check runs once per component
    /// instance.
    /// </summary>
    private bool checkStarted;
    private PopupCase popupCase = PopupCase.NotInstalled;
    private string latestVersion;
    private string installedVersion;

    /// <summary>Fires at most once per screen: true = a working server is on disk, false = it is not.</summary>
    public event Action<bool> CheckResolved;

    public bool IsPopupOpen { get; private set; }

    /// <summary>True once the check has resolved, whichever way it went.</summary>
    public bool IsCheckResolved { get; private set; }

    public bool IsServerAvailable { get; private set; }

    /// <summary>Fires after a successful in-place download, so the server tab can show it is now ready.</summary>
    public event Action ServerInstalled;

    protected void Awake()
    {
        // Hides the panel at start unless Show has already opened it, so a popup shown before
        // Awake is not closed.
        if (!IsPopupOpen)
        {
            Hide();
        }
    }

    public void Show()
    {
        if (PopupDescription != null)
        {
            PopupDescription.text = getPopUpMessage();
        }
        updateButtons();

        IsPopupOpen = true;
        // The panel is opened through ModalPopupGate rather than directly, and Hide releases the
        // gate with the same panel as key.
        ModalPopupGate.Show(ServerDownloadPanel, () => ServerDownloadPanel.Show(), ModalPopupGate.BLOCKING_PRIORITY);
    }

    public void Hide()
    {
        IsPopupOpen = false;
        ServerDownloadPanel.Hide();
        ModalPopupGate.Release(ServerDownloadPanel);
    }

    /// <summary>
    /// Runs the check exactly once per screen. Calling it again is a no-op; only the
    /// Start Server entry point (<see cref="CheckAndShow"/>) re-prompts.
    /// </summary>
    public void CheckServerDownloaded()
    {
        if (checkStarted)
        {
            return;
        }
        checkStarted = true;
        // The task is not awaited: the method returns at the first await and the rest continues
        // later on Unity's main-thread context.
        runCheckAsync(force: false);
    }

    /// <summary>
    /// The Start Server entry point. Always settles the question from the file system and
    /// always shows the popup, regardless of the opt-out:
    /// <list type="bullet">
    /// <item>no file → the first-time guide + Download;</item>
    /// <item>file present → refresh the newest version from the server; an update shows the
    ///       update popup, a current one shows the up-to-date confirmation.</item>
    /// </list>
    /// </summary>
    public void CheckAndShow()
    {
        // A download in flight is never restarted; the popup is only brought back.
        if (isDownloading)
        {
            IsPopupOpen = true;
            ModalPopupGate.Show(ServerDownloadPanel, () => ServerDownloadPanel.Show(), ModalPopupGate.BLOCKING_PRIORITY);
            return;
        }
        // force makes the check ignore the opt-out and also show the up-to-date confirmation; it
        // leaves checkStarted unchanged.
        runCheckAsync(force: true);
    }

    private async Task runCheckAsync(bool force)
    {
        bool installed = AltServerInstaller.IsServerDownloaded();

        // With no server on disk no version fetch happens; the popup or a silent resolve(false)
        // follows directly.
        if (!installed)
        {
            popupCase = PopupCase.NotInstalled;
            latestVersion = null;
            installedVersion = null;
            // The opt-out keeps the popup off on the silent check; a forced check always shows it.
            if (!force && isSuppressed())
            {
                Hide();
                resolve(false);
                return;
            }
            // A shown popup leaves the check unresolved until the user cancels or a download
            // succeeds.
            Show();
            return;
        }

        // The installed version is read on a thread-pool thread so the disk read does not block
        // the frame.
        string latest = await AltServerInstaller.FetchLatestVersionAsync();
        string current = await Task.Run(AltServerInstaller.GetInstalledVersion);
        bool updateAvailable = AltServerInstaller.IsInstalledVersionCurrent(current, latest) == false;
        latestVersion = latest;
        installedVersion = current;

        if (updateAvailable)
        {
            popupCase = PopupCase.UpdateAvailable;
            if (!force && isSuppressed())
            {
                Hide();
                // An installed server is usable even when outdated, so the suppressed update check
                // resolves true.
                resolve(true);
                return;
            }
            Show();
            return;
        }

        popupCase = PopupCase.UpToDate;
        if (force)
        {
            // Nothing to install, so the popup only confirms the found server is the latest.
            Show();
            return;
        }
        // A silent self-check that finds a current server shows no popup and unlocks the server tab.
        Hide();
        resolve(true);
    }

    public void DownloadButtonPressed()
    {
        if (isDownloading)
        {
            return;
        }
        isDownloading = true;

        var buttonText = getButtonText(DownloadButton);
        // The label is captured before it changes so the coroutine can restore it after the
        // install, whatever its outcome.
        string originalButtonText = buttonText != null ? buttonText.text : null;
        if (DownloadButton != null)
        {
            DownloadButton.interactable = false;
        }
        if (buttonText != null)
        {
            buttonText.text = "Downloading...";
        }
        if (CancelButton != null)
        {
            CancelButton.interactable = false;
        }
        if (DontShowAgainToggle != null)
        {
            // Hidden during the install; restoreDontShowAgainToggle brings it back on failure, and
            // persistDontShowAgain ignores it while hidden.
            DontShowAgainToggle.gameObject.SetActive(false);
        }

        // The local server is stopped before the install starts.
        if (ConnectionController != null)
        {
            // The coroutine starts only from the callback, after the stop finishes; without a
            // ConnectionController it starts at once.
            ConnectionController.StopLocalServerForServerUpdate(() =>
                StartCoroutine(downloadServerCoroutine(originalButtonText)));
        }
        else
        {
            StartCoroutine(downloadServerCoroutine(originalButtonText));
        }
    }

    public void CancelButtonPressed()
    {
        // The opt-out is remembered on every dismissal of the popup.
        persistDontShowAgain();
        Hide();
        // An update or up-to-date popup still leaves a usable server, so only the not-installed
        // case resolves false; once resolved, later calls change nothing.
        resolve(popupCase != PopupCase.NotInstalled);

        if (ConnectionController != null)
        {
            ConnectionController.ResumeLocalServerAfterServerUpdate();
        }
    }

    private void persistDontShowAgain()
    {
        // An absent or hidden toggle records nothing, so the up-to-date Close leaves the stored
        // choice as it was.
        if (DontShowAgainToggle == null || !DontShowAgainToggle.gameObject.activeSelf)
        {
            return;
        }
        PlayerPrefs.SetInt(DONT_SHOW_AGAIN_PREF_KEY, DontShowAgainToggle.isOn ? SUPPRESSED : ACKNOWLEDGED);
    }

    private static bool isSuppressed()
    {
        // A missing key reads as 0, which is not SUPPRESSED, so the popup shows until the user
        // opts out.
        return PlayerPrefs.GetInt(DONT_SHOW_AGAIN_PREF_KEY, 0) == SUPPRESSED;
    }

    private void resolve(bool serverAvailable)
    {
        // The first call wins: e.g. a cancel that resolved false keeps IsServerAvailable false
        // even after a later successful install calls resolve(true).
        if (IsCheckResolved)
        {
            return;
        }
        IsCheckResolved = true;
        IsServerAvailable = serverAvailable;
        CheckResolved?.Invoke(serverAvailable);
    }

    private string getPopUpMessage()
    {
        string serverFolderPath = AltServerInstaller.GetServerFolderPath();
        // The TextMesh Pro link id is "copy:" followed by the folder path, and the font tag adds a
        // glyph from the named icon font after the bold path.
        string folderLink = "<link=copy:" + serverFolderPath + "><b>" + serverFolderPath + "</b> "
            + "<font=\"Font Awesome 5 Free-Solid-900 SDF\">\uF0C5</font></link>";
        switch (popupCase)
        {
            case PopupCase.UpdateAvailable:
                // The version is left out when the fetch gave null or empty, e.g. "1.2" yields "
                // (1.2)" and null yields nothing.
                string latestVersionText = string.IsNullOrEmpty(latestVersion) ? "" : " (" + latestVersion + ")";
                return "A new version of <b>AltTester® Server" + latestVersionText + "</b> is available.\n\n"
                    + "Press <b>Update</b> to install it, or <b>Not Now</b> to stay on the one you have. "
                    + "No server runs until you choose - whichever one you pick is then started if "
                    + "<b>Auto start server on launch</b> is enabled.\n\n"
                    + "The server will be installed at:\n" + folderLink;
            case PopupCase.UpToDate:
                string installedVersionText = string.IsNullOrEmpty(installedVersion) ? "" : " (" + installedVersion + ")";
                return "<b>AltTester® Server" + installedVersionText + "</b> is up to date, installed at:\n" + folderLink
                    + "\n\nWe'll let you know here when a newer version is published.";
            default:
                return "We couldn't find <b>AltTester® Server</b> on this machine - it's required to use the "
                    + "Start Server tab.\n\n"
                    + "<b>Setup steps:</b>\n    1. Download the AltTester® Server – Click below to install it.\n\n"
                    + "Once it's installed it starts right away if <b>Auto start server on launch</b> is "
                    + "enabled. Dismissing this installs nothing and starts nothing - pressing "
                    + "<b>Start Server</b> brings it back.\n\n"
                    + "The server will be installed at:\n" + folderLink;
        }
    }

    private void updateButtons()
    {
        // Only the not-installed case says Download; both other cases say Update, and UpToDate
        // disables the button.
        setLabel(DownloadButton, popupCase == PopupCase.NotInstalled ? "Download" : "Update");
        // Nothing to do while the newest server is already installed — the popup then only confirms it.
        if (DownloadButton != null)
        {
            DownloadButton.interactable = popupCase != PopupCase.UpToDate;
        }
        switch (popupCase)
        {
            case PopupCase.UpdateAvailable:
                setLabel(CancelButton, "Not Now");
                break;
            case PopupCase.UpToDate:
                setLabel(CancelButton, "Close");
                break;
            default:
                setLabel(CancelButton, "Not Now");
                break;
        }

        if (DontShowAgainToggle == null)
        {
            return;
        }
        // The toggle is hidden next to an "up to date" confirmation.
        bool asked = popupCase != PopupCase.UpToDate;
        DontShowAgainToggle.gameObject.SetActive(asked);
        if (asked)
        {
            // Whenever shown, the toggle reflects the stored choice rather than its last on-screen
            // state.
            DontShowAgainToggle.isOn = isSuppressed();
        }
    }

    private static void setLabel(Button button, string text)
    {
        var label = getButtonText(button);
        if (label != null)
        {
            label.text = text;
        }
    }

    private static TMP_Text getButtonText(Button button)
    {
        return button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
    }

    private System.Collections.IEnumerator downloadServerCoroutine(string originalButtonText)
    {
        var buttonText = getButtonText(DownloadButton);

        // The task is polled once a frame instead of awaited, so all UI updates below run inside
        // the coroutine on Unity's main thread.
        var task = AltServerInstaller.DownloadAndInstallAsync();

        while (!task.IsCompleted)
        {
            yield return null;
        }

        isDownloading = false;
        if (DownloadButton != null)
        {
            DownloadButton.interactable = true;
        }
        if (buttonText != null)
        {
            buttonText.text = originalButtonText;
        }
        if (CancelButton != null)
        {
            CancelButton.interactable = true;
        }

        // A faulted task and an unsuccessful result are handled apart: the first logs the base
        // exception and shows a generic retry text.
        if (task.Exception != null)
        {
            Debug.LogError("AltTester® Server download failed. "
                + "Something went wrong while downloading AltTester® Server. Please try again - "
                + "the logs have the details if it keeps failing.");
            Debug.Log(task.Exception.GetBaseException().GetType().Name + ": "
                + task.Exception.GetBaseException().Message);
            if (PopupDescription != null)
            {
                PopupDescription.text =
                    "Something went wrong while downloading AltTester® Server. Please try again - the "
                    + "logs have the details if it keeps failing.";
            }
            restoreDontShowAgainToggle();
            yield break;
        }

        var (success, errorMessage) = task.Result;
        if (!success)
        {
            // The message replaces the setup guide in the existing popup, so the user gets the
            // cause and the same Download button to retry.
            if (PopupDescription != null && !string.IsNullOrEmpty(errorMessage))
            {
                PopupDescription.text = errorMessage;
            }
            restoreDontShowAgainToggle();
            yield break;
        }

        // A successful install records ACKNOWLEDGED, clearing any earlier opt-out, before the
        // popup closes.
        PlayerPrefs.SetInt(DONT_SHOW_AGAIN_PREF_KEY, ACKNOWLEDGED);
        Hide();
        // ServerInstalled fires on every successful install, even when resolve has already run and
        // ignores this true.
        ServerInstalled?.Invoke();
        resolve(true);
    }

    private void restoreDontShowAgainToggle()
    {
        if (DontShowAgainToggle == null || popupCase == PopupCase.UpToDate)
        {
            return;
        }
        DontShowAgainToggle.gameObject.SetActive(true);
        DontShowAgainToggle.isOn = isSuppressed();
    }
}
