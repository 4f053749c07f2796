/*
 * Drives the connection page's server panel: it starts a local server process or connects to a
 * remote one, and tracks progress in one Status. Every transition goes through onStatusChanged to
 * statusChanged, which redraws the action button, status text, color and URL.
 * handleActionButtonClick reads currentStatus back to choose between start, cancel, restart and
 * stop. Edits made while the local server runs become pending changes: a new port is sent live
 * over the control channel, while secure mode and certificate changes need a stop-then-start
 * restart. Background stops and app connections hand their UI work to altResponseQueue, which
 * Update drains each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using AltTester.AltTesterSDK.Driver;
using AltTester.AltTesterUnitySDK.Driver;
using AltTesterDesktop.Server;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using CommandTracker = Tracker;

/// <summary>
/// The lifecycle sets the order of work: Awake finds every UI object and subscribes handlers, Start
/// begins news polling, Update runs queued background results and OnDestroy unhooks handlers from
/// the shared event sources.
/// </summary>
public class ConnectionController : MonoBehaviour
{
    [SerializeField]
    private NewsBannerController newsBannerController = new NewsBannerController();

    private const string SECURE_MODE_ON_TOOLTIP_MESSAGE =
        "Secure mode is active - all communication is encrypted via SSL/TLS.";

    private const string SECURE_MODE_OFF_TOOLTIP_MESSAGE =
        "Secure mode is disabled - communication is not encrypted.";

    private const string PORT_VALIDATION_ERROR = "Port must be a number between 1 and 65535";
    private const string LICENSE_KEY_VALIDATION_ERROR = "License key is required";

    private const string LICENSE_KEY_LOCKED_MESSAGE =
        "Stop AltTester® Server first to change the license key.";

    private const string CERTIFICATE_REQUIRED_VALIDATION_ERROR =
        "A certificate file is required when secure mode is enabled.";

    private const string SECURE_MODE_NOT_LICENSED_ERROR =
        "Your license doesn't support a secure server, so secure mode stays off.";

    /// <summary>
    /// Result code of a server start whose executable is absent; startAltServerInner sends it to
    /// the install prompt instead of the generic failure text.
    /// </summary>
    private const string SERVER_NOT_FOUND_CODE = "SERVER_NOT_FOUND";

    private const string SERVER_NOT_INSTALLED_ERROR =
        "AltTester® Server isn't installed yet. Download it from the pop-up to install it.";

    private const string SECURE_MODE_START_REFUSED_ERROR =
        "AltTester® Server couldn't be started in secure mode: your license doesn't support secure connections. Secure mode has been turned off - start the server again to run without SSL/TLS.";

    private const string SECURE_MODE_FELL_BACK_ERROR =
        "AltTester® Server is running without SSL/TLS: your license doesn't support secure connections. Secure mode has been turned off.";

    private const string HOST_VALIDATION_ERROR = "Host must be a valid IP address or hostname";
    private const string LOCAL_SECURE_MODE_PLAYERPREF_KEY = "localServerSecureMode";

    /// <summary>
    /// Real-time seconds that portChangeTimeout waits for the server to confirm a live port move
    /// before the previous port is restored. WaitForSecondsRealtime keeps the wait independent of
    /// Time.timeScale.
    /// </summary>
    private const float PORT_CHANGE_TIMEOUT_SECONDS = 15f;

    private const string PORT_CHANGE_TIMEOUT_ERROR =
        "AltTester® Server did not confirm the port change in time.";

    private const string PORT_CHANGE_NO_CONTROL_CHANNEL_ERROR =
        "Not connected to AltTester® Server's control channel - stop and start the server to change the port.";

    /// <summary>
    /// The {0} receives the requested port, so a busy 13001 produces "Port 13001 is already in use.
    /// Pick a free port."
    /// </summary>
    private const string PORT_IN_USE_ERROR = "Port {0} is already in use. Pick a free port.";

    /// <summary>
    /// handleActionButtonClick maps NotActive, Aborted and Failed to start or connect, and
    /// Connecting and Retry to cancel. Stopping and Restarting do nothing. Connected and
    /// Interrupted lead to a restart, a port move or a stop.
    /// </summary>
    private enum Status
    {
        NotActive = 0,
        Connecting = 1,
        Aborted = 2,
        Failed = 3,
        Connected = 4,
        Retry = 5,
        Stopping = 6,
        Restarting = 7,
        Interrupted =8,
    }

    /// <summary>
    /// Set true only after a successful start in startAltServerInner. It is cleared when a stop
    /// completes, when a start fails, or when the process exits while running.
    /// </summary>
    public static bool AltServerIsOn = false;
    public TMP_Text DesktopMessageText;
    public TMP_Text AltServerErrorMessageText;
    public CanvasPanelController ConnectionCanvasPanelController;
    public ServerDownloadController ServerDownloadController;
    /// <summary>
    /// The local server process wrapper, created in Awake and recreated by startAltServerInner when
    /// null. stopAltServerThreadAsync keeps its own reference, so a stop finishes on the instance
    /// it began with.
    /// </summary>
    public static AltServerProcessController Server;
    public bool ShowLostConnectionMessage;
    private TMP_InputField portInputField;
    private TMP_InputField licenseKeyInputField;
    private TMP_InputField certificateInputField;
    private TMP_InputField certificatePasswordInputField;

    /// <summary>
    /// The port shown in the URL and used for app connections: the local server's port, or the
    /// remote port after connect. During a live move it already holds the requested port, and it is
    /// set back to pendingPortChangePreviousPort if the move fails.
    /// </summary>
    private static int currentAltServerPort = 13000;
    /// <summary>
    /// Secure mode for remote connections, stored as 1 or 0 under "remoteSecureMode" and read
    /// through IsDesktopDriverSecure.
    /// </summary>
    private static bool desktopDriverSecureMode = false;
    /// <summary>
    /// True while the Start Server tab is selected. The tab switches persist it as the strings
    /// "true" or "false", and Awake reads it back with bool.Parse.
    /// </summary>
    public static bool IsLocalActive;
    private ImageThemeColorController localTabThemeController;
    private ImageThemeColorController remoteTabThemeController;

    private readonly string[] ALLOWEDDRIVERTYPES =
    {
        "DESKTOP",
        "MCP",
        "CLI",
        "CSHARP",
        "JAVA",
        "PYTHON",
        "ROBOT",
        "SDK",
    };

    /// <summary>
    /// Kept so applyStatusColor can repaint the status text and dot with the same option when the
    /// theme changes.
    /// </summary>
    private ImageColorOptions currentStatusColorOption = ImageColorOptions.inverse;
    public static readonly string ALTTESTER_CART_URL = "https://shop.example/cart/";
    /// <summary>
    /// Certificate path and password the running server was started with. refreshPendingRestart
    /// compares the fields to these to detect a certificate change that waits for a restart.
    /// </summary>
    private string runningCertificatePath = string.Empty;
    private string runningCertificatePassword = string.Empty;

    private string altServerConnectionError = "";

    private string altServerMessageText = "";

    private string localTabMessage = "Keep this app open and the built-in server on while running your tests";

    /// <summary>
    /// Background tasks schedule their UI follow-ups here, and Update cycles it every frame so
    /// those follow-ups run on the main thread.
    /// </summary>
    private AltResponseQueue altResponseQueue = new AltResponseQueue();

    private Button serverOnButton;
    private Button serverSettingsChevronButton;
    private Button serverActionButton;
    private TMP_Text serverActionText;
    private TMP_Text serverStatusDot;
    private TMP_Text serverStatusText;
    private TMP_Text serverTypeText;
    private TMP_Text serverURL;
    private GameObject serverURLHolder;
    private TMP_Text serverIcon;
    private static TMP_InputField connectToServerIpInputFields;
    private TMP_InputField connectToServerPortInputFields;
    private Button connectToServerSecureModeButton;
    private TMP_Text connectToServerSecureModeIcon;
    private GameObject connectToServerModeHolder;
    private GameObject startServerModeHolder;
    private LayoutElement startServerModeLayoutElement;
    private LayoutElement connectToServerModeLayoutElement;
    private Coroutine tabTransitionCoroutine;
    private Button startServerModeButton;
    private Button connectToServerButton;
    private TMP_Text portErrorMessage;
    private TMP_Text certificateErrorMessage;
    private TMP_Text certificatePasswordErrorMessage;
    private TMP_Text licenseKeyErrorMessage;
    private GameObject certificateErrorMessageHolder;
    private GameObject certificatePasswordErrorMessageHolder;
    private GameObject licenseKeyErrorMessageHolder;
    private GameObject portErrorMessageHolder;
    private TMP_Text connectToIpErrorMessage;
    private TMP_Text connectToPortErrorMessage;
    private GameObject connectToErrorLineHolder;
    private Button secureModeButton;
    private TMP_Text secureModeIcon;
    /// <summary>
    /// The secure-mode toggle as the user set it. It can differ from IsLocalServerSecure, which
    /// reports how the running server actually started, and that difference is what marks a
    /// secure-mode restart as pending.
    /// </summary>
    private bool localSecureModeEnabled = false;
    private GameObject licenseKeyLine;
    private GameObject certificateLine;
    private GameObject certificatePasswordLine;
    private GameObject advancedSettingsBody;
    private GameObject serverSettingsBody;
    private LayoutElement serverSettingsBodyLayoutElement;
    private Coroutine serverSettingsBodyTransitionCoroutine;
    private RectTransform serverSettingsLayoutRebuildRoot;
    /// <summary>
    /// Starts true because the body is visible at launch; hideShowServerSettingsBody flips it
    /// before animating toward the new state.
    /// </summary>
    private bool serverSettingsBodyActive = true;
    private const float TAB_TRANSITION_DURATION = 0.25f;
    private const float SERVER_SETTINGS_CHEVRON_EXPANDED_ANGLE = 180f;
    private const float CHEVRON_TURN_FRACTION = 0.5f;
    private GameObject showCertificatePasswordObject;
    private Button showCertificatePasswordButton;
    private GameObject showLicenseKeyObject;
    private Button showLicenseKeyButton;
    private Button browseCertificateButton;

    /// <summary>
    /// The last status passed to statusChanged; handleActionButtonClick and several guards read
    /// this rather than the label text.
    /// </summary>
    private Status currentStatus;
    private bool tacAccepted;
    /// <summary>
    /// Set for the whole await of a start and reset in a finally block, so a second start request
    /// made during a start returns early.
    /// </summary>
    private bool startingServer;
    /// <summary>
    /// True from the start of a background stop until its queued completion. Stop requests made
    /// meanwhile add their callbacks to afterServerStopped instead of starting a second stop.
    /// </summary>
    private bool stoppingServer;
    private System.Action afterServerStopped;
    /// <summary>
    /// Set when an auto-start must wait for the server file check; onServerCheckResolved consumes
    /// it and onServerInstalled defers to it.
    /// </summary>
    private bool autoStartHeldForServerCheck;
    /// <summary>
    /// Set when a running server is stopped for a file update, so it is started again when the
    /// install finishes or the update is cancelled.
    /// </summary>
    private bool restartServerAfterUpdate;
    private ConnectedAppsController connectedAppsController;
    /// <summary>
    /// True from sending a live port change until it is confirmed, refused or timed out. Connection
    /// results and control-channel losses are ignored during that time.
    /// </summary>
    private bool portChangeInProgress;
    private int pendingPortChangePreviousPort;
    private bool portChangePending;
    private bool secureModeChangePending;
    private bool certificateChangePending;
    /// <summary>
    /// Marks that the license key error line shows the lock notice, so re-enabling the fields hides
    /// only that message and leaves validation errors in place.
    /// </summary>
    private bool licenseKeyLockNoticeShown;
    private Coroutine portChangeTimeoutCoroutine;

    private string errorMessage;

    private bool quitHandled;

    /// <summary>
    /// Panel offsets captured the first time the panel is positioned. The banner height is always
    /// added to these originals, so repeated calls do not add up.
    /// </summary>
    private Vector2 connectionPanelBaseOffsetMin;
    private Vector2 connectionPanelBaseOffsetMax;
    private bool connectionPanelOffsetsCaptured;

    /// <summary>
    /// True while any of the three changes waits; it drives the Restart Server label and the
    /// error-colored status text.
    /// </summary>
    private bool restartPending => portChangePending || secureModeChangePending || certificateChangePending;

    /// <summary>
    /// The single entry for status transitions. Awake subscribes statusChanged before the first
    /// invocation, because invoking an event with no handlers throws NullReferenceException.
    /// </summary>
    private event Action<Status> onStatusChanged;

    /// <summary>
    /// Reports the running server's real mode, which can be off even with the toggle on when the
    /// server came up without secure connections.
    /// </summary>
    public static bool IsLocalServerSecure => Server != null && Server.IsSecure;

    public static bool IsDesktopDriverSecure => desktopDriverSecureMode;

    public static string LocalServerHost => "127.0.0.1";

    /// <summary>
    /// Trimmed text of the remote host field found in Awake, so it is usable only after Awake has
    /// run.
    /// </summary>
    public static string DesktopDriverHost => connectToServerIpInputFields.text.Trim();

    public static int CurrentServerPort => currentAltServerPort;

    // Changing the port moves the running server over its control channel, without a restart.
    private void applyPortChange()
    {
        // Only one move runs at a time; a click while waiting for confirmation does nothing.
        if (portChangeInProgress)
        {
            return;
        }

        // Without the control channel the request cannot reach the server, so the user is told to
        // stop and start instead.
        if (!connectedAppsController.IsControlChannelConnected)
        {
            showFieldError(portErrorMessageHolder, portErrorMessage, PORT_CHANGE_NO_CONTROL_CHANNEL_ERROR);
            return;
        }

        // Availability is probed here, at send time, so a port already bound on this machine is
        // rejected before the server is asked to move.
        PortChangeDecision decision = PortChangeEvaluator.Evaluate(
            portInputField.text, currentAltServerPort,
            AltServerIsOn, checkAvailability: true, out int requestedPort);

        switch (decision)
        {
            // With no running server or an unchanged port there is nothing to move. Recomputing
            // the pending flags turns the label back from Restart Server.
            case PortChangeDecision.NoRunningServer:
            case PortChangeDecision.SamePort:
                refreshPendingRestart();
                return;
            case PortChangeDecision.PortInUse:
                trackPortChangeFailed(requestedPort);
                showFieldError(portErrorMessageHolder, portErrorMessage,
                    string.Format(PORT_IN_USE_ERROR, requestedPort));
                return;
            case PortChangeDecision.Ready:
                break;
            // Any other decision, such as text that is not a number in range, shows the range
            // error.
            default:
                showFieldError(portErrorMessageHolder, portErrorMessage, PORT_VALIDATION_ERROR);
                return;
        }

        // The old port is kept for a rollback. currentAltServerPort is switched before Restarting
        // is raised because statusChanged prints it: a move from 13000 to 13001 shows "Moving to
        // port 13001..." while 13000 is kept in case of failure.
        pendingPortChangePreviousPort = currentAltServerPort;
        portChangeInProgress = true;
        // The change is now in flight rather than pending, so the label no longer offers it.
        portChangePending = false;
        currentAltServerPort = requestedPort;
        onStatusChanged(Status.Restarting);
        connectedAppsController.SendChangePort(requestedPort);
        // A timer left from an earlier move is stopped so only one timeout can fire.
        if (portChangeTimeoutCoroutine != null)
        {
            StopCoroutine(portChangeTimeoutCoroutine);
        }

        portChangeTimeoutCoroutine = StartCoroutine(portChangeTimeout());
    }

    private static void trackPortChangeFailed(int port)
    {
        // Records a failed port change with the requested port as its usage detail.
        CommandTracker.Instance.AddTracker(TrackerCategory.DESKTOP,
            new Details("action=port_change_failed",
                $"usage={port}"));
    }

    private IEnumerator portChangeTimeout()
    {
        yield return new WaitForSecondsRealtime(PORT_CHANGE_TIMEOUT_SECONDS);
        // Cleared before onPortChanged runs, so that method does not try to stop this same, still
        // running coroutine.
        portChangeTimeoutCoroutine = null;
        if (portChangeInProgress)
        {
            onPortChanged(false, pendingPortChangePreviousPort, PORT_CHANGE_TIMEOUT_ERROR);
        }
    }

    private void onPortChanged(bool success, int port, string message)
    {
        // Handles the server's answer to a live move, or the timeout. An answer that arrives after
        // the timeout, or after a status change has cleared the move, is ignored.
        if (!portChangeInProgress)
        {
            return;
        }

        if (portChangeTimeoutCoroutine != null)
        {
            StopCoroutine(portChangeTimeoutCoroutine);
            portChangeTimeoutCoroutine = null;
        }

        portChangeInProgress = false;

        if (success)
        {
            currentAltServerPort = port;
            portInputField.text = port.ToString();
            portErrorMessageHolder.SetActive(false);
            altServerMessageText = localTabMessage + " on " + LocalServerHost + ":" + port;
            connectedAppsController.Setmessage("Loading...");
            onStatusChanged(Status.Connected);
            return;
        }

        // The server still listens on its old port, so both the stored port and the field go back
        // to it.
        currentAltServerPort = pendingPortChangePreviousPort;
        portInputField.text = pendingPortChangePreviousPort.ToString();
        showFieldError(portErrorMessageHolder, portErrorMessage,
            string.IsNullOrEmpty(message) ? $"Port {port} could not be used." : message);
        Debug.LogWarning("AltTester® Server refused the port change: " + message);
        // Status returns to Connected in both outcomes, because a refused move leaves the server
        // running.
        onStatusChanged(Status.Connected);
    }

    private void onControlChannelLost()
    {
        // A live port move drops the channel on purpose, so that loss is not shown as an
        // interruption.
        if (portChangeInProgress)
        {
            return;
        }

        // Nothing is shown on the remote tab, when no local server is marked running, or during a
        // user stop.
        if (!IsLocalActive || !AltServerIsOn || currentStatus == Status.Stopping)
        {
            return;
        }

        // The process's last stop reason, when there is one, is appended to the message.
        string lastStopReason = Server?.LastStopReason;
        errorMessage = string.IsNullOrEmpty(lastStopReason)
            ? "AltTester® Server stopped serving. Waiting for it to come back."
            : "AltTester® Server stopped serving. " + lastStopReason;
        onStatusChanged(Status.Interrupted);
    }

    /// <summary>
    /// Parses and range-checks a port field, so "0", "70000" and "abc" all fail. With showErrors
    /// false it only returns the result and leaves the error line untouched, which silent
    /// validation relies on.
    /// </summary>
    private bool tryValidatePort(TMP_InputField field, GameObject errorHolder, TMP_Text errorLabel,
        out int port, bool showErrors = true)
    {
        if (!int.TryParse(field.text, out port) || port < PortChangeEvaluator.MIN_PORT || port > PortChangeEvaluator.MAX_PORT)
        {
            if (showErrors)
            {
                showFieldError(errorHolder, errorLabel, PORT_VALIDATION_ERROR);
            }

            return false;
        }

        if (showErrors)
        {
            errorHolder.SetActive(false);
        }

        return true;
    }

    private void updateConnectToErrorLineVisibility()
    {
        // The shared error line under the remote fields is visible while either the host message
        // or the port message holds text.
        connectToErrorLineHolder.SetActive(
            !string.IsNullOrEmpty(connectToIpErrorMessage.text) ||
            !string.IsNullOrEmpty(connectToPortErrorMessage.text));
    }

    private bool tryValidateConnectToHost(bool showErrors = true)
    {
        string host = connectToServerIpInputFields.text.Trim();
        // Blank text is invalid after trimming. Otherwise Uri.CheckHostName accepts IPv4, IPv6 and
        // DNS-style names, so "my host" with a space is rejected.
        bool valid = !string.IsNullOrEmpty(host) && Uri.CheckHostName(host) != UriHostNameType.Unknown;
        if (showErrors)
        {
            connectToIpErrorMessage.text = valid ? string.Empty : HOST_VALIDATION_ERROR;
            updateConnectToErrorLineVisibility();
        }

        return valid;
    }

    private bool tryValidateConnectToPort(out int port, bool showErrors = true)
    {
        // Uses the same 1 to 65535 range as the local port field, through PortChangeEvaluator's
        // limits.
        bool valid = int.TryParse(connectToServerPortInputFields.text, out port) &&
                     port >= PortChangeEvaluator.MIN_PORT &&
                     port <= PortChangeEvaluator.MAX_PORT;

        if (showErrors)
        {
            connectToPortErrorMessage.text = valid ? string.Empty : PORT_VALIDATION_ERROR;
            updateConnectToErrorLineVisibility();
        }

        return valid;
    }

    private bool validateConnectToServerSettings(bool showErrors, out int port)
    {
        // Both checks run before their results are combined, so both error messages appear
        // together rather than only the first.
        bool hostValid = tryValidateConnectToHost(showErrors);
        bool portValid = tryValidateConnectToPort(out port, showErrors);
        return hostValid && portValid;
    }

    /// <summary>
    /// Checks the port, then the license key, then the certificate, and stops at the first failure.
    /// A later field's error is therefore shown only after the earlier fields pass.
    /// </summary>
    private bool validateLocalServerSettings(bool showErrors)
    {
        if (!tryValidatePort(portInputField, portErrorMessageHolder, portErrorMessage, out _, showErrors))
        {
            return false;
        }

        // A key made only of spaces counts as missing.
        if (string.IsNullOrEmpty(licenseKeyInputField.text.Trim()))
        {
            if (showErrors)
            {
                showLicenseKeyMessage(LICENSE_KEY_VALIDATION_ERROR);
            }

            return false;
        }

        if (showErrors)
        {
            clearLicenseKeyMessage();
        }

        return validateCertificate(showErrors);
    }

    /// <summary>
    /// Finds the UI objects, hooks the field, button and event handlers, restores saved settings,
    /// raises NotActive and shows the saved tab. Only then does it await the supported SDK version
    /// list.
    /// </summary>
    protected async void Awake()
    {
        // Once this handler is added, quitting reaches handleQuit even if a later step in Awake
        // throws.
        Application.quitting += handleQuit;

        // GameObject.Find returns only active objects, so every path looked up here must be active
        // when Awake runs; one tab is hidden only near the end.
        connectToServerIpInputFields = GameObject.Find("ConnectToServerTab/SettingsLineHolder/IP")
            .GetComponent<TMP_InputField>();
        connectToServerPortInputFields = GameObject.Find("ConnectToServerTab/SettingsLineHolder/Port")
            .GetComponent<TMP_InputField>();
        connectToServerSecureModeButton = GameObject.Find("ConnectToServerTab/SettingsLineHolder/SecureModeToggle")
            .GetComponent<Button>();
        connectToServerSecureModeIcon = connectToServerSecureModeButton.GetComponentInChildren<TMP_Text>();
        connectToErrorLineHolder = GameObject.Find("ErrorLineHolder");
        connectToIpErrorMessage = GameObject.Find("ConnectToIPErrorText").GetComponent<TMP_Text>();
        connectToPortErrorMessage = GameObject.Find("ConnectToPortErrorText").GetComponent<TMP_Text>();
        connectToIpErrorMessage.text = string.Empty;
        connectToPortErrorMessage.text = string.Empty;
        connectToErrorLineHolder.SetActive(false);
        // Clearing the field clears its error instead of flagging it; the full check on Connect
        // still rejects an empty host.
        connectToServerIpInputFields.onEndEdit.AddListener(text =>
        {
            if (string.IsNullOrEmpty(text))
            {
                connectToIpErrorMessage.text = string.Empty;
                updateConnectToErrorLineVisibility();
                return;
            }

            tryValidateConnectToHost();
        });
        connectToServerPortInputFields.onEndEdit.AddListener(text =>
        {
            if (string.IsNullOrEmpty(text))
            {
                connectToPortErrorMessage.text = string.Empty;
                updateConnectToErrorLineVisibility();
                return;
            }

            tryValidateConnectToPort(out _);
        });

        serverSettingsChevronButton = GameObject.Find("ServerSettings/Header/CollapseButton")
            .GetComponent<Button>();
        serverActionButton = GameObject.Find("ServerSettings/Header/ServerActionButton").GetComponent<Button>();
        serverActionButton.onClick.AddListener(handleActionButtonClick);
        serverActionText = serverActionButton.GetComponentInChildren<TMP_Text>();
        serverStatusDot = GameObject.Find("ServerStatus/ServerStatusDot").GetComponent<TMP_Text>();
        serverStatusText = GameObject.Find("ServerStatus/ServerStatusText").GetComponent<TMP_Text>();
        serverTypeText = GameObject.Find("FirstRow/ServerType").GetComponent<TMP_Text>();
        serverURL = GameObject.Find("SecondRow/URLText").GetComponent<TMP_Text>();
        serverURLHolder = GameObject.Find("InfoHolder/SecondRow");
        serverIcon = GameObject.Find("Header/ServerIcon").GetComponent<TMP_Text>();
        startServerModeHolder = GameObject.Find("StartServerTab");
        connectToServerModeHolder = GameObject.Find("ConnectToServerTab");
        startServerModeLayoutElement = startServerModeHolder.GetComponent<LayoutElement>();
        // A LayoutElement is added when absent, because the tab animations drive its
        // preferredHeight.
        if (startServerModeLayoutElement == null)
        {
            startServerModeLayoutElement = startServerModeHolder.AddComponent<LayoutElement>();
        }

        connectToServerModeLayoutElement = connectToServerModeHolder.GetComponent<LayoutElement>();
        if (connectToServerModeLayoutElement == null)
        {
            connectToServerModeLayoutElement = connectToServerModeHolder.AddComponent<LayoutElement>();
        }

        // ShowStartServerTab/ShowConnectToServerTab give the preferred height to whichever tab
        // animates open, but neither LayoutElement's floor is guaranteed smaller. Without
        // minHeight = 0 on both, the collapsing tab's height can never drop below
        // max(startServer.minHeight, connectToServer.minHeight), so the Server Settings body
        // never settles and its header drifts off its fixed position while the collapse
        // animation runs against a constant target.
        startServerModeLayoutElement.minHeight = 0f;
        connectToServerModeLayoutElement.minHeight = 0f;

        // Without a RectMask2D the collapsing tab keeps painting its vertical layout group's
        // children until its LayoutElement actually reaches 0 preferred height.
        if (connectToServerModeHolder.GetComponent<RectMask2D>() == null)
        {
            connectToServerModeHolder.AddComponent<RectMask2D>();
        }

        startServerModeButton = GameObject.Find("StartServerModeButton").GetComponent<Button>();
        startServerModeButton.onClick.AddListener(() =>
        {
            ShowStartServerTab();
        });

        connectToServerButton = GameObject.Find("ConnectToServerModeButton").GetComponent<Button>();
        connectToServerButton.onClick.AddListener(() =>
        {
            ShowConnectToServerTab();
        });

        // bool.Parse throws on any stored text other than "true" or "false" in any letter case;
        // this class writes only those two values.
        IsLocalActive = bool.Parse(PlayerPrefs.GetString("isLocalActive", "true"));

        portInputField = GameObject.Find("LeftSide/Port").GetComponent<TMP_InputField>();
        portErrorMessageHolder = GameObject.Find("PortErrorMessageLine");
        portErrorMessage = GameObject.Find("PortErrorMessageLine/PortErrorMessage").GetComponent<TMP_Text>();
        // Ending an edit validates the port and recomputes the pending flags, so a new port on a
        // running server turns the label into Restart Server.
        portInputField.onEndEdit.AddListener(text =>
        {
            if (string.IsNullOrEmpty(text))
            {
                portErrorMessageHolder.SetActive(false);
                refreshPendingRestart();
                return;
            }

            tryValidatePort(portInputField, portErrorMessageHolder, portErrorMessage, out _);
            refreshPendingRestart();
        });
        certificateErrorMessageHolder = GameObject.Find("CertificateErrorMessageLine");
        certificateErrorMessage =
            GameObject.Find("CertificateErrorMessageLine/CertificateErrorMessage").GetComponent<TMP_Text>();
        certificatePasswordErrorMessageHolder = GameObject.Find("CertificatePasswordErrorMessageLine");
        certificatePasswordErrorMessage =
            GameObject.Find("CertificatePasswordErrorMessageLine/CertificatePasswordErrorMessage")
                .GetComponent<TMP_Text>();
        licenseKeyErrorMessageHolder = GameObject.Find("LicenseKeyErrorMessageLine");
        licenseKeyErrorMessage =
            GameObject.Find("LicenseKeyErrorMessageLine/LicenseKeyErrorMessage").GetComponent<TMP_Text>();
        secureModeButton = GameObject.Find("SecureMode/SecureModeToggle").GetComponent<Button>();
        secureModeIcon = secureModeButton.GetComponentInChildren<TMP_Text>();
        // Stored as 1 for on and 0 for off; any other value reads as off.
        localSecureModeEnabled = PlayerPrefs.GetInt(LOCAL_SECURE_MODE_PLAYERPREF_KEY, 0) == 1;
        updateSecureModeIcon();

        licenseKeyInputField = GameObject.Find("LicenseKeyInputfield").GetComponent<TMP_InputField>();
        certificateInputField = GameObject.Find("CertificateLine/CertificateInputfield").GetComponent<TMP_InputField>();
        certificatePasswordInputField =
            GameObject.Find("CertificatePasswordLine/CertificatePasswordInputfield").GetComponent<TMP_InputField>();
        // The path can be typed or pasted as well as picked; surrounding quotes are stripped.
        certificateInputField.readOnly = false;
        certificateInputField.onEndEdit.AddListener(text =>
        {
            // Whitespace, then double quotes, then single quotes are trimmed from both ends, so a
            // pasted "C:\certs\a.pfx" with spaces around it becomes C:\certs\a.pfx. The path is
            // then saved to settings.
            certificateInputField.text = string.IsNullOrEmpty(text) ? text : text.Trim().Trim('"').Trim('\'');
            persistCertificateFields();
            refreshPendingRestart();
        });
        browseCertificateButton = GameObject.Find("CertificateLine/BrowseCertificateButton").GetComponent<Button>();
        browseCertificateButton.onClick.AddListener(() => StartCoroutine(showCertificateLoadDialogCoroutine()));
        showCertificatePasswordObject = GameObject.Find("CertificatePasswordLine/CertificatePasswordInputfield/ShowPassword");
        showCertificatePasswordButton = showCertificatePasswordObject.GetComponent<Button>();
        // Flips the password field between hidden and plain text. The glyph is picked from the
        // content type before the flip, and ForceLabelUpdate redraws the text.
        showCertificatePasswordButton.onClick.AddListener(() =>
        {
            showCertificatePasswordButton.GetComponentInChildren<TMP_Text>().text =
                certificatePasswordInputField.contentType == TMP_InputField.ContentType.Standard ? "\uf06e" : "\uf070";
            certificatePasswordInputField.contentType =
                certificatePasswordInputField.contentType == TMP_InputField.ContentType.Standard
                    ? TMP_InputField.ContentType.Password
                    : TMP_InputField.ContentType.Standard;
            certificatePasswordInputField.ForceLabelUpdate();
        });
        // The show button appears only while the field holds text.
        certificatePasswordInputField.onValueChanged.AddListener(text =>
            showCertificatePasswordObject.SetActive(!string.IsNullOrEmpty(text)));
        certificatePasswordInputField.onEndEdit.AddListener(_ =>
        {
            persistCertificateFields();
            refreshPendingRestart();
        });
        showCertificatePasswordObject.SetActive(false);

        showLicenseKeyObject = GameObject.Find("LicenseKeyInputfield/ShowPassword");
        showLicenseKeyButton = showLicenseKeyObject.GetComponent<Button>();
        showLicenseKeyButton.onClick.AddListener(() =>
        {
            showLicenseKeyButton.GetComponentInChildren<TMP_Text>().text =
                licenseKeyInputField.contentType == TMP_InputField.ContentType.Standard ? "\uf06e" : "\uf070";
            licenseKeyInputField.contentType =
                licenseKeyInputField.contentType == TMP_InputField.ContentType.Standard
                    ? TMP_InputField.ContentType.Password
                    : TMP_InputField.ContentType.Standard;
            licenseKeyInputField.ForceLabelUpdate();
        });
        licenseKeyInputField.onValueChanged.AddListener(text =>
            showLicenseKeyObject.SetActive(!string.IsNullOrEmpty(text)));
        showLicenseKeyObject.SetActive(!string.IsNullOrEmpty(licenseKeyInputField.text));
        // The message is raised as a lock notice, so ServerSettingsInteractable(true) removes it
        // when the fields unlock.
        licenseKeyInputField.gameObject.AddComponent<LockedFieldNotice>().Init(
            licenseKeyInputField, () => showLicenseKeyMessage(LICENSE_KEY_LOCKED_MESSAGE, true));
        licenseKeyErrorMessageHolder.SetActive(false);
        certificateErrorMessageHolder.SetActive(false);
        certificatePasswordErrorMessageHolder.SetActive(false);
        portErrorMessageHolder.SetActive(false);
        serverSettingsBody = GameObject.Find("ServerSettingsOptions");
        serverSettingsBodyLayoutElement = serverSettingsBody.GetComponent<LayoutElement>();
        if (serverSettingsBodyLayoutElement == null)
        {
            serverSettingsBodyLayoutElement = serverSettingsBody.AddComponent<LayoutElement>();
        }

        // The body has to follow the height its sections keep - the parent VerticalLayoutGroup
        // stretching it to fill the panel would hide the Advanced section behind its mask.
        serverSettingsBodyLayoutElement.flexibleHeight = 0f;
        serverSettingsBodyLayoutElement.minHeight = 0f;
        // The is-pattern applies only when the parent has a VerticalLayoutGroup; otherwise nothing
        // changes.
        if (serverSettingsBody.transform.parent.GetComponent<VerticalLayoutGroup>() is { } bodyParentLayout)
        {
            bodyParentLayout.childForceExpandHeight = false;
        }

        // Without a RectMask2D the sections would paint past the animating LayoutElement.
        if (serverSettingsBody.GetComponent<RectMask2D>() == null)
        {
            serverSettingsBody.AddComponent<RectMask2D>();
        }

        // The body's own RectTransform stops reporting its size once it is detached (its
        // LayoutElement contributes 0 inside a disabled parent), so animation rebuilds walk up
        // the active hierarchy instead.
        GameObject containHolder = GameObject.Find("ContainHolder");
        serverSettingsLayoutRebuildRoot =
            containHolder != null
                ? containHolder.GetComponent<RectTransform>()
                : serverSettingsBody.GetComponentInParent<Canvas>().transform as RectTransform;
        advancedSettingsBody = GameObject.Find("AdvanceSettings/Body");
        licenseKeyLine = GameObject.Find("LicenseKeyLine");
        certificateLine = GameObject.Find("CertificateLine");
        certificatePasswordLine = GameObject.Find("CertificatePasswordLine");

        serverSettingsChevronButton.onClick.AddListener(() =>
        {
            hideShowServerSettingsBody();
        });

        // Subscribed before the first onStatusChanged call further down.
        onStatusChanged += statusChanged;

        // These UiEvents subscriptions are removed again in OnDestroy.
        UiEvents.Instance.SubscriptionStatusChanged += updateServerTypeText;
        UiEvents.Instance.SubscriptionStatusChanged += updateDesktopMessageText;
        UiEvents.Instance.ThemeChanged += updateSecureModeIcon;
        UiEvents.Instance.ThemeChanged += updateConnectToServerSecureModeIcon;
        UiEvents.Instance.ThemeChanged += applyStatusColor;
        UiEvents.Instance.NewsStatusUpdated += updateConnectionPanelPosition;
        UiEvents.Instance.ConnectionLost += onConnectionLost;
        UiEvents.Instance.TermsAndConditionsAccepted += termsAndConditionChangedStatus;
        // The download controller is optional, and every use of it in this class checks for null.
        if (ServerDownloadController != null)
        {
            ServerDownloadController.CheckResolved += onServerCheckResolved;
            ServerDownloadController.ServerInstalled += onServerInstalled;
        }

        newsBannerController.Init();

        // ConnectedAppsController must be on the same GameObject; otherwise GetComponent returns
        // null and the next line throws.
        connectedAppsController = GetComponent<ConnectedAppsController>();
        connectedAppsController.ConnectionResult += onConnectedAppsConnectionResult;
        connectedAppsController.CapabilityWarning += onCapabilityWarning;
        connectedAppsController.ServerVerificationChanged += onServerVerificationChanged;
        connectedAppsController.ControlChannelLost += onControlChannelLost;
        connectedAppsController.PortChanged += onPortChanged;

        // These callbacks are assigned, not added, so they replace any earlier ones.
        connectedAppsController.OnConnectButtonClicked = ConnectionButtonPressed;
        connectedAppsController.OnDisconnectButtonClicked = RemoveAppButtonPressed;
        connectedAppsController.OnDisconnectDriverButtonClicked = RemoveDriverButtonPressed;

        // A fresh process wrapper replaces the static one; its Exited handler is unhooked in
        // OnDestroy.
        Server = new AltServerProcessController();
        Server.Exited += onServerExited;

        ConnectionCanvasPanelController.Show();
        UiEvents.Instance.OnConnectionPageDisplayed(true);
        updateConnectionPanelPosition();
        // The first transition clears the pending flags and shows Not running.
        onStatusChanged(Status.NotActive);
        // Saved values go into the fields before a tab is shown, because showing a tab recomputes
        // the pending flags from them.
        setLastLocalConnectionData();
        setLastRemoteConnectionData();

        // At startup the saved tab appears at once, without animation.
        if (IsLocalActive)
        {
            ShowStartServerTab(false);
        }
        else
        {
            ShowConnectToServerTab(false);
        }

        await SubscriptionController.GetSupportedSdkVersions();
    }

    private void handleActionButtonClick()
    {
        switch (currentStatus)
        {
            case Status.NotActive:
            case Status.Aborted:
            case Status.Failed:
                startServerOrConnect();
                break;
            case Status.Connecting:
            case Status.Retry:
                abortConnection();
                break;
            case Status.Stopping:
            case Status.Restarting:
                break;
            default:
                // A restart reads the port field again, so it also applies a pending port and
                // takes priority over a live move.
                if (secureModeChangePending || certificateChangePending)
                {
                    restartAltServerProcess();
                    break;
                }

                if (portChangePending)
                {
                    applyPortChange();
                    break;
                }

                stopConnection();
                break;
        }
    }

    /// <summary>
    /// Stops the local server or disconnects from the remote one, then unlocks the settings right
    /// away instead of waiting for the stop to finish.
    /// </summary>
    private void stopConnection()
    {
        if (IsLocalActive)
        {
            stopServer();
        }
        else
        {
            disconnect();
        }

        ServerSettingsInteractable(true);
    }

    private void abortConnection()
    {
        if (IsLocalActive)
        {
            stopServer();
        }
        else
        {
            disconnect();
        }

        ServerSettingsInteractable(true);
    }

    private void startServerOrConnect()
    {
        if (IsLocalActive)
        {
            startServer();
        }
        else
        {
            connect();
        }
    }

    private async void startServer()
    {
        if (AltServerIsOn || startingServer)
        {
            return;
        }

        // While the server file is being checked or downloaded, the Connecting status would
        // paint over the prompt shown by the status banner - the retry button brings it back.
        if (ServerDownloadController != null && ServerDownloadController.IsPopupOpen)
        {
            return;
        }

        if (!validateLocalServerSettings(true))
        {
            return;
        }

        ServerSettingsInteractable(false);
        // startingServer is set before the await and reset in finally, so a failed start cannot
        // leave it stuck.
        startingServer = true;
        onStatusChanged(Status.Connecting);
        try
        {
            await startAltServerInner();
        }
        finally
        {
            startingServer = false;
        }
    }

    private void stopServer()
    {
        stopAltServerThreadAsync(() =>
        {
            connectedAppsController.CloseGetConnectedAppDriver();
            onStatusChanged(Status.NotActive);
        });
    }

    private void connect()
    {
        if (!validateConnectToServerSettings(true, out int port))
        {
            return;
        }

        ServerSettingsInteractable(false);
        // The remote port is stored so the URL and the inspector connection use it.
        currentAltServerPort = port;
        onStatusChanged(Status.Connecting);
        connectedAppsController.GetAppConnectedToTheServer(connectToServerIpInputFields.text.Trim(), port);
    }

    private void disconnect()
    {
        connectedAppsController.CloseGetConnectedAppDriver();
        onStatusChanged(Status.NotActive);
    }

    private void onCapabilityWarning(string message)
    {
        // The warning stays in the log.
        Debug.LogWarning(message);
    }

    private void onServerVerificationChanged(ServerVerificationStatus status)
    {
        Debug.Log($"Remote server verification status: {status}");
    }

    /// <summary>
    /// Receives the apps controller's connection outcome. It is ignored during a port move and sets
    /// the remote status; on the local tab it only refreshes an Interrupted message.
    /// </summary>
    private void onConnectedAppsConnectionResult(bool success, string message, bool willRetry)
    {
        if (portChangeInProgress)
        {
            return;
        }

        if (success)
        {
            onStatusChanged(Status.Connected);
        }
        else if (IsLocalActive)
        {
            // A dead control channel doubles as the server-restart detector: the UI across the
            // restart then comes from the Interrupted path, never from a racing 'finished'
            // callback (which would yield the misleading "Retry" status).
            if (currentStatus == Status.Interrupted)
            {
                onControlChannelLost();
            }
        }
        else
        {
            errorMessage = message;
            // With willRetry the status goes to Retry, where the button cancels; without it the
            // status is Failed and the button connects again.
            onStatusChanged(willRetry ? Status.Retry : Status.Failed);
        }
    }

    // Secure mode and certificate changes only count while the server runs: they are applied by a restart.
    private void refreshPendingRestart()
    {
        // Pending changes count only on the local tab, while the server is Connected and no move
        // is in flight; in every other case all three flags become false.
        bool active = IsLocalActive && !portChangeInProgress && currentStatus == Status.Connected;

        // Availability is not probed here, only when the move is sent, so editing the field does
        // not test the port each time.
        bool portPending = active &&
                           PortChangeEvaluator.Evaluate(portInputField.text, currentAltServerPort,
                               AltServerIsOn, checkAvailability: false, out _) ==
                           PortChangeDecision.Ready;
        // Pending when the toggle disagrees with the mode the server actually runs in.
        bool secureModePending = active && AltServerIsOn &&
                                 localSecureModeEnabled != IsLocalServerSecure;

        // Enabling secure mode while server is running already restarts the server, so we don't want to also show certificate changed pending restart
        bool certificatePending = active && AltServerIsOn && localSecureModeEnabled &&
                                  !secureModePending &&
                                  (certificateInputField.text != runningCertificatePath ||
                                   certificatePasswordInputField.text != runningCertificatePassword);

        // When no flag changed, the label and status text are left alone.
        if (portPending == portChangePending &&
            secureModePending == secureModeChangePending &&
            certificatePending == certificateChangePending)
        {
            return;
        }

        portChangePending = portPending;
        secureModeChangePending = secureModePending;
        certificateChangePending = certificatePending;
        refreshServerActionLabel();
        // Only the Connected status text is rewritten; other statuses keep their own text.
        if (currentStatus == Status.Connected)
        {
            setStatus(restartPending ? pendingRestartMessage() : "Running",
                pendingRestartColor(restartPending));
        }
    }

    private ImageColorOptions pendingRestartColor(bool pending)
    {
        return pending ? ImageColorOptions.error : ImageColorOptions.button;
    }

    /// <summary>
    /// Passes the pending flags, the typed port and the number of connected apps plus drivers to
    /// the message builder.
    /// </summary>
    private string pendingRestartMessage()
    {
        return PendingRestartMessage.Compose(portChangePending, portInputField.text,
            secureModeChangePending, localSecureModeEnabled, certificateChangePending,
            connectedAppsController.AppItems.Count + connectedAppsController.DriverItems.Count);
    }

    /// <summary>
    /// Clears every pending flag and also abandons a live move in flight, together with its timer.
    /// statusChanged calls this for every state except Connected, Interrupted and Restarting.
    /// </summary>
    private void clearPendingRestart()
    {
        portChangePending = false;
        secureModeChangePending = false;
        certificateChangePending = false;
        portChangeInProgress = false;
        if (portChangeTimeoutCoroutine != null)
        {
            StopCoroutine(portChangeTimeoutCoroutine);
            portChangeTimeoutCoroutine = null;
        }
    }

    /// <summary>
    /// Applies secure mode or certificate changes, and any pending port, by stopping the server and
    /// starting it again with the current fields.
    /// </summary>
    private void restartAltServerProcess()
    {
        // Refused while a move, a start or a stop is under way.
        if (portChangeInProgress || startingServer || stoppingServer)
        {
            return;
        }

        if (!validateLocalServerSettings(true))
        {
            return;
        }

        // Only a pending port is probed for availability; a busy port aborts before the server is
        // stopped.
        if (portChangePending &&
            PortChangeEvaluator.Evaluate(portInputField.text, currentAltServerPort, AltServerIsOn,
                checkAvailability: true, out int requestedPort) == PortChangeDecision.PortInUse)
        {
            trackPortChangeFailed(requestedPort);
            showFieldError(portErrorMessageHolder, portErrorMessage,
                string.Format(PORT_IN_USE_ERROR, requestedPort));
            return;
        }

        clearPendingRestart();
        // Stop only after the new settings are validated, so a rejected setting never leaves
        // the server stopped.
        stopAltServerThreadAsync(() =>
        {
            connectedAppsController.CloseGetConnectedAppDriver();
            connectedAppsController.Setmessage("No connection to server. Make sure you have the correct connection data set.");
            onStatusChanged(Status.NotActive);
            // startAltServer needs accepted terms and re-validates silently. If either check
            // fails, the server stays stopped with status Not running.
            startAltServer();
        });
    }

    /// <summary>
    /// With secure mode off, any certificate text is accepted. With it on, an empty path fails on
    /// the certificate field; otherwise CertificateValidator decides and names the field that gets
    /// the error.
    /// </summary>
    private bool validateCertificate(bool showErrors)
    {
        string certificateFile = certificateInputField.text;
        string certificatePassword = certificatePasswordInputField.text;

        if (!localSecureModeEnabled)
        {
            if (showErrors)
            {
                clearCertificateErrors();
            }

            return true;
        }

        if (string.IsNullOrEmpty(certificateFile))
        {
            if (showErrors)
            {
                showCertificateError(CertificateErrorField.Certificate,
                    CERTIFICATE_REQUIRED_VALIDATION_ERROR);
            }

            return false;
        }

        if (!CertificateValidator.IsCertificateValid(certificateFile, certificatePassword, out string errorMessage,
                out CertificateErrorField errorField))
        {
            if (showErrors)
            {
                showCertificateError(errorField, errorMessage);
            }

            return false;
        }

        if (showErrors)
        {
            clearCertificateErrors();
        }

        return true;
    }

    /// <summary>
    /// Only one certificate error is visible at a time: a password error hides the path error, and
    /// any other field hides the password error.
    /// </summary>
    private void showCertificateError(CertificateErrorField field, string message)
    {
        if (field == CertificateErrorField.Password)
        {
            certificateErrorMessageHolder.SetActive(false);
            showFieldError(certificatePasswordErrorMessageHolder, certificatePasswordErrorMessage, message);
            return;
        }

        certificatePasswordErrorMessageHolder.SetActive(false);
        showFieldError(certificateErrorMessageHolder, certificateErrorMessage, message);
    }

    private void clearCertificateErrors()
    {
        certificateErrorMessageHolder.SetActive(false);
        certificatePasswordErrorMessageHolder.SetActive(false);
    }

    /// <summary>
    /// Writes the certificate fields into the shared settings. The password is stored only together
    /// with a path and is cleared when the path is empty.
    /// </summary>
    private void persistCertificateFields()
    {
        SettingsData settings = AltTesterDesktopController.Instance.SettingsData;
        string certificateFile = certificateInputField.text;
        settings.ServerCertificatePath = certificateFile;
        settings.ServerCertificatePassword =
            string.IsNullOrEmpty(certificateFile) ? string.Empty : certificatePasswordInputField.text;
    }

    private string stripSurroundingQuotes(string path)
    {
        // Removes double quotes from both ends; null and empty input come back unchanged.
        return string.IsNullOrEmpty(path) ? path : path.Trim('"');
    }

    // A lock notice stays visible until editing is allowed again - the error clears then.
    private void showLicenseKeyMessage(string message, bool isLockNotice = false)
    {
        showFieldError(licenseKeyErrorMessageHolder, licenseKeyErrorMessage, message);
        // Any other message clears the lock flag, so a validation error shown over a lock notice
        // stays after the fields unlock.
        licenseKeyLockNoticeShown = isLockNotice;
    }

    private void clearLicenseKeyMessage()
    {
        licenseKeyErrorMessageHolder.SetActive(false);
        licenseKeyLockNoticeShown = false;
    }

    private void showFieldError(GameObject holder, TMP_Text label, string message)
    {
        label.text = message;
        holder.SetActive(true);
    }

    /// <summary>
    /// Records currentStatus, then sets the button label, status text and color for the new state,
    /// and always ends by redrawing the URL.
    /// </summary>
    private void statusChanged(Status status)
    {
        // The button is disabled while stopping or restarting, and handleActionButtonClick also
        // ignores those states.
        serverActionButton.interactable = status != Status.Stopping && status != Status.Restarting;
        switch (status)
        {
            case Status.NotActive:
                currentStatus = Status.NotActive;
                clearPendingRestart();
                setStatus("Not running", ImageColorOptions.inverse);
                serverActionText.text = IsLocalActive ? "Start Server" : "Connect";
                serverTypeText.text = "";
                // The subscription message is cleared along with the server type.
                DesktopMessageText.text = string.Empty;
                break;
            case Status.Connecting:
                currentStatus = Status.Connecting;
                clearPendingRestart();
                serverActionText.text = "Cancel";
                setStatus(IsLocalActive ? "Starting..." : "Connecting...", ImageColorOptions.inverse);
                break;
            case Status.Aborted:
                // Aborted keeps the previous status text and color; only the label and server type
                // are reset.
                currentStatus = Status.Aborted;
                clearPendingRestart();
                serverActionText.text = IsLocalActive ? "Start Server" : "Connect";
                serverTypeText.text = "";
                break;
            case Status.Failed:
                currentStatus = Status.Failed;
                clearPendingRestart();
                serverActionText.text = IsLocalActive ? "Start Server" : "Connect";
                // The caller must set errorMessage before raising Failed.
                setStatus(errorMessage, ImageColorOptions.error);
                ServerSettingsInteractable(true);
                serverTypeText.text = "";
                break;
            case Status.Connected:
                currentStatus = Status.Connected;
                refreshServerActionLabel();
                // Pending changes apply only on the local tab, so the remote tab always shows
                // Running.
                var hasPending = IsLocalActive && restartPending;
                setStatus(hasPending ? pendingRestartMessage() : "Running", pendingRestartColor(hasPending));
                if (IsLocalActive)
                {
                    // Connection data is saved only after a successful connection. The license key
                    // field stays locked while the server runs, whereas port, secure mode and
                    // certificate can be edited into pending changes.
                    saveLastLocalConnectionData();
                    portInputField.interactable = true;
                    secureModeButton.interactable = true;

                    certificateInputField.interactable = true;
                    certificatePasswordInputField.interactable = true;
                }
                else
                {
                    saveLastRemoteConnectionData();
                }

                break;
            case Status.Retry:
                currentStatus = Status.Retry;
                clearPendingRestart();
                serverActionText.text = "Cancel";
                setStatus(errorMessage, ImageColorOptions.error);
                serverTypeText.text = "";
                break;
            case Status.Interrupted:
                currentStatus = Status.Interrupted;
                // Pending flags are kept here, so changes made before the interruption still wait
                // after it.
                refreshServerActionLabel();
                setStatus(errorMessage, ImageColorOptions.error);
                break;
            case Status.Stopping:
                currentStatus = Status.Stopping;
                clearPendingRestart();
                serverActionText.text = "Stopping...";
                setStatus("Stopping...", ImageColorOptions.inverse);
                break;
            case Status.Restarting:
                currentStatus = Status.Restarting;
                serverActionText.text = "Restarting...";
                // currentAltServerPort already holds the target port, set by applyPortChange.
                setStatus($"Moving to port {currentAltServerPort}...", ImageColorOptions.inverse);
                break;
        }

        updateServerURL();
    }

    // Local: Stop Server when nothing is pending, Restart Server while port, secure mode or
    // certificate changes wait to be applied. Remote: the action always disconnects.
    private void refreshServerActionLabel()
    {
        // Pending changes never apply on the remote tab, so its label is always Disconnect.
        if (!IsLocalActive)
        {
            serverActionText.text = "Disconnect";
            return;
        }

        serverActionText.text = restartPending ? "Restart Server" : "Stop Server";
    }

    private void updateServerURL()
    {
        bool connected = currentStatus == Status.Connected;
        serverURLHolder.SetActive(connected);
        if (!connected)
        {
            serverURL.text = string.Empty;
            return;
        }

        bool secure = IsLocalActive ? IsLocalServerSecure : IsDesktopDriverSecure;
        string host = IsLocalActive ? LocalServerHost : DesktopDriverHost;
        int port = CurrentServerPort;
        serverURL.text = $"{(secure ? "wss" : "ws")}://{host}:{port}";
    }

    /// <summary>
    /// The color option is stored with the text, so a theme change repaints the same choice.
    /// </summary>
    private void setStatus(string message, ImageColorOptions colorOption)
    {
        serverStatusText.text = message;
        currentStatusColorOption = colorOption;
        applyStatusColor();
    }

    private void applyStatusColor()
    {
        ThemeData themeData = AltTesterDesktopController.Instance.ThemeData;
        // The array is indexed by the enum's numeric value, so its order must match
        // ImageColorOptions.
        Color[] colorEnums =
        {
            themeData.AccentedColor, themeData.InverseColor, themeData.BackgroundColor, themeData.ButtonColor,
            themeData.ButtonColorWarning, themeData.DisableColor, themeData.DisableBackgroundColor,
            themeData.TextColor, themeData.ErrorColor
        };
        serverStatusText.color = colorEnums[(int)currentStatusColorOption];
        serverStatusDot.color = colorEnums[(int)currentStatusColorOption];
    }

    /// <summary>
    /// Toggles the settings body. A click during an animation stops it and starts the opposite one;
    /// collapsing starts from the current height, while expanding always starts from zero.
    /// </summary>
    private void hideShowServerSettingsBody()
    {
        serverSettingsBodyActive = !serverSettingsBodyActive;

        if (serverSettingsBodyTransitionCoroutine != null)
        {
            StopCoroutine(serverSettingsBodyTransitionCoroutine);
            serverSettingsBodyTransitionCoroutine = null;
        }

        serverSettingsBodyTransitionCoroutine = StartCoroutine(animateServerSettingsBody(serverSettingsBodyActive));
    }

    // Measure the body at its natural height first, then animate.
    private IEnumerator animateServerSettingsBody(bool expanding)
    {
        if (expanding)
        {
            // The natural height is measured with the body fully active. preferredHeight then
            // drops to zero and the layout is rebuilt before the first frame, so the whole body
            // never shows at once.
            float growTargetHeight = measureNaturalHeight(serverSettingsBody, serverSettingsBodyLayoutElement);
            serverSettingsBodyLayoutElement.preferredHeight = 0f;
            LayoutRebuilder.ForceRebuildLayoutImmediate(serverSettingsLayoutRebuildRoot);
            yield return animateSectionHeight(serverSettingsBodyLayoutElement, 0f, growTargetHeight,
                height => setServerSettingsChevronAngle(height, growTargetHeight));

            // Leave body height to the layout system so it keeps fitting its children.
            serverSettingsBodyLayoutElement.preferredHeight = -1f;
            LayoutRebuilder.ForceRebuildLayoutImmediate(serverSettingsLayoutRebuildRoot);
        }
        else
        {
            // Collapsing starts from the on-screen height, which may be partway through an
            // interrupted expansion.
            float shrinkStartHeight = serverSettingsBody.GetComponent<RectTransform>().rect.height;
            yield return animateSectionHeight(serverSettingsBodyLayoutElement, shrinkStartHeight, 0f,
                height => setServerSettingsChevronAngle(height, shrinkStartHeight));
            serverSettingsBodyLayoutElement.preferredHeight = -1f;
            // The body is deactivated only once it reaches zero; measureNaturalHeight activates it
            // again before the next expansion.
            serverSettingsBody.SetActive(false);
        }

        serverSettingsBodyTransitionCoroutine = null;
    }

    /// <summary>
    /// Clears the fixed height so the LayoutElement reports none, activates the section and
    /// rebuilds the layout twice. It then reads the height the section's children give it.
    /// </summary>
    private float measureNaturalHeight(GameObject section, LayoutElement layoutElement)
    {
        layoutElement.preferredHeight = -1f;
        section.SetActive(true);
        LayoutRebuilder.ForceRebuildLayoutImmediate(serverSettingsLayoutRebuildRoot);

        // The first pass can commit sizes that still reflect the stale state; measure the
        // settled height to be safe.
        LayoutRebuilder.ForceRebuildLayoutImmediate(serverSettingsLayoutRebuildRoot);
        return section.GetComponent<RectTransform>().rect.height;
    }

    /// <summary>
    /// Eases preferredHeight between the two values over TAB_TRANSITION_DURATION with SmoothStep,
    /// rebuilding the layout each frame. Time.deltaTime makes it follow Time.timeScale. Going from
    /// 0 to 200, after 0.0625 s the eased t is 0.15625 and the height is 31.25.
    /// </summary>
    private IEnumerator animateSectionHeight(LayoutElement layoutElement, float from, float to,
        System.Action<float> onHeight = null)
    {
        layoutElement.preferredHeight = from;
        onHeight?.Invoke(from);
        LayoutRebuilder.ForceRebuildLayoutImmediate(serverSettingsLayoutRebuildRoot);

        float elapsed = 0f;
        while (elapsed < TAB_TRANSITION_DURATION)
        {
            elapsed += Time.deltaTime;
            var t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / TAB_TRANSITION_DURATION));
            layoutElement.preferredHeight = Mathf.Lerp(from, to, t);
            onHeight?.Invoke(layoutElement.preferredHeight);
            LayoutRebuilder.ForceRebuildLayoutImmediate(serverSettingsLayoutRebuildRoot);
            yield return null;
        }

        // Pins the exact target and reports it once more to the callback.
        layoutElement.preferredHeight = to;
        onHeight?.Invoke(to);
    }

    // The chevron turns with the body's height; the rotation hands off at its middle.
    private void setServerSettingsChevronAngle(float height, float openHeight)
    {
        // The chevron finishes turning at half the open height. With openHeight 200, a height of
        // 50 gives progress 0.25, which becomes 0.5 after dividing by CHEVRON_TURN_FRACTION, so
        // the angle is 90 and the rotation (90, 0, 0). A height of 75 gives angle 135 and rotation
        // (45, 0, 180). An openHeight of 0 counts as fully open.
        float progress = openHeight > 0f ? height / openHeight : 1f;
        float angle = Mathf.Lerp(0f, SERVER_SETTINGS_CHEVRON_EXPANDED_ANGLE,
            Mathf.Clamp01(progress / CHEVRON_TURN_FRACTION));
        serverSettingsChevronButton.transform.localEulerAngles =
            angle <= 90f
                ? new Vector3(angle, 0f, 0f)
                : new Vector3(SERVER_SETTINGS_CHEVRON_EXPANDED_ANGLE - angle, 0f,
                    SERVER_SETTINGS_CHEVRON_EXPANDED_ANGLE);
    }

    /// <summary>
    /// Runs once on quit: it tells the apps controller, signals a local server to shut down and
    /// asks the process to stop. A failure in the signal is logged, so the stop request still runs.
    /// </summary>
    private void handleQuit()
    {
        if (quitHandled)
        {
            return;
        }

        quitHandled = true;
        connectedAppsController?.BeginQuit();
        if (IsLocalActive)
        {
            try
            {
                connectedAppsController?.SendShutdown();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Error signalling server shutdown: {exception.Message}");
            }
        }

        Server?.RequestStop();
    }

    /// <summary>
    /// Unhooks the handlers Awake added to the quit event, the apps controller, the server process,
    /// UiEvents and the download controller.
    /// </summary>
    protected void OnDestroy()
    {
        Application.quitting -= handleQuit;
        if (connectedAppsController != null)
        {
            connectedAppsController.ConnectionResult -= onConnectedAppsConnectionResult;
            connectedAppsController.CapabilityWarning -= onCapabilityWarning;
            connectedAppsController.ServerVerificationChanged -= onServerVerificationChanged;
            connectedAppsController.ControlChannelLost -= onControlChannelLost;
        }

        if (Server != null)
        {
            Server.Exited -= onServerExited;
        }

        UiEvents.Instance.SubscriptionStatusChanged -= updateServerTypeText;
        UiEvents.Instance.SubscriptionStatusChanged -= updateDesktopMessageText;
        UiEvents.Instance.ThemeChanged -= updateSecureModeIcon;
        UiEvents.Instance.ThemeChanged -= updateConnectToServerSecureModeIcon;
        UiEvents.Instance.ThemeChanged -= applyStatusColor;
        UiEvents.Instance.NewsStatusUpdated -= updateConnectionPanelPosition;
        UiEvents.Instance.ConnectionLost -= onConnectionLost;
        UiEvents.Instance.TermsAndConditionsAccepted -= termsAndConditionChangedStatus;
        if (ServerDownloadController != null)
        {
            ServerDownloadController.CheckResolved -= onServerCheckResolved;
            ServerDownloadController.ServerInstalled -= onServerInstalled;
        }
    }

    /// <summary>
    /// NONE reads as not running; any other license shows its name followed by " Server".
    /// </summary>
    private void updateServerTypeText(LicenseType licenseType)
    {
        serverTypeText.text = licenseType == LicenseType.NONE
            ? "Server is not running"
            : (SubscriptionController.GetLicenseName(licenseType) + " Server");
    }

    /// <summary>
    /// NONE clears the message. Otherwise the message states the app and driver limits from the
    /// current capabilities, with a pricing link, for example 2 Unity apps/games and 3 drivers.
    /// </summary>
    private void updateDesktopMessageText(LicenseType licenseType)
    {
        if (licenseType == LicenseType.NONE)
        {
            DesktopMessageText.text = string.Empty;
            return;
        }

        LicenseCapabilities capabilities = SubscriptionController.GetCapabilities();
        DesktopMessageText.text = string.Format(
            "Your subscription allows you to connect {0} {1} and {2} AltTester® Drivers at the same time. <u><b><link=\"https://shop.example/tools/#pricing\">Click here to get more</link></b></u>",
            capabilities.NoOfAppConnection,
            appKindFor(capabilities.GameEngine),
            capabilities.NoOfDriverConnection);
    }

    private static string appKindFor(GameEngine gameEngine)
    {
        switch (gameEngine)
        {
            case GameEngine.UNITY:
                return "Unity apps/games";
            case GameEngine.UNREAL:
                return "Unreal Engine apps/games";
            default:
                return "apps/games";
        }
    }

    private void onConnectionLost(ConnectionLostReason reason)
    {
        // Nothing to show on shutdown. Otherwise the inspected app is forgotten before the
        // connection page comes back.
        if (reason == ConnectionLostReason.AltTesterDesktopDestroyed)
        {
            return;
        }

        // The inspected app is cleared before the connection page is shown again and repositioned.
        connectedAppsController.SetInspectedApp(null);
        ConnectionCanvasPanelController.Show();
        UiEvents.Instance.OnConnectionPageDisplayed(true);
        updateConnectionPanelPosition();
    }

    /// <summary>
    /// Lifts the panel's bottom edge by the news banner height when news is loaded, measured from
    /// offsets captured once. A base offsetMin.y of 0 and a 52-unit banner give 52. A hidden panel
    /// is skipped until it is shown.
    /// </summary>
    private void updateConnectionPanelPosition()
    {
        if (!(ConnectionCanvasPanelController.transform is RectTransform panelRect))
        {
            return;
        }

        // The check is deferred while the panel is hidden.
        if (!panelRect.gameObject.activeInHierarchy)
        {
            return;
        }

        if (!connectionPanelOffsetsCaptured)
        {
            connectionPanelBaseOffsetMin = panelRect.offsetMin;
            connectionPanelBaseOffsetMax = panelRect.offsetMax;
            connectionPanelOffsetsCaptured = true;
        }

        var bannerHeight = AltTesterDesktopController.Instance.NewsLoaded
            ? newsBannerHeight(panelRect)
            : 0f;

        panelRect.offsetMin = new Vector2(connectionPanelBaseOffsetMin.x,
            connectionPanelBaseOffsetMin.y + bannerHeight);
        panelRect.offsetMax = connectionPanelBaseOffsetMax;
    }

    /// <summary>
    /// Height used while the banner cannot be measured.
    /// </summary>
    private const float NEWS_BANNER_FALLBACK_HEIGHT = 52f;

    // The banner's real height, expressed in the panel's own canvas units. Falls back to a
    // fixed height until its layout has been built.
    private float newsBannerHeight(RectTransform panel)
    {
        var bannerRect = NewsBannerController.Instance?.BannerNews?.transform as RectTransform;
        var bannerCanvas = bannerRect?.GetComponentInParent<Canvas>();
        var panelCanvas = panel.GetComponentInParent<Canvas>();
        // A missing canvas or a zero scale factor uses the fallback instead of dividing by zero.
        if (bannerRect == null || bannerCanvas == null || panelCanvas == null ||
            panelCanvas.scaleFactor <= 0f)
        {
            return NEWS_BANNER_FALLBACK_HEIGHT;
        }

        // Converts between canvases: a 40-unit banner on a canvas scaled 1.5 becomes 60 units on a
        // panel canvas scaled 1.0.
        var height = bannerRect.rect.height * bannerCanvas.scaleFactor / panelCanvas.scaleFactor;
        return height > 0f ? height : NEWS_BANNER_FALLBACK_HEIGHT;
    }

    protected void Start() { newsBannerController.StartPolling(); }

    /// <summary>
    /// Queued follow-ups from background tasks run here, on the main thread, once per frame.
    /// </summary>
    protected void Update() { altResponseQueue.Cycle(); }

    /// <summary>
    /// Activates the typed license key and then tries a silent server start; it does nothing on the
    /// remote tab.
    /// </summary>
    private async void onLicenseKeyChanged(string _)
    {
        if (!IsLocalActive)
        {
            return;
        }

        var subscriptionController = new SubscriptionController();
        await subscriptionController.ActivateLicense(licenseKeyInputField.text.Trim(), "", true);
        startAltServer();
    }

    /// <summary>
    /// Waits one frame, then opens a certificate picker in the current file's folder or, when there
    /// is none, in the user profile. A picked file is saved and, with secure mode on, validated
    /// with its errors shown.
    /// </summary>
    private IEnumerator showCertificateLoadDialogCoroutine()
    {
        yield return null;

        string currentCertificatePath = certificateInputField.text;
        string initialDir = !string.IsNullOrEmpty(currentCertificatePath) && File.Exists(currentCertificatePath)
            ? Path.GetDirectoryName(currentCertificatePath)
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (!NativeFileDialog.IsSupported)
        {
            // Unsupported platform - open the local folder so the user adds files manually.
            Application.OpenURL(new Uri(initialDir).AbsoluteUri);
            yield break;
        }

        string certificateFile = NativeFileDialog.OpenFile("Select Certificate", "Certificate Files",
            "*.pfx;*.p12;*.cer;*.crt;*.pem", initialDir);
        // A cancelled dialog returns no path and leaves the field unchanged.
        if (!string.IsNullOrEmpty(certificateFile))
        {
            certificateInputField.text = certificateFile;
            persistCertificateFields();
            if (localSecureModeEnabled)
            {
                validateCertificate(true);
            }

            refreshPendingRestart();
        }
    }

    /// <summary>
    /// Reacts to the server process ending while it is marked running. The reaction is queued so it
    /// runs in Update: it resets the license state, shows Failed and drops the apps connection.
    /// </summary>
    private void onServerExited(int exitCode)
    {
        if (!AltServerIsOn)
        {
            return;
        }

        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            Debug.LogWarning($"AltTester® Server exited unexpectedly with code {exitCode}.");
            AltServerIsOn = false;
            resetSubscriptionToNoLicense();
            commonExceptionSettings("AltTester® Server stopped unexpectedly. Check your license and try again.");
            connectedAppsController.CloseGetConnectedAppDriver();
        }));
    }

    /// <summary>
    /// Selects the local tab and persists that choice, shows the certificate lines, recomputes
    /// pending changes, swaps the panes and checks that the server files are present.
    /// </summary>
    public void ShowStartServerTab(bool animate = true)
    {
        IsLocalActive = true;
        PlayerPrefs.SetString("isLocalActive", "true");
        setTabButtonActive(startServerModeButton, true);
        setTabButtonActive(connectToServerButton, false);
        certificateLine.SetActive(true);
        certificatePasswordLine.SetActive(true);
        // Raising the same status again is how the button label switches between Start Server and
        // Connect.
        onStatusChanged(currentStatus);
        refreshPendingRestart();
        switchTabPane(connectToServerModeHolder, connectToServerModeLayoutElement,
            startServerModeHolder, startServerModeLayoutElement, animate);
        ServerDownloadController?.CheckServerDownloaded();
    }

    /// <summary>
    /// Selects the remote tab and hides the certificate lines; remote connections use only the
    /// secure toggle.
    /// </summary>
    public void ShowConnectToServerTab(bool animate = true)
    {
        IsLocalActive = false;
        PlayerPrefs.SetString("isLocalActive", "false");
        setTabButtonActive(startServerModeButton, false);
        setTabButtonActive(connectToServerButton, true);
        certificateLine.SetActive(false);
        certificatePasswordLine.SetActive(false);
        onStatusChanged(currentStatus);
        refreshPendingRestart();
        switchTabPane(startServerModeHolder, startServerModeLayoutElement,
            connectToServerModeHolder, connectToServerModeLayoutElement, animate);
    }

    // Interrupting an in-flight transition must stop it at its current height - a fixed
    // preferredHeight jump reads as a visible flicker.
    private void switchTabPane(GameObject fromTab, LayoutElement fromLayoutElement,
        GameObject toTab, LayoutElement toLayoutElement, bool animate)
    {
        // Stopping a running transition leaves the sections at their current heights, and the new
        // transition starts from there.
        if (tabTransitionCoroutine != null)
        {
            StopCoroutine(tabTransitionCoroutine);
            tabTransitionCoroutine = null;
        }

        // Without animation, both heights go back to layout control and the tabs swap visibility
        // at once.
        if (!animate)
        {
            fromLayoutElement.preferredHeight = -1f;
            fromTab.SetActive(false);
            toLayoutElement.preferredHeight = -1f;
            toTab.SetActive(true);
            return;
        }

        tabTransitionCoroutine = StartCoroutine(animateTabSwitch(fromTab, fromLayoutElement,
            toTab, toLayoutElement));
    }

    private IEnumerator animateTabSwitch(GameObject fromTab, LayoutElement fromLayoutElement,
        GameObject toTab, LayoutElement toLayoutElement)
    {
        // A visible tab first collapses from its current height and is deactivated; an already
        // hidden tab is skipped.
        if (fromTab.activeSelf)
        {
            float fromHeight = fromTab.GetComponent<RectTransform>().rect.height;
            yield return animateSectionHeight(fromLayoutElement, fromHeight, 0f);
            fromLayoutElement.preferredHeight = -1f;
            fromTab.SetActive(false);
        }

        // The incoming tab is measured, set to zero and grown to its natural height.
        float toTargetHeight = measureNaturalHeight(toTab, toLayoutElement);
        toLayoutElement.preferredHeight = 0f;
        LayoutRebuilder.ForceRebuildLayoutImmediate(serverSettingsLayoutRebuildRoot);
        yield return animateSectionHeight(toLayoutElement, 0f, toTargetHeight);

        // Hand the final sizing back to the layout system so the body keeps fitting its content.
        toLayoutElement.preferredHeight = -1f;
        LayoutRebuilder.ForceRebuildLayoutImmediate(serverSettingsLayoutRebuildRoot);
        tabTransitionCoroutine = null;
    }

    /// <summary>
    /// Locks or unlocks only the active tab's fields plus both tab buttons, so the tab cannot
    /// change while a start or connection holds the settings locked.
    /// </summary>
    public void ServerSettingsInteractable(bool isInteractable)
    {
        if (IsLocalActive)
        {
            licenseKeyInputField.interactable = isInteractable;
            // A stop re-enables the field - the lock notice goes away with it.
            if (isInteractable && licenseKeyLockNoticeShown)
            {
                licenseKeyErrorMessageHolder.SetActive(false);
                licenseKeyLockNoticeShown = false;
            }
            certificateInputField.interactable = isInteractable;
            certificatePasswordInputField.interactable = isInteractable;
            portInputField.interactable = isInteractable;
            secureModeButton.interactable = isInteractable;
        }
        else
        {
            connectToServerIpInputFields.interactable = isInteractable;
            connectToServerPortInputFields.interactable = isInteractable;
            connectToServerSecureModeButton.interactable = isInteractable;
        }

        startServerModeButton.interactable = isInteractable;
        connectToServerButton.interactable = isInteractable;
    }

    /// <summary>
    /// The selected tab button is not clickable, shows its background image and uses the accented
    /// color; the other button uses the background color.
    /// </summary>
    private void setTabButtonActive(Button tabButton, bool isActive)
    {
        tabButton.interactable = !isActive;
        tabButton.GetComponent<Image>().enabled = isActive;
        var tabTextThemeController = tabButton.GetComponent<ImageThemeColorController>();
        tabTextThemeController.ImageColorOption = isActive ? ImageColorOptions.accented : ImageColorOptions.background;
        tabTextThemeController.ThemeChanged();
    }

    // Switching hosts only changes where new connections are made.
    public void OnHostChanged(string host)
    {
        // Existing connections are closed before the apps list connects to the new host on the
        // current port.
        connectedAppsController.CloseGetConnectedAppDriver();
        connectedAppsController.GetAppConnectedToTheServer(host, currentAltServerPort);
    }

    /// <summary>
    /// Connects the inspector to the selected app. Host, port, mode and app details are read on the
    /// main thread first, the connect runs on a worker task, and both outcomes queue their UI work
    /// on altResponseQueue.
    /// </summary>
    public void ConnectionButtonPressed()
    {
        var appHolderController = AppHolderController.Instance;
        if (appHolderController == null)
        {
            return;
        }

        string host = IsLocalActive ? LocalServerHost : DesktopDriverHost;
        int port = CurrentServerPort;
        bool secureMode = IsLocalActive ? IsLocalServerSecure : IsDesktopDriverSecure;
        string appName = appHolderController.Name;
        string appId = appHolderController.AppId;
        GameEngine gameEngine = appHolderController.GameEngine;

        connectedAppsController.ClearAppConnectionError();

        // An app running in the background is not connected; only a warning is logged.
        if (connectedAppsController.IsAppInBackground(appId))
        {
            Debug.LogWarning($"Not connecting to {appId}: Not running in the foreground.");
            return;
        }

        // At the driver limit, the error is tracked and shown on the app holder instead of
        // connecting.
        if (connectedAppsController.IsDriverLimitReached)
        {
            string limitReachedMessage = DriverConnectionLimit.BuildLimitReachedMessage();
            Debug.LogWarning(limitReachedMessage);
            CommandTracker.Instance.AddTracker(TrackerCategory.NUMBER_OF_CONNECTIONS,
                new Details("action=number_of_drivers_exceeded"));
            connectedAppsController.ShowAppConnectionError(appId, limitReachedMessage);
            return;
        }

        // The apps list is locked while the attempt runs, and both outcomes unlock it.
        connectedAppsController.SetAllAppInteractability(false, appId);
        // The driver ids and control connection generation from before the attempt are handed to
        // DropLeftoverInspectorDriver if the attempt fails.
        var desktopDriverIdsBeforeInspect = connectedAppsController.GetDesktopDriverIds(appId);
        int controlConnectionGeneration = connectedAppsController.ControlConnectionGeneration;

        Task.Run(() =>
        {
            try
            {
                AltTesterDesktopController.Instance.AltDriverController
                    .Connect(host, port, appName, appId, secureMode, gameEngine);
                altResponseQueue.ScheduleResponse(new SendResponse(() =>
                {
                    CommandTracker.Instance.AddTracker(TrackerCategory.INSPECT_APP,
                        new Details("server_type=" + (IsLocalActive ? "local" : "remote")));
                    CommandTracker.Instance.AddTracker(TrackerCategory.INSPECT_APP, new Details("status=connected"));
                    AltTesterDesktopController.Instance.OnConnect();
                    ConnectionCanvasPanelController.Hide();
                    UiEvents.Instance.OnConnectionPageDisplayed(false);
                    connectedAppsController.SetInspectedApp(appId);
                    connectedAppsController.SetAllAppInteractability(true);
                }));
            }
            catch (Exception exception)
            {
                // The message about no app with the given tags is replaced by friendlier text, and
                // a driver-limit message then takes precedence over either.
                string message = exception.Message == "No app connected that has the given tags"
                    ? "App is no longer available, please connect to another app"
                    : exception.Message;

                if (DriverConnectionLimit.TryBuildLimitExceededMessage(exception.Message, out var exceededMessage))
                {
                    message = exceededMessage;
                }

                // The failure is tracked after passing through hashErrorMessage.
                CommandTracker.Instance.AddTracker(TrackerCategory.INSPECT_APP,
                    new Details("status=failed", "details=" + hashErrorMessage(message)));
                altResponseQueue.ScheduleResponse(new SendResponse(() =>
                {
                    connectedAppsController.SetAllAppInteractability(true);
                    connectedAppsController.DropLeftoverInspectorDriver(
                        appId, desktopDriverIdsBeforeInspect, controlConnectionGeneration);
                    // A failure for an app that has moved to the background is only logged.
                    if (connectedAppsController.IsAppInBackground(appId))
                    {
                        Debug.LogWarning($"Connect to {appId} failed with \"{message}\"; the app is not running in the foreground.");
                        return;
                    }

                    // Keep the error in the app holder as well so the user has time to read it.
                    connectedAppsController.Setmessage(message);
                    connectedAppsController.ShowAppConnectionError(appId, message);
                }));
            }
        });
    }

    public void RemoveAppButtonPressed()
    {
        AppHolderController inspectedApp = AppHolderController.Instance;
        if (inspectedApp == null)
        {
            return;
        }

        connectedAppsController.DisconnectApp(inspectedApp.AppId);
    }

    public void RemoveDriverButtonPressed()
    {
        DriverHolderController driverHolderController = DriverHolderController.Instance;
        if (driverHolderController == null)
        {
            return;
        }

        connectedAppsController.DisconnectDriver(driverHolderController.DriverId, driverHolderController.AppId);
    }

    /// <summary>
    /// Parses the local port field and adopts it as currentAltServerPort when it lies in range. A
    /// parse or range failure keeps the old port and leaves the exception text in errorMessage.
    /// </summary>
    private void validatePort(string port)
    {
        try
        {
            int intPort = int.Parse(portInputField.text);
            if (intPort < PortChangeEvaluator.MIN_PORT || intPort > PortChangeEvaluator.MAX_PORT)
            {
                throw new AltTester.AltTesterSDK.Driver.FormatException(PORT_VALIDATION_ERROR);
            }

            if (currentAltServerPort.Equals(port))
            {
                return;
            }

            currentAltServerPort = intPort;
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
        }
    }

    /// <summary>
    /// Clears the capabilities and broadcasts NONE, which resets the server type and the
    /// subscription message through their handlers.
    /// </summary>
    private void resetSubscriptionToNoLicense()
    {
        SubscriptionController.CurrentCapabilities = new LicenseCapabilities();
        UiEvents.Instance.OnSubscriptionStatusChanged(LicenseType.NONE);
    }

    /// <summary>
    /// Stops the local server on a worker task and runs onStopped on the main thread when done. If
    /// a stop is already under way, the callback waits for it; if no server runs, the server is
    /// marked off and the callback runs at once.
    /// </summary>
    private void stopAltServerThreadAsync(System.Action onStopped = null)
    {
        if (Server == null || !Server.IsRunning || stoppingServer)
        {
            if (stoppingServer)
            {
                // A stop is already in progress; this follow-up runs once it has ended.
                afterServerStopped += onStopped;
                return;
            }

            AltServerIsOn = false;
            onStopped?.Invoke();
            return;
        }

        stoppingServer = true;
        onStatusChanged(Status.Stopping);
        AltServerProcessController serverToStop = Server; // stopped even if a new server starts
        Task.Run(() =>
        {
            try
            {
                // The shutdown signal goes out before the process is stopped. An exception is
                // logged and the completion is still queued, so stoppingServer is always reset.
                connectedAppsController.SendShutdown();
                serverToStop.Stop();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }

            altResponseQueue.ScheduleResponse(new SendResponse(() =>
            {
                AltServerIsOn = false;
                resetSubscriptionToNoLicense();
                stoppingServer = false;
                onStopped?.Invoke();
                // Follow-ups are detached before they run, so each runs once, and a follow-up that
                // requests another stop begins a new one.
                System.Action followUps = afterServerStopped;
                afterServerStopped = null;
                followUps?.Invoke();
            }));
        });
    }

    /// <summary>
    /// For messages about a missing app, the quoted part, quotes included, is replaced by its
    /// string hash code, so "No 'Demo' app connected." is tracked as No '&lt;hash&gt;' app
    /// connected. Other messages pass through unchanged.
    /// </summary>
    private string hashErrorMessage(string errorMessage)
    {
        if (!errorMessage.Contains("app connected."))
        {
            return errorMessage;
        }

        int firstIndex = errorMessage.IndexOf("'");
        int lastIndex = errorMessage.LastIndexOf("'");

        return
            $"No '{errorMessage.Substring(firstIndex, lastIndex - firstIndex + 1).GetHashCode()}' app connected.";
    }

    /// <summary>
    /// Accepting the terms may auto-start the server. Withdrawing them stops a running server
    /// through the Stop Server path, and otherwise still runs the stop routine to mark the server
    /// off.
    /// </summary>
    private void termsAndConditionChangedStatus(bool tacAccepted)
    {
        this.tacAccepted = tacAccepted;

        if (tacAccepted)
        {
            if (AltTesterDesktopController.Instance.SettingsData.AutoStartServerOnLaunch)
            {
                requestAutoStartAfterServerCheck();
            }
        }
        else if (Server != null && Server.IsRunning)
        {
            // Stopped like Stop Server does, so the page doesn't stay on Stopping.
            stopServer();
        }
        else
        {
            stopAltServerThreadAsync();
        }
    }

    // When a server file check or download is in flight the start waits for its result,
    // so the very first launch starts the server once the download finishes.
    private void requestAutoStartAfterServerCheck()
    {
        // Without a download controller, or on the remote tab, the start is attempted at once;
        // startAltServer itself returns on the remote tab.
        if (ServerDownloadController == null || !IsLocalActive)
        {
            startAltServer();
            return;
        }

        // A finished check starts the server only when its files are available.
        if (ServerDownloadController.IsCheckResolved)
        {
            if (ServerDownloadController.IsServerAvailable)
            {
                startAltServer();
            }

            return;
        }

        // Otherwise the start waits: the flag is set, a check begins, and onServerCheckResolved
        // makes the decision.
        autoStartHeldForServerCheck = true;
        ServerDownloadController.CheckServerDownloaded();
    }

    /// <summary>
    /// After a server install, restarts the server if an update stopped it or auto-start is on,
    /// unless a held auto-start is still waiting for the check result.
    /// </summary>
    private void onServerInstalled()
    {
        // The update flag is consumed here, so a later cancel does not start the server again.
        bool restartRequested = restartServerAfterUpdate;
        restartServerAfterUpdate = false;

        if (autoStartHeldForServerCheck)
        {
            return; // the held check resolves next and decides
        }

        if (restartRequested || AltTesterDesktopController.Instance.SettingsData.AutoStartServerOnLaunch)
        {
            startAltServer();
        }
    }

    /// <summary>
    /// Completes a held auto-start: the flag is cleared and the server starts only if the check
    /// found it.
    /// </summary>
    private void onServerCheckResolved(bool serverAvailable)
    {
        if (!autoStartHeldForServerCheck)
        {
            return;
        }

        autoStartHeldForServerCheck = false;
        if (serverAvailable)
        {
            startAltServer();
        }
    }

    // The desktop is replacing the server files: the running server must be off before
    // they are overwritten, and comes back afterwards.
    public void StopLocalServerForServerUpdate(System.Action onStopped)
    {
        // With nothing running or starting, the update proceeds at once and no restart is planned.
        if (!AltServerIsOn && !startingServer)
        {
            onStopped?.Invoke();
            return;
        }

        // This flag makes onServerInstalled or ResumeLocalServerAfterServerUpdate start the server
        // again.
        restartServerAfterUpdate = true;
        stopAltServerThreadAsync(() =>
        {
            connectedAppsController.CloseGetConnectedAppDriver();
            onStatusChanged(Status.NotActive);
            onStopped?.Invoke();
        });
    }

    // Called when a server update gets cancelled - the held restart must not fire later.
    public void ResumeLocalServerAfterServerUpdate()
    {
        // The flag is cleared before starting, so onServerInstalled cannot start the server a
        // second time.
        if (!restartServerAfterUpdate)
        {
            return;
        }

        restartServerAfterUpdate = false;
        startAltServer();
    }

    /// <summary>
    /// Silent start for automatic paths: it requires accepted terms and the local tab, and
    /// validates without showing errors, so an invalid setting simply leaves the server off.
    /// </summary>
    private async void startAltServer()
    {
        if (!tacAccepted || !IsLocalActive || AltServerIsOn || startingServer)
        {
            return;
        }

        if (ServerDownloadController != null && ServerDownloadController.IsPopupOpen)
        {
            return;
        }

        if (!validateLocalServerSettings(false))
        {
            return;
        }

        ServerSettingsInteractable(false);
        startingServer = true;
        onStatusChanged(Status.Connecting);
        try
        {
            await startAltServerInner();
        }
        finally
        {
            startingServer = false;
        }
    }

    // The desktop owns the port setting the server listens on.
    private async Task startAltServerInner()
    {
        // Reads the settings at call time. Both callers validate first, so the port field parses.
        // The caller sets and resets startingServer.
        int port = int.Parse(portInputField.text);
        string certificatePath = certificateInputField.text;
        string certificatePassword = certificatePasswordInputField.text;
        bool secureMode = localSecureModeEnabled;
        string licenseKey = licenseKeyInputField.text.Trim();
        string desktopInstanceId = AltTesterDesktopController.GetTrackingInstanceId();

        Server ??= new AltServerProcessController();

        ServerStartResult serverStartResult;
        try
        {
            serverStartResult = await Server.StartAsync(licenseKey, port, secureMode, certificatePath,
                certificatePassword, desktopInstanceId, Tracker.Instance.TrackingEnabled);
        }
        catch (Exception exception)
        {
            // An exception from the start ends in Failed with its message, and the apps connection
            // is closed.
            Debug.LogException(exception);
            commonExceptionSettings($"AltTester® Server couldn't be started. {exception.Message}");
            connectedAppsController.CloseGetConnectedAppDriver();
            return;
        }

        // A cancelled start can still complete successfully after its process reference was
        // detached by stop/reset - it must not create subscription state or a second server.
        if (Server.StopRequested)
        {
            return;
        }

        // Handles failed starts. A secure start the license forbids turns secure mode off and
        // persists that; a missing server opens the install prompt; any other failure shows the
        // server's message. Every branch ends in Failed.
        if (!serverStartResult.Success)
        {
            if (SecureServerCapability.IsSecureNotLicensed(serverStartResult.Code))
            {
                turnSecureModeOff(SECURE_MODE_START_REFUSED_ERROR);
                commonExceptionSettings(SECURE_MODE_START_REFUSED_ERROR);
                connectedAppsController.CloseGetConnectedAppDriver();
                connectedAppsController.Setmessage("No connection to server. Make sure you have the correct connection data set.");
            }
            else
            {
                if (serverStartResult.Code == SERVER_NOT_FOUND_CODE)
                {
                    Debug.LogWarning($"AltTester® Server couldn't be started. {serverStartResult.Message}");
                    commonExceptionSettings(SERVER_NOT_INSTALLED_ERROR);
                    connectedAppsController.CloseGetConnectedAppDriver();
                    // The download is the remedy - open its prompt.
                    ServerDownloadController?.CheckAndShow();
                }
                else
                {
                commonExceptionSettings($"AltTester® Server couldn't be started. {serverStartResult.Message}");
                connectedAppsController.CloseGetConnectedAppDriver();
                }
            }
            
            return;
        }

        // The license is activated before the capabilities are built, and a changed product id
        // refreshes the news.
        SubscriptionController subscriptionController = new SubscriptionController();
        await subscriptionController.ActivateLicense(licenseKey, "", true);
        if (subscriptionController.SetProductId(serverStartResult.ProductId.ToString()))
        {
            newsBannerController.RefreshNews();
        }

        // An unknown name leaves each enum at its default value.
        Enum.TryParse(serverStartResult.LicenseType, out LicenseType licenseType);
        Enum.TryParse(serverStartResult.GameEngine, out GameEngine gameEngine);
        // ProductID keeps what the current session says; 1 only before any status is known.
        SubscriptionController.CurrentCapabilities =
            new LicenseCapabilities(licenseType, gameEngine, serverStartResult.NoOfAppConnection,
                serverStartResult.NoOfDriverConnection,
                SubscriptionController.CurrentCapabilities?.ProductID ?? 1,
                serverStartResult.CapabilityTags, serverStartResult.NoOfMCPDriverConnection,
                serverStartResult.NoOfCLIDriverConnection);

        // Broadcasting the license type updates the server type text and the subscription message.
        UiEvents.Instance.OnSubscriptionStatusChanged(licenseType);
        connectedAppsController.SetMaxConnectionCounts(serverStartResult.NoOfAppConnection,
            serverStartResult.NoOfDriverConnection);

        AltServerIsOn = true;
        // The port the server reports is adopted, and the certificate it started with is recorded
        // for the pending-change checks.
        currentAltServerPort = serverStartResult.Port;
        runningCertificatePath = certificatePath;
        runningCertificatePassword = certificatePassword;
        altServerConnectionError = "";
        altServerMessageText = localTabMessage + " on " + LocalServerHost + ":" + serverStartResult.Port;
        // A secure request that came up without secure connections switches the toggle off and
        // explains why in the license key line, so the toggle and the server agree.
        if (secureMode && !serverStartResult.IsSecure)
        {
            Debug.LogWarning("AltTester® Server was asked for secure mode but started without it; turning secure mode off.");
            turnSecureModeOff(SECURE_MODE_FELL_BACK_ERROR);
        }
        connectedAppsController.GetAppConnectedToTheServer(LocalServerHost,
            serverStartResult.Port);
        // Connected is raised last, so the status sees all the state set above.
        onStatusChanged(Status.Connected);
    }

    /// <summary>
    /// Sets errorMessage before raising Failed, which displays it, and marks the server off.
    /// </summary>
    private void commonExceptionSettings(string errorMessage)
    {
        altServerConnectionError = errorMessage;
        altServerMessageText = localTabMessage;
        AltServerIsOn = false;
        this.errorMessage = errorMessage;
        onStatusChanged(Status.Failed);
    }

    /// <summary>
    /// Restores the local fields: the port from prefs with "13000" as the default, the license key
    /// from the subscription store and the certificate from settings. validatePort then adopts the
    /// port.
    /// </summary>
    private void setLastLocalConnectionData()
    {
        portInputField.text = PlayerPrefs.GetString("localPort", "13000");
        licenseKeyInputField.text = new SubscriptionController().GetLicenseKey();
        certificateInputField.text = AltTesterDesktopController.Instance.SettingsData.ServerCertificatePath;
        certificatePasswordInputField.text = AltTesterDesktopController.Instance.SettingsData.ServerCertificatePassword;
        validatePort(portInputField.text);
    }

    private void setLastRemoteConnectionData()
    {
        // The defaults "localhost" and "13000" apply until a remote connection has been saved.
        connectToServerIpInputFields.text = PlayerPrefs.GetString("remoteHost", "localhost");
        connectToServerPortInputFields.text = PlayerPrefs.GetString("remotePort", "13000");
        desktopDriverSecureMode = PlayerPrefs.GetInt("remoteSecureMode", 0) == 1;
        updateConnectToServerSecureModeIcon();
    }

    /// <summary>
    /// Called only after a successful remote connection.
    /// </summary>
    private void saveLastRemoteConnectionData()
    {
        PlayerPrefs.SetString("remoteHost", connectToServerIpInputFields.text);
        PlayerPrefs.SetString("remotePort", connectToServerPortInputFields.text);
        PlayerPrefs.SetInt("remoteSecureMode", IsDesktopDriverSecure ? 1 : 0);
    }

    private void saveLastLocalConnectionData()
    {
        // Only the port is kept in prefs; the certificate fields go to the shared settings as they
        // are edited.
        PlayerPrefs.SetString("localPort", portInputField.text);
    }

    /// <summary>
    /// Toggles local secure mode. Turning it on first needs the license capability and then a valid
    /// certificate, whose error stays visible when the check fails. The result is persisted and
    /// compared against the running server.
    /// </summary>
    public void SwitchSecureModeStatus()
    {
        localSecureModeEnabled = !localSecureModeEnabled;

        // Before certificate validation - the unsupported message must not be overwritten.
        if (localSecureModeEnabled && !SecureServerCapability.IsSupported(
                SubscriptionController.CurrentCapabilities?.CapabilityTags))
        {
            turnSecureModeOff(SECURE_MODE_NOT_LICENSED_ERROR);
            return;
        }

        if (localSecureModeEnabled && !validateCertificate(true))
        {
            // An invalid certificate reverts the toggle, and that reverted state is still saved
            // and redrawn below.
            localSecureModeEnabled = false;
        }
        else if (!localSecureModeEnabled)
        {
            clearCertificateErrors();
        }

        PlayerPrefs.SetInt(LOCAL_SECURE_MODE_PLAYERPREF_KEY, localSecureModeEnabled ? 1 : 0);
        updateSecureModeIcon();
        refreshPendingRestart();
    }

    /// <summary>
    /// Forces secure mode off, persists that, shows the reason under the license key and recomputes
    /// the pending changes.
    /// </summary>
    private void turnSecureModeOff(string reason)
    {
        localSecureModeEnabled = false;
        PlayerPrefs.SetInt(LOCAL_SECURE_MODE_PLAYERPREF_KEY, 0);
        updateSecureModeIcon();
        showLicenseKeyMessage(reason);
        refreshPendingRestart();
    }

    private void updateSecureModeIcon()
    {
        // The same glyph serves both states: 0 degrees with the button color when on, turned 180
        // degrees with the text color when off. Theme changes rerun this method.
        secureModeIcon.text = char.ConvertFromUtf32(0xF205);
        secureModeIcon.transform.localEulerAngles = new Vector3(0, 0, localSecureModeEnabled ? 0 : 180);
        ThemeData themeData = AltTesterDesktopController.Instance.ThemeData;
        secureModeIcon.color = localSecureModeEnabled ? themeData.ButtonColor : themeData.TextColor;
        Debug.Log("Secure mode is now " + (localSecureModeEnabled ? "enabled" : "disabled"));
    }

    /// <summary>
    /// Remote secure mode applies to the next connection and is saved right away.
    /// </summary>
    public void SwitchConnectToServerSecureMode()
    {
        desktopDriverSecureMode = !desktopDriverSecureMode;
        PlayerPrefs.SetInt("remoteSecureMode", desktopDriverSecureMode ? 1 : 0);
        updateConnectToServerSecureModeIcon();
    }

    private void updateConnectToServerSecureModeIcon()
    {
        connectToServerSecureModeIcon.text = char.ConvertFromUtf32(0xF205);
        connectToServerSecureModeIcon.transform.localEulerAngles =
            new Vector3(0, 0, desktopDriverSecureMode ? 0 : 180);
        ThemeData themeData = AltTesterDesktopController.Instance.ThemeData;
        connectToServerSecureModeIcon.color =
            desktopDriverSecureMode ? themeData.ButtonColor : themeData.TextColor;
        Debug.Log("Desktop driver secure mode is now " + (desktopDriverSecureMode ? "enabled" : "disabled"));
    }
}
