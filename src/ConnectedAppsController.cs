/*
 * Keeps the desktop's control connection to the server open and mirrors the server's lists of
 * connected apps and drivers into two UI lists with capacity counters. Connecting, closing and
 * liveness checks run on background threads. Those threads set volatile flags and queue closures
 * on altResponseQueue, which Update drains on the main thread, and the rows and labels are changed
 * inside those closures. Each incoming message is offered in turn to the handshake, token, limit,
 * port-change and license handlers, and an unclaimed message is read as a JSON list of app and
 * driver tags. A failed or lost connection chooses an error text for both lists and may queue a
 * reconnect. A generation counter and a deadline guard the cleanup of drivers that a failed
 * inspect leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AltTesterDesktop.Server;
using AltTester.AltTesterSDK.Driver;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

/// <summary>
/// A MonoBehaviour, so Awake and Update run on the main thread, and results queued by other threads
/// become visible during Update.
/// </summary>
public class ConnectedAppsController : MonoBehaviour
{
    public GameObject DriverItemPrefab;
    public Transform DriverListContent;
    public TMP_Text DriverLoading;

    public GameObject AppItemPrefab;
    public Transform AppListContent;

    /// <summary>
    /// Background thread of the latest connect attempt; a new attempt aborts it before starting its
    /// own, so an unfinished attempt is replaced rather than run alongside.
    /// </summary>
    public Thread CurrentThread;

    private List<AppHolderController> appItems = new List<AppHolderController>();
    public List<AppHolderController> AppItems { get => appItems; set => appItems = value; }

    private List<DriverHolderController> driverItems = new List<DriverHolderController>();
    public List<DriverHolderController> DriverItems { get => driverItems; set => driverItems = value; }

    /// <summary>
    /// The control client, created in InitConnectedAppDriver and reused by every connect attempt,
    /// so its event handlers are attached once per instance.
    /// </summary>
    private DesktopControlDriver getConnectedAppDriver;
    /// <summary>
    /// Hands work from socket and worker threads to the main thread: scheduled closures run when
    /// Update calls Cycle.
    /// </summary>
    private AltResponseQueue altResponseQueue = new AltResponseQueue();

    /// <summary>
    /// Set by closeConnectedAppDriver before the socket closes, so the close handler and the
    /// liveness check treat that close as deliberate and do not reconnect; cleared again once a
    /// Connect succeeds.
    /// </summary>
    private volatile bool intentionalClose = false;
    /// <summary>
    /// Set while the application quits; it stops new connect attempts and stops the close handler
    /// from reconnecting.
    /// </summary>
    private volatile bool quitting = false;
    // User closed the connect UI; ignore any pending/in-flight connection callbacks.
    private volatile bool disconnectRequested = false;
    /// <summary>
    /// Text shown in the empty lists while noConnectionToServer is set; connect threads choose it
    /// and the main thread reads it, hence volatile.
    /// </summary>
    private volatile string noConnectionMessage = "No connection to server. Make sure you have the correct connection data set.";
    // Ignore server lists if the user has closed the connect UI or the connection is being closed.
    private volatile bool ignoreIncomingData = false;
    // We are no longer getting responses from the server (to stop the loading screen)
    private volatile bool noConnectionToServer = false;
    // True while a Connect API call is in flight: that attempt's outcome is reported, not an earlier one still in the log.
    private bool connectInProgress;
    /// <summary>
    /// App whose Connect button started the connect in flight; its row shows "Connecting" while the
    /// other rows are only locked.
    /// </summary>
    private string connectingAppId;
    // Game shown under "Currently inspecting"; hoisted above its usual place in the list.
    private string inspectedAppId;
    // App created for this Desktop session's own inspect
    private string ownSessionAppId;
    /// <summary>
    /// Driver tags from the last list message, kept so the driver list can be rebuilt when the
    /// inspected app changes and so leftover-driver cleanup can check them without waiting for a
    /// new message; DestroyDriverData clears it.
    /// </summary>
    private List<ConnectedAppTags> lastDriverTags;
    /// <summary>
    /// Counts every driver the server reported, hidden ones included, so the counter can read
    /// higher than the number of visible rows.
    /// </summary>
    private int connectedDriverCount;
    /// <summary>
    /// After a failed inspect, driver lists that arrive within this many seconds are checked for a
    /// leftover driver.
    /// </summary>
    private const float LEFTOVER_DRIVER_WINDOW_SECONDS = 10f;
    private string leftoverDriverAppId;
    /// <summary>
    /// Desktop driver ids that already existed for the app before the inspect; any desktop driver
    /// for that app outside this set is treated as left behind.
    /// </summary>
    private HashSet<string> driverIdsBeforeInspect;
    private float leftoverDriverDeadline;
    /// <summary>
    /// Incremented on the main thread each time the control connection is closed, so a
    /// leftover-driver request captured under an earlier connection is ignored.
    /// </summary>
    private int controlConnectionGeneration = 0;

    // Avoid rebuilding rows every poll cycle.
    private string renderedAppSignature;
    // Games can reject ConnectClient before reaching the known-games list.
    private string connectionErrorAppId;
    /// <summary>
    /// Kept across list rebuilds, so a recreated row shows the error again until the game reappears
    /// in the background or ClearAppConnectionError runs.
    /// </summary>
    private string connectionErrorMessage;
    // The control WebSocket actually opened this run.
    private volatile bool connectionEstablished;
    // Only one liveness check may run at a time.
    private volatile bool livenessCheckRunning;
    /// <summary>
    /// Unscaled time before which no new check starts; with the 5-second interval, a check that
    /// starts at 12.0s holds the next one off until 17.0s.
    /// </summary>
    private float nextLivenessCheck;
    private const float LIVENESS_CHECK_INTERVAL = 5f;

    // Topbar System
    TMP_Text driverCounterText;
    TMP_Text appCounterText;
    public TMP_Text AppLoading;
    private int maxDriverCount;
    private int maxAppCount;
    /// <summary>
    /// Counts visible driver rows, unlike connectedDriverCount, which the counter label uses and
    /// which includes hidden drivers.
    /// </summary>
    public int ConnectedDriverCount => DriverItems.Count;
    public int MaxDriverCount => maxDriverCount;
    /// <summary>
    /// Compares the visible driver rows, not every reported driver, with the driver limit.
    /// </summary>
    public bool IsDriverLimitReached => DriverConnectionLimit.IsLimitReached(DriverItems.Count, maxDriverCount);
    /// <summary>
    /// Stores the limits only; the labels change only when updateConnectionCounters runs
    /// afterwards, and 0, 0 is used to show an idle "0/0".
    /// </summary>
    public void SetMaxConnectionCounts(int maxApp, int maxDriver)
    {
        maxAppCount = maxApp;
        maxDriverCount = maxDriver;
    }

    public const string LOADING = "Loading...";
    public const string WAITING = "Waiting...";
    public const string NO_APPS_FOUND = "No applications found";
    public const string NO_CONNECTION = "No connection to server. Make sure you have the correct connection data set.";
    /// <summary>
    /// Chosen when a TCP probe reaches the address but the WebSocket connect failed and no
    /// secure-mode mismatch was found.
    /// </summary>
    public const string SERVER_TOO_OLD = "The server at that address refused the connection. Update AltTester® Server to a newer version and try again.";
    public const string SERVER_REQUIRES_SECURE = "The server at that address only accepts secure (WSS) connections. Turn Secure on and connect again.";
    public const string SERVER_NOT_SECURE = "The server at that address doesn't accept secure (WSS) connections. Turn Secure off and connect again.";
    public const string ERROR_RECEIVING_DATA = "Data received was in wrong format. Make sure you have the correct connection data set.";

    public UnityEngine.Events.UnityAction OnConnectButtonClicked;
    public UnityEngine.Events.UnityAction OnDisconnectButtonClicked;
    public UnityEngine.Events.UnityAction OnDisconnectDriverButtonClicked;

    /// <summary>
    /// Raised with the fields of the server's changePort reply: success flag, port and optional
    /// message.
    /// </summary>
    public event System.Action<bool, int, string> PortChanged;
    //  Bool: the server accepted the connection | String: failure reason | Bool: retry in-app (last address)
    public event System.Action<bool, string, bool> ConnectionResult;
    /// <summary>
    /// Raised when the handshake's protocol version is outside the supported range.
    /// </summary>
    public event System.Action<string> CapabilityWarning;
    /// <summary>
    /// Raised on the main thread after an unexpected close; the close handler starts the reconnect
    /// without waiting for this event.
    /// </summary>
    public event System.Action ControlChannelLost;
    public event Action<ServerVerificationStatus> ServerVerificationChanged;

    /// <summary>
    /// Reports Unknown until a driver exists.
    /// </summary>
    public ServerVerificationStatus ServerVerificationStatus
        => getConnectedAppDriver?.VerificationStatus ?? ServerVerificationStatus.Unknown;

    /// <summary>
    /// connectionEstablished is set by a successful Connect and cleared by closeConnectedAppDriver
    /// and by the liveness check.
    /// </summary>
    public bool IsControlChannelConnected => connectionEstablished && !intentionalClose;

    /// <summary>
    /// Finds its labels by hierarchy path, so renaming those objects makes GetComponent throw on a
    /// null object at startup. Both lists start out showing Waiting, and subscribing to
    /// Application.quitting sets quitting even if OnApplicationQuit has not run yet.
    /// </summary>
    public void Awake()
    {
        appCounterText = GameObject.Find("AppListHolder/TitleHolder/Capacity").GetComponent<TMP_Text>();
        driverCounterText = GameObject.Find("DriverListHolder/TitleHolder/Capacity").GetComponent<TMP_Text>();
        
        AppItems = new List<AppHolderController>();
        AppLoading = GameObject.Find("AppListHolder/ConnectedApps/Viewport/Loading").GetComponent<TMP_Text>();
        AppLoading.text = WAITING;
        AppLoading.gameObject.SetActive(true);

        DriverItems = new List<DriverHolderController>();
        DriverLoading = GameObject.Find("DriverListHolder/ConnectedDrivers/Viewport/Loading").GetComponent<TMP_Text>();
        DriverLoading.text = WAITING;
        DriverLoading.gameObject.SetActive(true);
        
        // Shows "0/0", because no limits are known yet.
        updateConnectionCounters();

        InitConnectedAppDriver();

        Application.quitting += BeginQuit;
    }

    public void Update()
    {
        // Queued background results run first, so UI changes that socket threads requested happen
        // here on the main thread, once per frame.
        altResponseQueue.Cycle();
        checkConnectionLiveness();
    }

    // Backstop for a connection that dies without the socket closing.
    private void checkConnectionLiveness()
    {
        // No check runs before a connection has opened, after a deliberate close, or while an
        // earlier check thread is still running.
        if (!connectionEstablished || intentionalClose || livenessCheckRunning)
        {
            return;
        }

        if (Time.unscaledTime < nextLivenessCheck)
        {
            return;
        }
        // The next time is set before the thread starts, so checks stay at least one interval
        // apart even when a check is slow.
        nextLivenessCheck = Time.unscaledTime + LIVENESS_CHECK_INTERVAL;
        livenessCheckRunning = true;

        // Capture on the main thread.
        string host = getCurrentHost();
        int port = getCurrentPort();

        // The check thread reads connectionEstablished and intentionalClose again, because a
        // deliberate close can happen between scheduling the check and running it.
        new Thread(() =>
        {
            try
            {
                if (getConnectedAppDriver != null && !getConnectedAppDriver.IsAlive && connectionEstablished && !intentionalClose)
                {
                    Debug.LogWarning("The server stopped answering. Treating the connection as lost.");
                    // Cleared before the loss is reported, so the next Update does not start a
                    // second check for the same dead connection.
                    connectionEstablished = false;

                    lostConnectionToServer(host, port);
                }
            }
            finally
            {
                // Reset in finally, so an exception inside a check does not block every later
                // check.
                livenessCheckRunning = false;
            }
        })
        { IsBackground = true }.Start();
    }

    private string getCurrentHost()
    {
        // Local mode uses the local server host; otherwise the configured desktop driver host is
        // used.
        return ConnectionController.IsLocalActive ? ConnectionController.LocalServerHost : ConnectionController.DesktopDriverHost;
    }

    private int getCurrentPort()
    {
        return ConnectionController.CurrentServerPort;
    }

    /// <summary>
    /// Socket callbacks arrive off the main thread, so these handlers queue their UI work and
    /// events on altResponseQueue.
    /// </summary>
    public void InitConnectedAppDriver()
    {
        // Stop logging
        AltTester.AltTesterSDK.Driver.Logging.DriverLogManager.StopLogging();
        getConnectedAppDriver = new DesktopControlDriver("/altws/desktop");

        getConnectedAppDriver.OnMessageData += (sender, data) =>
        {
            altResponseQueue.ScheduleResponse(new SendResponse(() =>
            {
                // The flag is read when the closure runs on the main thread. While data is
                // ignored, only handshake details and limits are applied, so the counters stay
                // current but no rows are built for a connection the user has left.
                if (ignoreIncomingData)
                {
                    applyServerConnectionLimits(data);
                }
                else
                {
                    handleAppData(data);
                }
            }));
        };

        getConnectedAppDriver.OnCloseEvent += (sender, data) =>
        {
            // A close event is not treated as a loss while the socket still reports itself alive.
            if (getConnectedAppDriver.IsAlive)
            {
                return;
            }
            // Deliberate closes and quitting must not start a reconnect.
            if (intentionalClose || quitting)
            {
                return;
            }
            Debug.LogWarning($"Lost the connection to the server's control channel ({data.Code}-{data.Reason}). Reconnecting.");

            altResponseQueue.ScheduleResponse(new SendResponse(() =>
            {
                ControlChannelLost?.Invoke();
            }));

            // Reconnects from the socket thread; GetAppConnectedToTheServer starts its own worker
            // thread, so this handler returns quickly.
            GetAppConnectedToTheServer(getCurrentHost(), getCurrentPort());
        };

        getConnectedAppDriver.VerificationStatusChanged += status =>
        {
            altResponseQueue.ScheduleResponse(new SendResponse(() =>
            {
                if (status == ServerVerificationStatus.Verified)
                {
                    // The product id is applied only for a server whose status is Verified.
                    applyProductId(getConnectedAppDriver.VerifiedProductId);
                }
                ServerVerificationChanged?.Invoke(status);
            }));
        };
    }

    // Handle action achievied from server or apps
    private void handleAppData(string data)
    {
        Debug.Log($"Data received from server: {data}");
        // Any message is taken as proof that the server accepted the connection, so success is
        // raised before the message type is known.
        ConnectionResult?.Invoke(true, null, false);
        if (tryHandleDesktopHandshake(data))
        {
            return;
        }
        if (getConnectedAppDriver.TryHandleHandshakeToken(data))
        {
            return;
        }
        if (tryHandleMaxConnectionsMessage(data))
        {
            return;
        }
        if (tryHandleChangePortResponse(data))
        {
            return;
        }
        if (tryHandleGetLicenseInfoResponse(data))
        {
            return;
        }
        JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(data));
        JsonSerializer serializer = new JsonSerializer();

        try
        {
            List<ConnectedAppTags> tags = serializer.Deserialize<List<ConnectedAppTags>>(reader);

            List<ConnectedAppTags> appTags = tags.Where(t => !t.IsDriver).ToList();
            List<ConnectedAppTags> driverTags = tags.Where(t => t.IsDriver).ToList();

            // Read once, so the signature and the hoisting below use the same inspected id.
            string hoistedAppId = inspectedAppId;

            // Old-version counter
            var oldSdkCounter = appTags.Count(appTag => appTag.OlderVersion);
            string signature = buildAppListSignature(appTags, oldSdkCounter, hoistedAppId);
            // An unchanged list skips the rebuild, so existing rows keep their state; any change
            // in the list rebuilds every row.
            if (signature != renderedAppSignature)
            {
                DestroyAppData();

                // The inspected app is created first so it sits at the top, then removed from the
                // list so the loop does not add it twice.
                if (appTags.Exists(appTag => appTag.AppId == hoistedAppId))
                {
                    var hoisted = appTags.FirstOrDefault(appTag => appTag.AppId == hoistedAppId);
                    if (hoisted != null)
                    {
                        // disable is true only for an older-SDK app when at least two older apps
                        // are connected; one old app stays enabled, two old apps are both
                        // disabled.
                        createConnectedAppHolder(hoisted, oldSdkCounter >= 2 && hoisted.OlderVersion);
                        appTags.Remove(hoisted);
                    }
                }

                foreach (var appTag in appTags)
                {
                    createConnectedAppHolder(appTag, oldSdkCounter >= 2 && appTag.OlderVersion);
                }

                // When no rows were made, the label switches to the empty-list text instead of
                // keeping its earlier state.
                if (AppItems.Count == 0)
                {
                    AppLoading.text = NO_APPS_FOUND;
                }

                // Stored only after a rebuild; any code that clears it forces the next message to
                // rebuild.
                renderedAppSignature = signature;
            }

            // Driver rows are rebuilt on every list message, unlike app rows.
            handleDriverData(driverTags);
            updateConnectionCounters();
        }
        catch (JsonSerializationException  _)
        {
            // On a format error the existing rows stay, and the app label changes to the error
            // text on a later cycle.
            altResponseQueue.ScheduleResponse(new SendResponse(() =>
            {
                AppLoading.text = ERROR_RECEIVING_DATA;
            }));
            Debug.LogWarning($"Data that was set was: {data}");
        }
    }

    // Once the server is connected signal that the product Id and license changed
    private static void applyProductId(string productId)
    {
        if (new SubscriptionController().SetProductId(productId))
        {
            NewsBannerController.Instance?.RefreshNews();
        }
    }

    /// <summary>
    /// Applies the handshake's limits, product id and license details; returns false for anything
    /// DesktopHandshakeParser cannot read, so the next handler gets a turn.
    /// </summary>
    private bool tryHandleDesktopHandshake(string data)
    {
        if (!DesktopHandshakeParser.TryParse(data, out DesktopHandshakeInfo info))
        {
            return false;
        }

        // Warn the user if there are features that might not be available
        if (!DesktopHandshakeParser.IsSupportedProtocolVersion(info.ProtocolVersion))
        {
            CapabilityWarning?.Invoke(
                $"AltServer's control-channel protocol (v{info.ProtocolVersion}) is outside the range this Desktop build expects " +
                "(v1-v1). Update AltServer/Desktop for full compatibility.");
        }
        

        // Handshake limits apply in local mode too, unlike the plain-number limit message.
        SetMaxConnectionCounts(info.NoOfAppConnection, info.NoOfDriverConnection);
        updateConnectionCounters();
        applyProductId(info.ProductId);

        // The numeric ProductID is kept from the previous capabilities, or set to 1 when none
        // exist; every other field comes from the handshake.
        var previous = SubscriptionController.CurrentCapabilities;
        SubscriptionController.CurrentCapabilities = new LicenseCapabilities(
            info.LicenseType,
            info.GameEngine,
            info.NoOfAppConnection,
            info.NoOfDriverConnection,
            previous?.ProductID ?? 1,
            info.CapabilityTags,
            info.NoOfMCPDriverConnection,
            info.NoOfCLIDriverConnection,
            false);
        UiEvents.Instance.OnSubscriptionStatusChanged(info.LicenseType);
        return true;
    }

    /// <summary>
    /// Used while incoming data is ignored: handshake and limit messages take effect, and app lists
    /// and port or license replies are dropped.
    /// </summary>
    private void applyServerConnectionLimits(string data)
    {
        if (tryHandleDesktopHandshake(data))
        {
            return;
        }
        tryHandleMaxConnectionsMessage(data);
    }

    private bool tryHandleMaxConnectionsMessage(string data)
    {
        // A message that parses as a plain integer, e.g. "5", sets the limit for both apps and
        // drivers.
        if (!int.TryParse(data, out int maxConnections))
        {
            return false;
        }

        // Let local settings to use more clients
        if (!ConnectionController.IsLocalActive)
        {
            // In local mode the parsed value is not stored, but the counters are still refreshed
            // and the message still counts as handled.
            maxAppCount = maxConnections;
            maxDriverCount = maxConnections;
        }
        Debug.Log($"Max App Count: {maxAppCount}, Max Driver Count: {maxDriverCount}");
        updateConnectionCounters();
        return true;
    }

    /// <summary>
    /// Returns false for non-JSON text and for other commands; a changePort reply that lacks
    /// data.success or data.port throws, the exception is swallowed, and the message falls through
    /// to the later handlers.
    /// </summary>
    private bool tryHandleChangePortResponse(string data)
    {
        try
        {
            var json = JObject.Parse(data);
            if (json["commandName"]?.Value<string>() != "changePort")
            {
                return false;
            }

            bool success = json["data"]["success"].Value<bool>();
            int port = json["data"]["port"].Value<int>();
            string message = json["data"]["message"]?.Value<string>();

            PortChanged?.Invoke(success, port, message);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applies the product id, and when licenseType names a LicenseType value, replaces only the
    /// license type and keeps every other capability from before.
    /// </summary>
    private bool tryHandleGetLicenseInfoResponse(string data)
    {
        try
        {
            var json = JObject.Parse(data);
            Debug.Log($"Received getLicenseInfo response: {json}");
            if (json["commandName"]?.Value<string>() != "getLicenseInfo")
            {
                return false;
            }

            applyProductId(json["data"]?["productId"]?.Value<string>());

            if (Enum.TryParse(json["data"]?["licenseType"]?.Value<string>(), out LicenseType licenseType))
            {
                var previous = SubscriptionController.CurrentCapabilities ?? new LicenseCapabilities();
                SubscriptionController.CurrentCapabilities = new LicenseCapabilities(
                    licenseType,
                    previous.GameEngine,
                    previous.NoOfAppConnection,
                    previous.NoOfDriverConnection,
                    previous.ProductID,
                    previous.CapabilityTags,
                    previous.NoOfMCPDriverConnection,
                    previous.NoOfCLIDriverConnection,
                    false);
                UiEvents.Instance.OnSubscriptionStatusChanged(licenseType);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public void SendChangePort(int newPort)
    {
        // Does nothing before a driver exists; the result arrives later as a changePort reply that
        // raises PortChanged.
        getConnectedAppDriver?.SendChangePort(newPort);
    }

    // Tell the server it should pull down
    public void SendShutdown()
    {
        if (getConnectedAppDriver == null || !getConnectedAppDriver.IsAlive)
        {
            return;
        }

        getConnectedAppDriver.SendShutdown();
    }

    // Tell the server to stop managing app
    public void DisconnectApp(string appId)
    {
        if (getConnectedAppDriver == null || !getConnectedAppDriver.IsAlive)
        {
            return;
        }

        getConnectedAppDriver.SendDisconnectApp(appId);
    }

    // Tell the server to stop managing driver
    public void DisconnectDriver(string driverId, string appId)
    {
        if (getConnectedAppDriver == null || !getConnectedAppDriver.IsAlive)
        {
            return;
        }

        getConnectedAppDriver.SendDisconnectDriver(driverId, appId);
    }

    /// <summary>
    /// Callers capture this before an inspect and pass it back to DropLeftoverInspectorDriver.
    /// </summary>
    public int ControlConnectionGeneration => controlConnectionGeneration;

    /// <summary>
    /// Built from the last driver list, so it is empty before any list arrives and after the lists
    /// are cleared; callers use it as the before-inspect snapshot.
    /// </summary>
    public HashSet<string> GetDesktopDriverIds(string appId)
    {
        var desktopDrivers = new HashSet<string>();
        if (lastDriverTags == null)
        {
            return desktopDrivers;
        }
        foreach (var tag in lastDriverTags)
        {
            if (DesktopDriverListFilter.IsDesktopDriver(tag) && string.Equals(tag.AppId, appId))
            {
                desktopDrivers.Add(tag.DriverId);
            }
        }
        return desktopDrivers;
    }

    // Inspect can create a driver before its Connect call fails.
    public void DropLeftoverInspectorDriver(string appId, HashSet<string> driverIdsBeforeInspect, int connectionGeneration)
    {
        if (connectionGeneration != controlConnectionGeneration)
        {
            return;
        }
        leftoverDriverAppId = appId;
        this.driverIdsBeforeInspect = driverIdsBeforeInspect;
        leftoverDriverDeadline = Time.unscaledTime + LEFTOVER_DRIVER_WINDOW_SECONDS;
        // The latest list is checked at once; if the driver has not appeared yet, handleDriverData
        // checks each later list.
        dropLeftoverInspectorDriver(lastDriverTags);
    }

    /// <summary>
    /// Disarms the window; it also runs when a connect starts from the UI and when the control
    /// connection closes.
    /// </summary>
    private void cancelLeftoverDriverDrop()
    {
        leftoverDriverAppId = null;
        driverIdsBeforeInspect = null;
    }

    private void dropLeftoverInspectorDriver(List<ConnectedAppTags> driverTags)
    {
        if (leftoverDriverAppId == null || driverTags == null)
        {
            return;
        }
        // The deadline is checked only when a driver list arrives, so an expired window is
        // disarmed late; e.g. a window armed at 100s and a list at 111s cancel without dropping
        // anything.
        if (Time.unscaledTime > leftoverDriverDeadline)
        {
            cancelLeftoverDriverDrop();
            return;
        }

        bool dropped = false;
        foreach (var tag in driverTags)
        {
            if (DesktopDriverListFilter.IsDesktopDriver(tag)
                && string.Equals(tag.AppId, leftoverDriverAppId)
                && !driverIdsBeforeInspect.Contains(tag.DriverId))
            {
                Debug.LogWarning($"Inspect of {leftoverDriverAppId} failed but left driver {tag.DriverId} connected. Asking the server to drop it.");
                DisconnectDriver(tag.DriverId, tag.AppId);
                dropped = true;
            }
        }
        // Every matching driver in one list is disconnected before the window is disarmed; a list
        // with no match keeps the window open.
        if (dropped)
        {
            cancelLeftoverDriverDrop();
        }
    }

    /// <summary>
    /// Returns false in local mode; for a remote server it returns true unless the server is
    /// Verified.
    /// </summary>
    public bool ShouldConfirmBeforeRiskyRemoteAction()
    {
        return !ConnectionController.IsLocalActive
            && this.ServerVerificationStatus != ServerVerificationStatus.Verified;
    }
    // Add drivers to drivers listy
    private void handleDriverData(List<ConnectedAppTags> driverTags)
    {
        DestroyDriverData();
        lastDriverTags = driverTags;
        connectedDriverCount = driverTags.Count;

        dropLeftoverInspectorDriver(driverTags);

        foreach (var driverTag in driverTags)
        {
            // Drivers made by this Desktop's own Inspector and the Desktop control client are management's, not the user's.
            if (DesktopDriverListFilter.ShouldShowDriver(driverTag, ownSessionAppId, inspectedAppId))
            {
                createConnectedDriverHolder(driverTag);
            }
        }

        // The empty text shows only when the server reported no drivers at all; when every driver
        // is hidden, the label is hidden and the list stays blank.
        if (DriverItems.Count == 0 && connectedDriverCount == 0)
        {
            DriverLoading.text = "No drivers connected";
        }
        else
        {
            DriverLoading.gameObject.SetActive(false);
        }
    }
    // Rebuild the driver list front the last listy
    private void refreshDriverList()
    {
        if (lastDriverTags == null)
        {
            return;
        }

        handleDriverData(lastDriverTags);
        updateConnectionCounters();
    }

    // Deterministic tag image for check if ther is a change
    private static string buildAppListSignature(List<ConnectedAppTags> appTags, int oldSdkCounter, string hoistedAppId)
    {
        var signature = new System.Text.StringBuilder();
        signature.Append(hoistedAppId).Append('|').Append(oldSdkCounter).Append('|');
        foreach (var appTag in appTags)
        {
            signature.Append(appTag.AppId).Append('\u001F')
                .Append(appTag.Name).Append('\u001F')
                .Append(appTag.Platform).Append('\u001F')
                .Append(appTag.PlatformVersion).Append('\u001F')
                .Append(appTag.DeviceInstanceId).Append('\u001F')
                .Append(appTag.GameEngine).Append('\u001F')
                .Append(appTag.SdkVersion).Append('\u001F')
                .Append(appTag.OlderVersion).Append('\u001F')
                .Append(appTag.IsInBackground).Append('\u001E');
        }

        return signature.ToString();
    }

    /// <summary>
    /// Clearing the signature makes the next list message rebuild and hoist the new app; until then
    /// existing rows only update their inspected flag. Drivers refresh at once because which ones
    /// are hidden depends on inspectedAppId.
    /// </summary>
    public void SetInspectedApp(string appId)
    {
        if (inspectedAppId == appId)
        {
            return;
        }
        inspectedAppId = appId;
        renderedAppSignature = null;

        foreach (var app in AppItems)
        {
            app.SetInspected(string.Equals(app.AppId, appId));
        }

        refreshDriverList();
    }

    // Destroy apps from app list
    public void DestroyAppData()
    {
        renderedAppSignature = null;
        rememberExpandedApps();
        if (AppItems.Count != 0)
        {
            setListMessage(AppLoading, noConnectionToServer ? noConnectionMessage : LOADING);
        }
        foreach (var appItem in AppItems)
        {
            // DestroyImmediate removes the rows at once, so rows built right after this do not sit
            // beside old ones for the rest of the frame.
            DestroyImmediate(appItem.gameObject);
        }
        AppItems.Clear();
    }

    // Destroy drivers from driver list
    public void DestroyDriverData()
    {
        lastDriverTags = null;
        connectedDriverCount = 0;
        setListMessage(DriverLoading, noConnectionToServer ? noConnectionMessage : LOADING);
        foreach (var driverItem in DriverItems)
        {
            DestroyImmediate(driverItem.gameObject);
        }
        DriverItems.Clear();
    }

    // Set the message in both lists
    private void setBothListMessages(string message)
    {
        setListMessage(AppLoading, message);
        setListMessage(DriverLoading, message);
    }

    /// <summary>
    /// Activates the label even when its text is unchanged.
    /// </summary>
    private static void setListMessage(TMP_Text label, string message)
    {
        if (label.text != message)
        {
            label.text = message;
        }
        label.gameObject.SetActive(true);
    }

    /// <summary>
    /// Queued, so a caller on a background thread does not touch the label; the text changes on the
    /// next Update.
    /// </summary>
    public void Setmessage(string message)
    {
        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            if (!AppLoading.text.Equals(message))
            {
                AppLoading.text = message;
            }
        }));
    }

    // Try to connect to the server
    public void GetAppConnectedToTheServer(string host, int port, bool changedTextToLoading = true)
    {
        if (quitting)
        {
            return;
        }
        Debug.Log($"Getting connected apps from server at {host}:{port}");
        // A new attempt cancels an earlier user close, so a failure of this attempt is reported.
        disconnectRequested = false;

        // Reset the error screen state
        if (changedTextToLoading)
        {
            noConnectionToServer = false;
        }

        if (getConnectedAppDriver != null && getConnectedAppDriver.IsAlive)
        {
            // Clearing the flag lets the replies to these requests build the lists again.
            ignoreIncomingData = false;
            getConnectedAppDriver.SendGetApps();
            getConnectedAppDriver.SendGetLicenseInfo();
            return;
        }

        CurrentThread?.Abort();
        ThreadStart start = delegate()
        {
            // Runs first, so the old socket's close counts as deliberate and its data is ignored;
            // it also queues the generation bump and the list clearing.
            closeConnectedAppDriver();

            if (changedTextToLoading)
            {
                altResponseQueue.ScheduleResponse(new SendResponse(() =>
                {
                    AppLoading.text = LOADING;
                }));
            }

            bool secureMode = ConnectionController.IsLocalActive
                ? ConnectionController.IsLocalServerSecure
                : ConnectionController.IsDesktopDriverSecure;
            try
            {
                getConnectedAppDriver.Connect(host, port, 5, "__default__", "unknown", "unknown", "unknown", "unknown", "unknown", secureMode);
                // Reset only after Connect returns without throwing; closeConnectedAppDriver above
                // set ignoring and the deliberate-close flag.
                ignoreIncomingData = false;
                intentionalClose = false;
                connectionEstablished = true;
                noConnectionToServer = false;

                // Replies are told apart by handleAppData's handlers, not by the order of these
                // requests.
                getConnectedAppDriver.SendHandshakeChallenge();
                getConnectedAppDriver.SendGetApps();
                getConnectedAppDriver.SendGetLicenseInfo();
            }
            catch (ThreadAbortException)
            {
                Debug.Log("Thread Aborted");
            }
            catch (ConnectionException _)
            {
                // A TCP probe tells an address with nothing listening apart from a server that
                // refused the WebSocket.
                failedToConnectToServerToGetApps(host, port, isAddressListening(host, port), secureMode);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
                failedToConnectToServerToGetApps(host, port, isAddressListening(host, port), secureMode);
            }

            
        };
        CurrentThread = new Thread(start) { IsBackground = true };
        CurrentThread.Start();


    }

    // The server became unreachable between polls
    private void lostConnectionToServer(string host, int port)
    {
        noConnectionToServer = true;
        noConnectionMessage = NO_CONNECTION;
        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            DestroyAppData();
            DestroyDriverData();
            SetMaxConnectionCounts(0, 0);
            updateConnectionCounters();
        }));

        failedToConnectToServerToGetApps(host, port);
    }

    // Checks whether anything accepts a TCP connection at the address.
    private static bool isAddressListening(string host, int port)
    {
        using var probe = new System.Net.Sockets.TcpClient();
        try
        {
            var connect = probe.ConnectAsync(host, port);
            if (!connect.Wait(TimeSpan.FromSeconds(2)))
            {
                probe.Close();
                connect.ContinueWith(t => t.Exception,
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted
                    | System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);

                return false;
            }

            return probe.Connected;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Picks the message: remote, secure off, port open and a mismatch found gives
    /// SERVER_REQUIRES_SECURE; secure on gives SERVER_NOT_SECURE; port open without a mismatch
    /// gives SERVER_TOO_OLD; port closed gives NO_CONNECTION. In local mode no mismatch probe runs.
    /// </summary>
    private void failedToConnectToServerToGetApps(string host, int port, bool addressListening = false, bool secureMode = false)
    {
        bool protocolMismatch = addressListening && !ConnectionController.IsLocalActive
            && ServerProtocolProbe.IsSecureModeMismatch(host, port, secureMode);
        noConnectionToServer = true;
        noConnectionMessage = protocolMismatch
            ? (secureMode ? SERVER_NOT_SECURE : SERVER_REQUIRES_SECURE)
            : (addressListening ? SERVER_TOO_OLD : NO_CONNECTION);

        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            // Update the empty state
            setBothListMessages(noConnectionMessage);

            // After a user close the lists still show the message, but the result event and the
            // retry are skipped.
            if (disconnectRequested)
            {
                return;
            }
            // A retry happens unless a secure-mode mismatch was found, and in local mode only
            // while the local server is reported on.
            bool retryInApp = !protocolMismatch && (!ConnectionController.IsLocalActive
                || ConnectionController.AltServerIsOn);
            ConnectionResult?.Invoke(false, noConnectionMessage, retryInApp);
            if (retryInApp)
            {
                // Passing false keeps the error text and noConnectionToServer in place while the
                // retry runs.
                GetAppConnectedToTheServer(getCurrentHost(), getCurrentPort(), false);
            }

        }));
    }

    // Desktop is closing
    public void BeginQuit()
    {
        // Can run twice, from the quitting event and from OnApplicationQuit; it only sets a flag.
        quitting = true;
    }

    protected void OnApplicationQuit()
    {
        BeginQuit();
    }

    protected void OnDestroy()
    {
        // Removes the handler from the static Application.quitting event so the event no longer
        // holds a reference to this destroyed controller.
        Application.quitting -= BeginQuit;
    }

    // User closed the connecting menu
    public void CloseGetConnectedAppDriver()
    {
        // Set before the close, so any failure callback still queued skips its result event and
        // retry; the lists then show NO_CONNECTION with 0/0 counters.
        disconnectRequested = true;
        noConnectionToServer = true;
        noConnectionMessage = NO_CONNECTION;
        closeConnectedAppDriver();

        // Update the empty state
        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            SetMaxConnectionCounts(0, 0);
            updateConnectionCounters();
            setBothListMessages(NO_CONNECTION);
        }));
    }

    // Close previously open connected App Driver
    // Used when establishing a connection with a new address, to avoid having multiple drivers/websocket connections open at the same time.
    // Called when connecting to a new server, or when the user closes the connecting menu
    private void closeConnectedAppDriver()
    {
        // Flags are set before Close, so the close event and the liveness check see a deliberate
        // close.
        intentionalClose = true;
        connectionEstablished = false;
        ignoreIncomingData = true;
        if (getConnectedAppDriver != null && getConnectedAppDriver.IsAlive)
        {
            Debug.Log("Closing previous Driver Connected");
            // Close runs on its own thread, so the caller does not wait for it.
            new Thread(() =>
            {
                getConnectedAppDriver.Close();
            })
            { IsBackground = true }.Start();
        }
        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            // Runs on a later Update than the flags above, on the main thread.
            controlConnectionGeneration++;
            cancelLeftoverDriverDrop();
            DestroyAppData();
            DestroyDriverData();
        }));
    }
    /// <summary>
    /// Survives list rebuilds, and ids of apps that disconnected stay in the set, so an app that
    /// returns reopens expanded.
    /// </summary>
    private readonly HashSet<string> expandedAppIds = new HashSet<string>();

    private void rememberExpandedApps()
    {
        foreach (var app in AppItems)
        {
            if (app.IsExpanded)
            {
                expandedAppIds.Add(app.AppId);
            }
            else
            {
                expandedAppIds.Remove(app.AppId);
            }
        }
    }

    /// <summary>
    /// The app counter counts built rows and the driver counter counts every reported driver; e.g.
    /// 3 drivers with 1 hidden show "3/limit" beside two rows.
    /// </summary>
    private void updateConnectionCounters()
    {
        appCounterText.text = $"{AppItems.Count}/{maxAppCount}";
        driverCounterText.text = $"{connectedDriverCount}/{maxDriverCount}";
    }

    // Create a new app to be displayed on the apps list
    private void createConnectedAppHolder(ConnectedAppTags appTags, bool disable)
    {
        AppLoading.gameObject.SetActive(false);

        // A game that stays in the background is visible and listening right away, so open up its buttons on their own.
        if (appTags.IsInBackground)
        {
            expandedAppIds.Add(appTags.AppId);

            // It just reached the server, so the failed connection is no longer this game's problem.
            if (string.Equals(appTags.AppId, connectionErrorAppId))
            {
                connectionErrorAppId = null;
                connectionErrorMessage = null;
            }
        }

        GameObject newAppHolderPrefab = Instantiate(AppItemPrefab, AppListContent);
        AppHolderController newAppHolder = newAppHolderPrefab.GetComponent<AppHolderController>();

        newAppHolder.Init(appTags, OnConnectButtonClicked, OnDisconnectButtonClicked, !disable,
            string.Equals(appTags.AppId, inspectedAppId), expandedAppIds.Contains(appTags.AppId));
        AppItems.Add(newAppHolder);

        if (connectionErrorMessage != null && string.Equals(newAppHolder.AppId, connectionErrorAppId))
        {
            newAppHolder.ShowConnectionError(connectionErrorMessage);
        }
        if (connectInProgress)
        {
            applyConnectInProgressState(newAppHolder);
        }
    }

    // Create a new driver to be displayed on the driver list
    private void createConnectedDriverHolder(ConnectedAppTags driverTag)
    {
        GameObject newDriverHolderPrefab = Instantiate(DriverItemPrefab, DriverListContent);
        DriverHolderController newDriverHolder = newDriverHolderPrefab.GetComponent<DriverHolderController>();

        newDriverHolder.Init(driverTag, OnDisconnectDriverButtonClicked);
        DriverItems.Add(newDriverHolder);
    }

    // No other "Connect" should be available on the same game until this one is terminated
    public void SetAllAppInteractability(bool interactable, string connectingAppId = null)
    {
        connectInProgress = !interactable;
        this.connectingAppId = interactable ? null : connectingAppId;

        // The app's own session from these controls is now running, so a driver that Desktop later reports
        // for it is inspector stuff, not "other connected drivers".
        if (!interactable && connectingAppId != null)
        {
            ownSessionAppId = connectingAppId;
            cancelLeftoverDriverDrop();
        }

        foreach (var app in AppItems)
        {
            applyConnectInProgressState(app);
        }
    }

    private void applyConnectInProgressState(AppHolderController app)
    {
        // A row is focused only while a connecting app id is set and matches the row's app.
        bool isFocusedApp = connectingAppId != null && string.Equals(app.AppId, connectingAppId);
        app.SetConnectInProgress(connectInProgress, isFocusedApp);

        if (!connectInProgress)
        {
            app.ResetConnectionButtonText();
        }
        else if (isFocusedApp)
        {
            app.SetTextForConnectionButton("Connecting");
        }
    }

    public bool IsAppInBackground(string appId)
    {
        foreach (var app in AppItems)
        {
            if (string.Equals(app.AppId, appId))
            {
                return app.IsInBackground;
            }
        }
        // Also false when the app has no row.
        return false;
    }

    // The server refused this connection; hold it until the game reconnects.
    public void ShowAppConnectionError(string appId, string message)
    {
        connectionErrorAppId = appId;
        connectionErrorMessage = message;

        foreach (var app in AppItems)
        {
            if (string.Equals(app.AppId, appId))
            {
                app.ShowConnectionError(message);
                return;
            }
        }
    }

    // The focused connect succeeded, so the failure no longer applies to anything
    public void ClearAppConnectionError()
    {
        // Does nothing when no error is held; otherwise clears the error on every row.
        if (connectionErrorMessage == null)
        {
            return;
        }
        connectionErrorAppId = null;
        connectionErrorMessage = null;
        foreach (var app in AppItems)
        {
            app.ClearConnectionError();
        }
    }

    /// <summary>
    /// Queued, so the change reaches current rows on the next Update; rows built later come from
    /// the server's tags.
    /// </summary>
    public void UpdateAppGameEngine(string appId, GameEngine gameEngine)
    {
        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            foreach (var app in AppItems)
            {
                if (!string.Equals(app.AppId, appId))
                {
                    continue;
                }
                app.GameEngine = gameEngine;
                app.UpdateStatusText();
            }
        }));
    }
}
