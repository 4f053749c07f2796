/*
 * Offers the user a popup to download or update a command-line tool. On Start, and again when the
 * subscription status or files path changes, verifyCLI fetches the configuration, builds a fresh
 * CLIInstaller and checks whether the tool is installed and current. It then fills the popup text
 * and buttons, showing the popup automatically only at startup. The download button starts a
 * coroutine that polls an async install task each frame, then restores or updates the UI. The
 * cliInstaller field and the Start-assigned notNow fields are shared between verifyCLI and the
 * coroutine.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Debug = UnityEngine.Debug;

public class ConfigureAIExtensionController : MonoBehaviour
{
    public Button DownloadButton;
    public Toggle DontShowAgainToggle;
    public TMP_Text PopupDescription;
    /// <summary>
    /// Chosen once by operating system; any non-Windows system gets the home-directory form. It is
    /// shown only when the installer reports no path.
    /// </summary>
    private static readonly string _defaultCLIPath = (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? DEFAULT_CLI_PATH_WINDOWS : DEFAULT_CLI_PATH_MACOS);
    public CanvasPanelController ConfigureAIExtensionPanel;

    private Button notNowButton;
    private TMP_Text notNowButtonText;
    private const string NOT_NOW_TEXT = "Not Now";
    private const string CLOSE_TEXT = "Close";

    private const string MESSAGE_TAB_INDENT = "    ";

    private const string DEFAULT_CLI_PATH_MACOS = "~/.alttester/CLI";
    private const string DEFAULT_CLI_PATH_WINDOWS = "%USERPROFILE%\\.alttester\\CLI";
    private static readonly string DOCS_URL = "https://docs.example/desktop/latest/pages/cli.html";
    private const string DONT_SHOW_AGAIN_PREF_KEY = "DontShowAIExtensionPopupAgain";
    private const string PATH_HINT = "Open a new terminal to start using <b>alttester</b>.";

    private CLIInstaller cliInstaller;

    protected void Awake()
    {
        // Kept hidden until verifyCLI decides whether to show it. The event subscriptions made
        // here are removed in OnDestroy.
        ConfigureAIExtensionPanel.Hide();
        UiEvents.Instance.SubscriptionStatusChanged += VerifyCLI;
        UiEvents.Instance.AltTesterFilesPathChanged += VerifyCLIAfterFilePath;
    }

    protected async void Start()
    {
        // Located by a hierarchy path, so renaming or moving these children breaks the lookup.
        notNowButton = ConfigureAIExtensionPanel.transform.Find("Container/NotNowButton").GetComponent<Button>();
        notNowButtonText = notNowButton.GetComponentInChildren<TMP_Text>();
        // Only this call passes isStartup, so event-driven checks refresh the content without
        // opening the popup.
        await verifyCLI(true);
    }

    public void Show()
    {
        // The gate receives the panel and a callback that shows it and reapplies the theme; Hide
        // releases the gate with the same panel.
        ModalPopupGate.Show(ConfigureAIExtensionPanel, () =>
        {
            ConfigureAIExtensionPanel.Show();
            UiEvents.Instance.OnThemeChanged();
        });
    }

    /// <summary>
    /// The license value is ignored; any subscription change triggers a full recheck.
    /// </summary>
    public async void VerifyCLI(LicenseType obj)
    {
        await verifyCLI();
    }

    public async void VerifyCLIAfterFilePath()
    {
        Debug.Log("AltTester files path changed, re-verifying CLI...");
        await verifyCLI();
    }

    public void Hide()
    {
        ConfigureAIExtensionPanel.Hide();
        ModalPopupGate.Release(ConfigureAIExtensionPanel);
    }

    public void OnDestroy()
    {
        // Stops the polling coroutine only; downloadCLIAsync receives no cancellation, so an
        // install already started runs on.
        StopAllCoroutines();
        UiEvents.Instance.SubscriptionStatusChanged -= VerifyCLI;
        UiEvents.Instance.AltTesterFilesPathChanged -= VerifyCLIAfterFilePath;
    }

    public void LaterButtonPressed()
    {
        ClosePopup();
    }

    public void CloseButtonPressed()
    {
        ClosePopup();
    }

    public void DownloadButtonPressed()
    {
        StartCoroutine(downloadButtonPressedCoroutine());
    }

    private void ClosePopup()
    {
        // Stored value 2 suppresses the startup popup and 1 records a plain dismissal. verifyCLI
        // only tests for 2, so a 1 still allows the popup on the next start.
        if (DontShowAgainToggle.isOn) {
            Tracker.Instance.AddTracker(TrackerCategory.CLI, new Details("action=cli_dont_show_again_toggled"));
            PlayerPrefs.SetInt(DONT_SHOW_AGAIN_PREF_KEY, 2);
        }
        else {
            Tracker.Instance.AddTracker(TrackerCategory.CLI, new Details("action=cli_not_now"));
            PlayerPrefs.SetInt(DONT_SHOW_AGAIN_PREF_KEY, 1);
        }
        Hide();
    }

    /// <summary>
    /// Picks one of three texts: not installed, outdated, or current. The path is wrapped in a link
    /// whose id starts with "copy:" followed by the path.
    /// </summary>
    private string getPopUpMessage(bool isCLIDownloaded, bool isCLILatestVersion, string latestVersion, string CLIPath)
    {
        if (!isCLIDownloaded)
        {
            return $"Boost your productivity with the <b>AltTester® CLI</b> - write test scripts faster, right from your favorite IDE, using your choice of LLM.\n\n" +
                                      $"<b>Setup steps:</b> \n" +
                                      $"{MESSAGE_TAB_INDENT}1. Download the AltTester® CLI – Click below to install it. \n" +
                                      $"{MESSAGE_TAB_INDENT}2. Configure – Follow our <u><b><link=\"{DOCS_URL}\">documentation</link></b></u> for setup instructions. \n\n" +
                                      $"The CLI will be installed at:\n" +
                                      $"<link=copy:{CLIPath}><b>{CLIPath}</b> <font=\"Font Awesome 5 Free-Solid-900 SDF\">\uF0C5</font></link>";

        }
        else if (!isCLILatestVersion)
        {
            return $"A new version of the <b>AltTester® CLI ({latestVersion})</b> is available. \n\n" +
                    $"Once downloaded, the CLI will be installed at:\n" +
                    $"<link=copy:{CLIPath}><b>{CLIPath}</b> <font=\"Font Awesome 5 Free-Solid-900 SDF\">\uF0C5</font></link>\n\n" +
                    $"See our <u><b><link=\"{DOCS_URL}\">documentation</link></b></u> for setup instructions.";
        }
        else
        {
            return $"The <b>AltTester® CLI ({latestVersion})</b> is already installed at:\n" +
                   $"<link=copy:{CLIPath}><b>{CLIPath}</b> <font=\"Font Awesome 5 Free-Solid-900 SDF\">\uF0C5</font></link> \n\n" +
                   $"Next, configure it to start writing scripts faster from your favorite IDE. See our <u><b><link=\"{DOCS_URL}\">documentation</link></b></u> for setup steps.";
        }
    }

    private async Task verifyCLI(bool isStartup = false)
    {
        // A null configuration throws here. Callers reach this through async void methods, so the
        // exception is not returned to them.
        CLIConfiguration config = await CLIConfiguration.FetchConfigurationAsync() ?? throw new InvalidOperationException("Failed to get AltTester® CLI configuration");
        Debug.Log("CLI Configuration received. Version: " + config.Version);

        cliInstaller = new CLIInstaller(config);
        bool isCLIDownloaded = cliInstaller.IsCLIDownloaded();
        // The version check runs only when the tool is already downloaded.
        bool isCLILatestVersion = isCLIDownloaded && cliInstaller.IsCLILatestVersion();
        string cliPath = cliInstaller.GetCLIPath();
        string popUpMessage = getPopUpMessage(isCLIDownloaded, isCLILatestVersion, config.Version, cliPath ?? _defaultCLIPath);

        PopupDescription.text = popUpMessage;

        // GetInt returns 0 for a missing key, so on first run the popup is not suppressed.
        int dontShowAgain = PlayerPrefs.GetInt(DONT_SHOW_AGAIN_PREF_KEY);
        if (dontShowAgain == 2)
        {
            DontShowAgainToggle.isOn = true;
        }
        else
        {
            DontShowAgainToggle.isOn = false;
        }

        // Undoes what an earlier download attempt may have changed: the Close label and the hidden
        // toggle.
        notNowButton.interactable = true;
        notNowButtonText.text = NOT_NOW_TEXT;
        DontShowAgainToggle.gameObject.SetActive(true);

        if (!isCLIDownloaded)
        {
            DownloadButton.GetComponentInChildren<TMP_Text>(true).text = "Download";
            DownloadButton.interactable = true;
            if (isStartup && dontShowAgain != 2)
            {
                Show();
            }
        }
        else if (!isCLILatestVersion)
        {
            DownloadButton.GetComponentInChildren<TMP_Text>(true).text = "Update";
            DownloadButton.interactable = true;
            if (isStartup && dontShowAgain != 2)
            {
                Show();
            }
        }
        else
        {
            // Already current: downloading is disabled and Hide also releases the gate, even if
            // the popup was never shown.
            DownloadButton.interactable = false;
            Hide();
        }
    }

    private IEnumerator downloadButtonPressedCoroutine()
    {
        DownloadButton.interactable = false;
        // The label may be missing, so "Download" is the fallback. The text is restored at the end
        // and added to the tracked action, e.g. "action=cli_download_button_pressed_Update".
        TMP_Text buttonText = DownloadButton.GetComponentInChildren<TMP_Text>();
        string originalText = buttonText?.text ?? "Download";
        
        if (buttonText != null)
        {
            buttonText.text = "Downloading...";
        }
        notNowButton.interactable = false;
        DontShowAgainToggle.gameObject.SetActive(false);

        Tracker.Instance.AddTracker(TrackerCategory.CLI, new Details("action=cli_download_button_pressed_" + originalText));
        Task<(bool isCLIDownloaded, string downloadError)> downloadTask = downloadCLIAsync();
        // Waits one frame per loop, so the UI updates below run on Unity's main thread after the
        // task finishes.
        while (!downloadTask.IsCompleted)
        {
            yield return null;
        }
        // A faulted or cancelled task is not RanToCompletion; the result is read only when it is,
        // because reading Result on a faulted task would throw.
        bool downloadCompleted = downloadTask.Status == TaskStatus.RanToCompletion;
        if (!downloadCompleted || !downloadTask.Result.isCLIDownloaded)
        {
            DownloadButton.interactable = true;
            notNowButton.interactable = true;
            DontShowAgainToggle.gameObject.SetActive(true);
            // An error message replaces the text only when one was returned; a faulted task leaves
            // the old description.
            if (downloadCompleted && !string.IsNullOrEmpty(downloadTask.Result.downloadError))
            {
                PopupDescription.text = downloadTask.Result.downloadError;
            }
        }
        else
        {
            string cliPath = cliInstaller.GetCLIPath();
            // Passing true twice selects the already-installed message; a null version becomes an
            // empty string.
            string popUpMessage = getPopUpMessage(true, true, cliInstaller.GetCLIVersion() ?? string.Empty, cliPath ?? _defaultCLIPath);
            PopupDescription.text = popUpMessage + "\n\n" + PATH_HINT;
            DontShowAgainToggle.isOn = false;
            // Sets the stored value back to 1 and clears the toggle, so an earlier
            // don't-show-again choice is dropped.
            PlayerPrefs.SetInt(DONT_SHOW_AGAIN_PREF_KEY, 1);
            notNowButton.interactable = true;
            notNowButtonText.text = CLOSE_TEXT;
        }
        if (buttonText != null)
        {
            buttonText.text = originalText;
        }
        // Exception is an AggregateException; GetBaseException unwraps it to the underlying
        // failure.
        if (downloadTask.Exception != null)
        {
            Exception exception = downloadTask.Exception.GetBaseException();
            Debug.LogError($"AltTester® CLI download failed. {CLIInstaller.DescribeFailure(exception)}");
            Debug.Log($"{exception.GetType().Name}: {exception.Message}");
        }
    }

    private async Task<(bool isCLIDownloaded, string downloadError)> downloadCLIAsync()
    {
        try
        {
            (string successMessage, string downloadError) = await cliInstaller.DownloadAndInstallAsync();
            // A success message takes precedence over any error text.
            if (!string.IsNullOrEmpty(successMessage))
            {
                Debug.Log(successMessage);
                return (true, string.Empty);
            }
            else if (!string.IsNullOrEmpty(downloadError))
            {
                return (false, downloadError);
            }
            // With neither message set the attempt counts as failed and the popup text is left
            // unchanged.
            return (false, string.Empty);
        }
        catch (Exception ex)
        {
            // Logged and then rethrown, so the task faults and the coroutine re-enables the
            // buttons and logs the failure again.
            Debug.LogError("Failed to download AltTester® CLI: " + ex.Message);
            throw;
        }
    }
}
