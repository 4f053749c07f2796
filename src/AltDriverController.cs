/*
 * Connects a Unity MonoBehaviour to an instrumented app and turns UI requests into driver calls
 * that run one at a time. Public methods wrap a request in a command with its parameters and queue
 * it through sendCommand. Update starts one background thread for the front command, but only when
 * no other command is in flight. runAltCommand makes the driver call and schedules a callback on
 * altResponseQueue for the UI, and Update cycles that queue every frame. Connect opens both the
 * command driver and the live-update connection and checks the server's SDK version, undoing both
 * if anything throws. Stop, the pause notification and a periodic liveness probe end the
 * connection, and failed commands are retried before they escalate to a resync, a hierarchy
 * refresh or a disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using AltTester.AltTesterSDK.Driver;
using Newtonsoft.Json.Linq;
using AltTester.AltTesterSDK.Driver.Notifications;
using AltTester.AltTesterSDK.Driver.Commands;
using AltTester.AltTesterSDK.Driver.Communication;

public class AltDriverController : MonoBehaviour
{
    /// <summary>
    /// Worker threads pass their results to the UI only through ScheduleResponse on this queue, and
    /// Update calls Cycle on it once per frame.
    /// </summary>
    private AltResponseQueue altResponseQueue;
    /// <summary>
    /// Update sets this just before it starts a worker, and runAltCommand or the pause notification
    /// clears it. While it is true, Update starts no new command, so commands run strictly one
    /// after another.
    /// </summary>
    private bool commsInProgress;
    /// <summary>
    /// Pending commands in first-in, first-out order. Update takes from the front, sendCommand
    /// looks at the tail to collapse repeats, and Update empties the list every frame while the app
    /// is disconnected.
    /// </summary>
    private List<Tuple<AltTesterCommand, ICommandParams>> commandsQueue;
    /// <summary>
    /// Every worker thread Update has started, kept so applicationPausedNotification can abort
    /// them. Threads that have finished are pruned each time a new one is added, so the list does
    /// not grow without bound.
    /// </summary>
    private List<Thread> threads = new List<Thread>();
    /// <summary>
    /// Read-only requests. sendCommand drops a new one of these when the same command is already
    /// last in the queue, because the one already queued will fetch the same data.
    /// </summary>
    private readonly List<AltTesterCommand> GET_OPERATIONS_LIST = new List<AltTesterCommand>
    {
        AltTesterCommand.GetAllElements,
        AltTesterCommand.GetAllScenes,
        AltTesterCommand.GetLoadedScenes,
        AltTesterCommand.GetScreenshot,
        AltTesterCommand.GetScreenshotCoordinatesHighlight,
        AltTesterCommand.GetScreenshotIdHighlight
    };
    /// <summary>
    /// The SetTimeScale command carries no parameters, so the worker reads this field when the
    /// command runs rather than the value that was current when it was queued.
    /// </summary>
    private float timeScale = 1f;
    private AltDriver altDriver;
    /// <summary>
    /// One instance for the life of this component: each Connect reopens it and each teardown
    /// closes it, so no new object is created per connection.
    /// </summary>
    private LiveUpdateDriver liveUpdateDriver = new LiveUpdateDriver("/altws/live-update");
    /// <summary>
    /// Passed to FindObject as the camera name. The text "No Camera Available" is replaced by an
    /// empty name before the call.
    /// </summary>
    public string SelectedCamera = "";
    /// <summary>
    /// Written twice: by checkServerVersion while connecting, and again by each GetServerVersion
    /// command, whose reply reports it to the UI.
    /// </summary>
    private string instrumentedAppVersion;
    /// <summary>
    /// A value of -1 means no touch is in progress. BeginTouch stores the id the driver returns,
    /// EndTouch puts it back to -1, and MoveTouch and EndTouch skip the driver call while it is
    /// negative.
    /// </summary>
    private int touchId = -1;
    /// <summary>
    /// Id of the element most recently passed to FindElement. A FindElement reply reaches the UI
    /// only if the object found still matches this id.
    /// </summary>
    private int selectedElementID = -1;
    /// <summary>
    /// Connection settings shown to the rest of the app. Connect overwrites all four only after a
    /// connection fully succeeds, so a failed attempt leaves the previous values in place.
    /// </summary>
    public int AltDriverPort = 13001;
    public string AltDriverHost = "localhost";
    public string AltDriverAppName = "__default__";
    public string AltDriverAppID = "";

    /// <summary>
    /// Seconds of Time.unscaledTime between liveness probes. Because unscaled time ignores
    /// Time.timeScale, the probe rate stays the same when the app changes its time scale.
    /// </summary>
    private const float LIVENESS_CHECK_INTERVAL = 5f;
    /// <summary>
    /// Earliest unscaled time at which the next probe may start. It starts at zero, so the first
    /// connected frame runs a probe at once.
    /// </summary>
    private float nextLivenessCheck;
    /// <summary>
    /// Set on the main thread and cleared by the probe thread, hence volatile. While it is true,
    /// checkConnectionLiveness starts no second probe.
    /// </summary>
    private volatile bool livenessCheckRunning;

    /// <summary>
    /// Applied with SetCommandResponseTimeout before teardown calls, so removing listeners from a
    /// server that no longer answers waits only this many seconds for each reply.
    /// </summary>
    private const int DISCONNECT_COMMAND_TIMEOUT_SECONDS = 2;
    private const int QUIT_COMMAND_TIMEOUT_SECONDS = 1;
    /// <summary>
    /// How long Stop waits, in milliseconds, for an in-flight command to finish before it closes
    /// the connection anyway.
    /// </summary>
    private const int COMMS_DRAIN_TIMEOUT_MS = 2000;

    public LiveUpdateDriver LiveUpdateDriver
    {
        get { return liveUpdateDriver; }
    }

    /// <summary>
    /// Set to true only at the end of a successful Connect, and to false by Stop and by the pause
    /// notification. While it is false, sendCommand drops commands and Update discards anything
    /// queued.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Reflects the live-update connection only; it says nothing about whether the command driver
    /// is connected.
    /// </summary>
    public bool IsLiveUpdateRunning
    {
        get { return LiveUpdateDriver.IsRunning; }
    }

    /// <summary>
    /// Unity calls Start before the first Update. Update and sendCommand both use the queues
    /// created here, so neither works before Start has run.
    /// </summary>
    protected void Start()
    {
        altResponseQueue = new AltResponseQueue();
        commandsQueue = new List<Tuple<AltTesterCommand, ICommandParams>>();
    }

    /// <summary>
    /// The per-frame pump: it starts at most one command, delivers any scheduled responses on the
    /// main thread, and may start a liveness probe.
    /// </summary>
    protected void Update()
    {
        // Commands queued just before a disconnect are thrown away here rather than kept and sent
        // after a later reconnect.
        if (!IsConnected)
        {
            commandsQueue.Clear();
        }

        if (!commsInProgress && commandsQueue.Count > 0)
        {
            // Set before the thread starts so that the next frame cannot start a second command
            // before this one finishes. runAltCommand clears the flag when it is done.
            commsInProgress = true;

            // Taking from the front keeps first-in, first-out order, so a KeyDown queued before
            // its KeyUp is also sent before it.
            Tuple<AltTesterCommand, ICommandParams> commandToSend = commandsQueue[0];
            commandsQueue.RemoveAt(0);

            // The lambda captures the local tuple, not the queue, so later changes to the queue do
            // not affect it. A background thread does not keep the process alive at exit.
            Thread newRunAltCommandThread = new Thread(() => runAltCommand(commandToSend.Item1, commandToSend.Item2))
            {
                IsBackground = true
            };
            newRunAltCommandThread.Start();
            // Locked because applicationPausedNotification walks and clears this same list.
            lock (threads)
            {
                threads.RemoveAll(thread => !thread.IsAlive);
                threads.Add(newRunAltCommandThread);
            }
        }

        // Runs the callbacks that worker threads scheduled, so UI updates happen from Update and
        // not from a worker thread.
        altResponseQueue.Cycle();
        checkConnectionLiveness();
    }

    /// <summary>
    /// The duration travels with the command, and the worker sends the key press with a count of 1.
    /// </summary>
    public void PressKey(AltKeyCode keyCode, float duration)
    {
        PressKeyParams altCommandParams = new PressKeyParams
        {
            AltKeyCode = keyCode,
            Duration = duration
        };

        sendCommand(AltTesterCommand.PressKey, altCommandParams);
    }

    /// <summary>
    /// With findElement false the worker makes no server call and only reports a null object with
    /// this duration to UiEvents.
    /// </summary>
    public void GetObjectAtCoordinate(AltVector2 coordinates, float duration, bool findElement = true)
    {
        FindObjectAtCoordinatesParams altCommandParams = new FindObjectAtCoordinatesParams
        {
            Coordinates = coordinates,
            Duration = duration,
            FindElement = findElement
        };

        sendCommand(AltTesterCommand.FindObjectAtCoordinates, altCommandParams);
    }
    /// <summary>
    /// The matching KeyUp is a separate command. If the key is Mouse0, that KeyUp also makes the
    /// worker ask the UI to refresh.
    /// </summary>
    public void KeyDown(AltKeyCode keyCode)
    {
        KeyCodeParams altCommandParams = new KeyCodeParams
        {
            AltKeyCode = keyCode
        };
        sendCommand(AltTesterCommand.KeyDown, altCommandParams);
    }

    public void KeyUp(AltKeyCode keyCode)
    {
        KeyCodeParams altCommandParams = new KeyCodeParams
        {
            AltKeyCode = keyCode
        };
        sendCommand(AltTesterCommand.KeyUp, altCommandParams);
    }

    /// <summary>
    /// The worker stores the touch id the driver returns. A second BeginTouch before EndTouch
    /// overwrites the stored id, and later moves use the newer touch.
    /// </summary>
    public void BeginTouch(AltVector2 position)
    {
        TouchParams altCommandParams = new TouchParams
        {
            MousePosition = position
        };
        sendCommand(AltTesterCommand.BeginTouch, altCommandParams);
    }
    public void MoveTouch(AltVector2 position)
    {
        TouchParams altCommandParams = new TouchParams
        {
            MousePosition = position
        };
        sendCommand(AltTesterCommand.MoveTouch, altCommandParams);
    }

    /// <summary>
    /// Ends whichever touch touchId holds. The UI is asked to refresh even if no touch was active.
    /// </summary>
    public void EndTouch()
    {
        sendCommand(AltTesterCommand.EndTouch, null);
    }

    public void MoveMouse(AltVector2 mousePosition, float duration)
    {
        MoveMouseParams altCommandParams = new MoveMouseParams
        {
            Duration = duration,
            MousePosition = mousePosition
        };

        sendCommand(AltTesterCommand.MoveMouse, altCommandParams);
    }

    /// <summary>
    /// A read-only request, so a second call while one is still last in the queue is dropped.
    /// </summary>
    public void GetLoadedScenes()
    {
        sendCommand(AltTesterCommand.GetLoadedScenes, null);
    }

    /// <summary>
    /// Connects in a fixed order: the command driver, then live update, then the version check.
    /// Only when all three succeed does it mark the controller connected and register notification
    /// listeners.
    /// </summary>
    public void Connect(string host = "localhost", int port = 13001, string appName = "__default__", string appId = "unknown", bool secure = false, GameEngine gameEngine = GameEngine.UNKNOWN)
    {
        Debug.Log(String.Format("Connecting to ip: {0}, port: {1} and appName:{2}", host, port, appName));

        // Cleared first so that a failure leaves no driver from an earlier connection in
        // altDriver.
        altDriver = null;
        var driverCreated = false;
        try
        {
            altDriver = new AltDriver(
                host, port, appName,
                false,
                60,
                "unknown",
                "unknown",
                "unknown",
                appId,
                "Desktop",
                secure
            );
            // Becomes true only once the AltDriver constructor has returned. The catch block
            // passes it on, so live update is closed whenever the driver was built, even if
            // LiveUpdateDriver.Connect itself is what threw.
            driverCreated = true;
            LiveUpdateDriver.Connect(
                host, port, 60, appName, "unknown", "unknown",
                "unknown", appId, "Desktop", secure
            );

            // Throws IncompatibleVersionException when the server's version matches no supported
            // pattern, which sends control to the catch below and tears down both connections.
            checkServerVersion(gameEngine);
        }
        catch
        {
            // A failed connect must not leak the commands driver and the live-update
            // connection opened above, or each retry leaks two more.
            closeAfterFailedConnect(driverCreated);
            throw;
        }

        // Set only after everything above succeeded. sendCommand ignores any command issued before
        // this point.
        IsConnected = true;

        // These are copied only on success, so they always describe the connection that is
        // actually open.
        AltDriverHost = host;
        AltDriverPort = port;
        AltDriverAppName = appName;
        AltDriverAppID = appId;

        // Scene load and unload notifications go to the desktop controller. An application-paused
        // notification goes to applicationPausedNotification, which marks the connection lost.
        altDriver.AddNotificationListener<AltLoadSceneNotificationResultParams>(NotificationType.LOAD_SCENE,
                AltTesterDesktopController.Instance.OnRefreshNotificationLoad, true);
        altDriver.AddNotificationListener<string>(NotificationType.UNLOAD_SCENE,
                AltTesterDesktopController.Instance.OnRefreshNotificationUnload, true);
        altDriver.AddNotificationListener<bool>(NotificationType.APPLICATION_PAUSED,
                applicationPausedNotification, true);

        Debug.Log("Successfully connected!");
    }

    /// <summary>
    /// The reply also updates instrumentedAppVersion, so the stored value can change after
    /// connecting.
    /// </summary>
    public void GetServerVersion()
    {
        sendCommand(AltTesterCommand.GetServerVersion, null);
    }

    /// <summary>
    /// A read-only request that may be collapsed with an identical one already last in the queue.
    /// </summary>
    public void GetAllScenes()
    {
        sendCommand(AltTesterCommand.GetAllScenes, null);
    }
    /// <summary>
    /// GetAllCameras is not in the read-only list, so repeated calls are all queued and each one
    /// runs.
    /// </summary>
    public void GetAllCameras()
    {
        sendCommand(AltTesterCommand.GetAllCameras, null);
    }

    /// <summary>
    /// loadSingle is passed through unchanged. The UI is told when the driver call returns.
    /// </summary>
    public void LoadScene(string value, bool loadSingle)
    {
        LoadSceneCommandParams loadSceneCommandParams = new LoadSceneCommandParams
        {
            SceneToLoad = value,
            LoadSingle = loadSingle,
        };
        sendCommand(AltTesterCommand.LoadScene, loadSceneCommandParams);
    }
    /// <summary>
    /// The UI is told once the driver's UnloadScene call returns.
    /// </summary>
    public void UnloadScene(string value)
    {
        UnloadSceneCommandParams unloadSceneCommandParams = new UnloadSceneCommandParams
        {
            SceneToUnload = value
        };
        sendCommand(AltTesterCommand.UnloadScene, unloadSceneCommandParams);

    }
    /// <summary>
    /// selectedElementID is set when the command is queued, not when it runs. A second FindElement
    /// before the first completes makes the first reply stale, and that reply is then dropped.
    /// </summary>
    public void FindElement(HierarchyElement hierarchyElement)
    {

        FindElementCommandParams findElementCommandParams = new FindElementCommandParams
        {
            ElementToFind = hierarchyElement,
        };
        selectedElementID = hierarchyElement.Id;
        sendCommand(AltTesterCommand.FindElement, findElementCommandParams);
    }

    /// <summary>
    /// The swipe runs on the worker thread, so Update waits for it to finish before it starts the
    /// next command.
    /// </summary>
    public void Swipe(AltVector2 coordinateActionStarted, AltVector2 coordinateActionEnded, float duration)
    {
        SwipeCommandParams swipeCommandParams = new SwipeCommandParams
        {
            CoordinateActionStarted = coordinateActionStarted,
            CoordinateActionEnded = coordinateActionEnded,
            Duration = duration
        };
        sendCommand(AltTesterCommand.Swipe, swipeCommandParams);
    }

    /// <summary>
    /// Rate-limited to one probe every LIVENESS_CHECK_INTERVAL seconds, with at most one probe
    /// thread at a time. The check runs off the main thread, and only its verdict comes back
    /// through altResponseQueue.
    /// </summary>
    private void checkConnectionLiveness()
    {
        if (!IsConnected || livenessCheckRunning || Time.unscaledTime < nextLivenessCheck)
        {
            return;
        }

        // Scheduled before the thread starts, so the next probe is timed from when this one began
        // and not from when it finished.
        nextLivenessCheck = Time.unscaledTime + LIVENESS_CHECK_INTERVAL;
        livenessCheckRunning = true;

        new Thread(() =>
        {
            try
            {
                // Rechecked on the probe thread because a disconnect may have happened between
                // scheduling and running.
                if (!IsConnected || LiveUpdateDriver == null || LiveUpdateDriver.IsAlive)
                {
                    return;
                }

                // The server stopped answering: treat it as gone rather than sit connected until the next command.
                Debug.LogWarning("The server stopped answering. Treating the connection as lost.");
                // Checked again inside the callback, since Stop or a pause may have disconnected
                // in the meantime. Without that check, OnDisconnect could be reported twice.
                altResponseQueue.ScheduleResponse(new SendResponse(() =>
                {
                    if (IsConnected)
                    {
                        AltTesterDesktopController.Instance.OnDisconnect(ConnectionLostReason.AltServerAborted);
                    }
                }));
            }
            finally
            {
                // In finally so that a probe which throws still lets the next interval start a new
                // one.
                livenessCheckRunning = false;
            }
        })
        { IsBackground = true }.Start();
    }

    /// <summary>
    /// The timeout is shortened before removing listeners, so each removal against a server that is
    /// not answering waits at most DISCONNECT_COMMAND_TIMEOUT_SECONDS. Stop comes last.
    /// </summary>
    private void shutDownDriver(AltDriver driver)
    {
        driver.SetCommandResponseTimeout(DISCONNECT_COMMAND_TIMEOUT_SECONDS);
        removeNotifications(driver);
        driver.Stop();
    }

    /// <summary>
    /// Blocks the calling thread, polling every 10 ms, for up to COMMS_DRAIN_TIMEOUT_MS. For
    /// example, a command that finishes after 350 ms ends the wait after about 35 polls.
    /// </summary>
    private void waitForCommsToDrain()
    {
        System.Diagnostics.Stopwatch waited = System.Diagnostics.Stopwatch.StartNew();

        while (commsInProgress && waited.ElapsedMilliseconds < COMMS_DRAIN_TIMEOUT_MS)
        {
            Thread.Sleep(10);
        }

        // If the wait timed out, the connection is closed while the command is still running. Its
        // worker may then fail, and that failure goes through the usual retry logic.
        if (commsInProgress)
        {
            Debug.LogWarning("A command was still in flight after " +
                COMMS_DRAIN_TIMEOUT_MS + "ms; disconnecting without waiting for it.");
        }
    }

    /// <summary>
    /// Marks the controller disconnected at once, then closes the driver and live update on
    /// background threads so that the caller does not wait for network teardown. altDriver keeps
    /// its reference.
    /// </summary>
    public void Stop(ConnectionLostReason reason)
    {
        // Cleared first so that sendCommand starts dropping commands and Update clears the queue
        // on its next frame.
        IsConnected = false;

        if (altDriver != null)
        {
            switch (reason)
            {
                // Nothing is closed in this case; only IsConnected changes.
                case ConnectionLostReason.AltTesterDesktopDestroyed:
                    break;
                case ConnectionLostReason.AltServerAborted:
                case ConnectionLostReason.UserDisconnect:
                case ConnectionLostReason.Other:
                    // When Stop is called from runAltCommand, commsInProgress has already been
                    // cleared, so this returns at once instead of the worker waiting on itself.
                    waitForCommsToDrain();
                    // The driver is copied into a local so that the thread stops this driver even
                    // if a later Connect replaces altDriver.
                    AltDriver instrumentedApplication = altDriver;
                    Thread shutDownThread = new Thread(() => shutDownDriver(instrumentedApplication)) { IsBackground = true };
                    shutDownThread.Start();

                    // Live update is closed on its own thread so that a slow close cannot delay
                    // the driver's shutdown, and the reverse.
                    Thread liveUpdateThread = new Thread(() =>
                    {
                        LiveUpdateDriver.Close();
                    })
                    { IsBackground = true };
                    liveUpdateThread.Start();


                    break;
                // Unlike the cases above, this stops the driver directly, without shortening its
                // timeout or removing its notification listeners.
                case ConnectionLostReason.GameInBackground:
                    waitForCommsToDrain();
                    AltDriver driver = altDriver;
                    Thread disconnectThread = new Thread(() => driver.Stop()) { IsBackground = true };
                    disconnectThread.Start();

                    Thread liveUpdateThread2 = new Thread(() =>
                    {
                        LiveUpdateDriver.Close();
                    })
                    { IsBackground = true };
                    liveUpdateThread2.Start();
                    break;

                // Any ConnectionLostReason not listed above throws, but only when a driver exists.
                default:
                    throw new Exception("Invalid ConnectionLostReason " + reason.ToString());
            }
        }
    }
    public void GetAllElements()
    {
        sendCommand(AltTesterCommand.GetAllElements, null);
    }

    /// <summary>
    /// A read-only request, so consecutive duplicates collapse into the one already queued.
    /// </summary>
    public void GetScreenshot(AltVector2 vector2, int quality)
    {
        GetScreenshotCommandParams getScreenshotCommandParams = new GetScreenshotCommandParams
        {
            Vector = vector2,
            Quality = quality
        };
        sendCommand(AltTesterCommand.GetScreenshot, getScreenshotCommandParams);
    }

    /// <summary>
    /// Besides the screenshot, the worker also fetches the whole scene hierarchy, and the UI
    /// receives the image, the selected object and the hierarchy in a single callback.
    /// </summary>
    public void GetScreenshotCoordinatesHighlight(AltVector2 coordinates, AltColor highlightColor, float highlightWidth, AltVector2 vector2, int quality)
    {
        GetScreenshotCoordinatesHighlightParams getScreenshotCoordinatesHighlightParams = new GetScreenshotCoordinatesHighlightParams
        {
            Coordinates = coordinates,
            HighlightColor = highlightColor,
            HighlightWidth = highlightWidth,
            Vector2 = vector2,
            Quality = quality
        };
        sendCommand(AltTesterCommand.GetScreenshotCoordinatesHighlight, getScreenshotCoordinatesHighlightParams);
    }

    /// <summary>
    /// Highlights by object id rather than by coordinates. The reply goes to the same screenshot
    /// handler as a plain screenshot.
    /// </summary>
    public void GetScreenshotIdHighlight(int id, AltColor highlightColor, float highlightWidth, AltVector2 vector2, int quality)
    {
        GetScreenshotIdHighlightParams getScreenshotIdHighlightParams = new GetScreenshotIdHighlightParams
        {
            Id = id,
            HighlightColor = highlightColor,
            HighlightWidth = highlightWidth,
            Vector2 = vector2,
            Quality = quality
        };
        sendCommand(AltTesterCommand.GetScreenshotIdHighlight, getScreenshotIdHighlightParams);
    }

    /// <summary>
    /// The query runs through the AltObject itself, not through altDriver.
    /// </summary>
    public void GetAllComponentsForObject(AltObject altObject)
    {
        GetAllComponentsForObjectCommandParams getAllComponentsForObjectCommandParams = new GetAllComponentsForObjectCommandParams
        {
            AltObject = altObject
        };
        sendCommand(AltTesterCommand.GetAllComponentsForObject, getAllComponentsForObjectCommandParams);
    }

    /// <summary>
    /// One parameter type serves both commands, and getProperties only chooses which command is
    /// queued. Alternating fields and properties requests are therefore never collapsed.
    /// </summary>
    public void GetAllPropertiesOrFields(AltObject selectedAltObject, AltComponent selectedAltComponent, bool getProperties)
    {
        GetAllPropertiesOrFieldsCommandParams getAllPropertiesOrFieldsCommandParams = new GetAllPropertiesOrFieldsCommandParams
        {
            AltComponent = selectedAltComponent,
            AltObject = selectedAltObject
        };

        AltTesterCommand command = getProperties == true ? AltTesterCommand.GetAllProperties : AltTesterCommand.GetAllFields;
        sendCommand(command, getAllPropertiesOrFieldsCommandParams);
    }

    /// <summary>
    /// Reuses the components parameter type, since only the object is needed.
    /// </summary>
    public void GetAllUIToolkitProperties(AltObject selectedAltObject)
    {
        GetAllComponentsForObjectCommandParams getAllComponentsForObjectCommandParams = new GetAllComponentsForObjectCommandParams
        {
            AltObject = selectedAltObject
        };
        sendCommand(AltTesterCommand.GetAllUIToolkitProperties, getAllComponentsForObjectCommandParams);
    }

    public void GetAllMethods(AltObject selectedAltObject, AltComponent selectedAltComponent)
    {
        GetAllMethodsCommandParams getAllMethodsCommandParams = new GetAllMethodsCommandParams
        {
            AltComponent = selectedAltComponent,
            AltObject = selectedAltObject
        };
        sendCommand(AltTesterCommand.GetAllMethods, getAllMethodsCommandParams);
    }
    /// <summary>
    /// Also reuses the components parameter type. The worker reads an altID property and reports a
    /// readable message instead if the read fails.
    /// </summary>
    public void GetAltIdForObject(AltObject altObject)
    {
        GetAllComponentsForObjectCommandParams getAltIDCommandParams = new GetAllComponentsForObjectCommandParams
        {
            AltObject = altObject
        };
        sendCommand(AltTesterCommand.GetAltId, getAltIDCommandParams);
    }


    /// <summary>
    /// Because the value lives in a field, queued commands share it. SetTimeScale(0.5) followed by
    /// SetTimeScale(2) before either runs sends 2 twice, since SetTimeScale is not in the read-only
    /// list and both calls are queued.
    /// </summary>
    public void SetTimeScale(float timeScale)
    {
        this.timeScale = timeScale;
        sendCommand(AltTesterCommand.SetTimeScale, null);
    }

    /// <summary>
    /// parent is not used for the lookup; it is handed back with the value so the UI knows where to
    /// show it.
    /// </summary>
    public void GetPropertyValue(string propertyPath, AltObject selectedAltObject, AltComponent selectedAltComponent, FieldElement parent)
    {
        GetPropertyInfoCommandParams getPropertyInfoCommandParams = new GetPropertyInfoCommandParams
        {
            AltObject = selectedAltObject,
            PropertyPath = propertyPath,
            AltComponent = selectedAltComponent,
            Parent = parent,
        };

        sendCommand(AltTesterCommand.GetPropertyInfo, getPropertyInfoCommandParams);
    }

    /// <summary>
    /// The worker searches without a camera name, and any failure is reported through
    /// OnGetMatchingElementsError instead of being retried.
    /// </summary>
    public void GetMatchingElements(By selector, string value)
    {
        GetMatchingElementsCommandParams getMatchingElementsCommandParams = new GetMatchingElementsCommandParams
        {
            Selector = selector,
            Value = value
        };
        sendCommand(AltTesterCommand.GetMatchingElements, getMatchingElementsCommandParams);
    }

    /// <summary>
    /// Unity calls this on quit. Teardown uses the shorter quit timeout, and the blocking Stop and
    /// Close calls run on background threads with every exception swallowed, so quitting never
    /// waits on them.
    /// </summary>
    private void OnApplicationQuit()
    {
        AltDriver toClose = altDriver;

        if (toClose == null)
        {
            return;
        }

        toClose.SetCommandResponseTimeout(QUIT_COMMAND_TIMEOUT_SECONDS);
        // Listeners are removed on the calling thread, before the stop threads start, so no
        // notification callback runs into a closing driver.
        removeNotifications(toClose);

        // Copied into a local so that the close thread uses this instance.
        LiveUpdateDriver liveUpdate = LiveUpdateDriver;

        new Thread(() => { try { toClose.Stop(); } catch { } }) { IsBackground = true }.Start();
        new Thread(() => { try { liveUpdate?.Close(); } catch { } }) { IsBackground = true }.Start();
    }

    // A connect that throws leaves whatever it had opened behind: the commands driver if it was
    // built, and the live-update connection, if Connect had already brought it up.
    private void closeAfterFailedConnect(bool closeLiveUpdate)
    {
        // altDriver is cleared before Stop, so no other code picks up the driver that failed to
        // connect.
        AltDriver created = altDriver;
        altDriver = null;

        try
        {
            created?.Stop();
        }
        catch (Exception stopException)
        {
            // The server may be exactly what made the connect fail, in which case there is nothing
            // to stop - but leave a trace, so a connection left half open is not an unexplained one.
            Debug.LogWarning("Could not close the driver after a failed connect: " + stopException.Message);
        }

        // Live update is closed only when the driver had been created; otherwise Connect failed
        // before reaching it.
        if (!closeLiveUpdate)
        {
            return;
        }

        try
        {
            LiveUpdateDriver.Close();
        }
        catch (Exception liveUpdateException)
        {
            Debug.LogWarning("Could not close live update after a failed connect: " + liveUpdateException.Message);
        }
    }

    /// <summary>
    /// Removal failures with AltException are ignored, so teardown goes on even when the server has
    /// already gone.
    /// </summary>
    private void removeNotifications(AltDriver driver)
    {
        try
        {
            driver?.RemoveNotificationListener(NotificationType.LOAD_SCENE);
            driver?.RemoveNotificationListener(NotificationType.UNLOAD_SCENE);
            driver?.RemoveNotificationListener(NotificationType.APPLICATION_PAUSED);
        }
        catch (AltException)
        {

        }
    }
    /// <summary>
    /// A command is dropped when the controller is disconnected, or when the same command is
    /// already last in the queue and is read-only. For example, two GetScreenshot calls before
    /// Update takes the first leave one queued, with the first call's parameters; two KeyDown calls
    /// both stay queued.
    /// </summary>
    private void sendCommand(AltTesterCommand command, ICommandParams commandParams = null)
    {
        if (IsConnected)
        {
            if (isCommandQueueEmpty())
            {
                commandsQueue.Add(Tuple.Create(command, commandParams));
            }
            else if (!isCommandSameAsPreviousCommand(command))
            {
                commandsQueue.Add(Tuple.Create(command, commandParams));
            }
            else if (!isCommandAnGetOperation(command))
            {
                commandsQueue.Add(Tuple.Create(command, commandParams));
            }
        }
    }

    private bool isCommandAnGetOperation(AltTesterCommand command)
    {
        return GET_OPERATIONS_LIST.Exists(operation => operation.Equals(command));
    }

    /// <summary>
    /// Reads the last element, so it is only called after isCommandQueueEmpty has returned false.
    /// </summary>
    private bool isCommandSameAsPreviousCommand(AltTesterCommand command)
    {
        return commandsQueue[commandsQueue.Count - 1].Item1.Equals(command);
    }

    private bool isCommandQueueEmpty()
    {
        return commandsQueue.Count == 0;
    }

    /// <summary>
    /// Runs on a worker thread. It makes the driver call for one command, schedules the UI callback
    /// and handles failures by retrying, escalating or deciding to disconnect. retryCommandCounter
    /// counts the attempts already made.
    /// </summary>
    private void runAltCommand(AltTesterCommand commandToSend, ICommandParams commandParams, int retryCommandCounter = 0)
    {
        Debug.Log("Sending command: " + commandToSend.ToString());

        // The disconnect is deferred to the end so that Stop runs after commsInProgress has been
        // cleared.
        ConnectionLostReason? disconnectReason = null;

        try
        {
            switch (commandToSend)
            {
                case AltTesterCommand.GetAllScenes:
                    var scenes = altDriver.GetAllScenes();
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAllScenesResponse(scenes)));
                    break;

                case AltTesterCommand.GetAllCameras:
                    var cameras = altDriver.GetAllActiveCameras();
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAllCamerasResponse(cameras)));
                    break;

                case AltTesterCommand.GetScreenshot:
                    // Each case casts commandParams to its own parameter type. A mismatch throws
                    // InvalidCastException, which goes through the retry path below like any other
                    // failure.
                    GetScreenshotCommandParams getScreenshotCommandParams = (GetScreenshotCommandParams)commandParams;
                    AltTextureInformation textureInfo = altDriver.GetScreenshot(getScreenshotCommandParams.Vector, getScreenshotCommandParams.Quality);
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetScreenshotResponse(textureInfo)));
                    break;

                case AltTesterCommand.GetScreenshotIdHighlight:
                    GetScreenshotIdHighlightParams getScreenshotIdHighlightParams = (GetScreenshotIdHighlightParams)commandParams;
                    textureInfo = altDriver.GetScreenshot(
                        getScreenshotIdHighlightParams.Id,
                        getScreenshotIdHighlightParams.HighlightColor,
                        getScreenshotIdHighlightParams.HighlightWidth,
                        getScreenshotIdHighlightParams.Vector2,
                        getScreenshotIdHighlightParams.Quality
                    );
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetScreenshotResponse(textureInfo)));

                    break;

                case AltTesterCommand.GetScreenshotCoordinatesHighlight:
                    GetScreenshotCoordinatesHighlightParams getScreenshotCoordinatesHighlightParams = (GetScreenshotCoordinatesHighlightParams)commandParams;
                    textureInfo = altDriver.GetScreenshot(
                        getScreenshotCoordinatesHighlightParams.Coordinates,
                        getScreenshotCoordinatesHighlightParams.HighlightColor,
                        getScreenshotCoordinatesHighlightParams.HighlightWidth,
                        out AltObject selectedObject,
                        getScreenshotCoordinatesHighlightParams.Vector2,
                        getScreenshotCoordinatesHighlightParams.Quality

                    );
                    // Fetched after the screenshot so that the hierarchy shown with the selected
                    // object is current.
                    List<AltObjectLight> altobjects = altDriver.GetAllLoadedScenesAndObjects(!AltTesterDesktopController.Instance.SettingsData.ShowDisabledObjects);

                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetScreenshotFromCoordinatesResponse(textureInfo, selectedObject, altobjects)));

                    break;
                case AltTesterCommand.LoadScene:
                    LoadSceneCommandParams loadSceneCommandParams = (LoadSceneCommandParams)commandParams;
                    altDriver.LoadScene(loadSceneCommandParams.SceneToLoad, loadSceneCommandParams.LoadSingle);
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnLoadSceneResponse()));
                    break;

                case AltTesterCommand.UnloadScene:
                    UnloadSceneCommandParams unloadSceneCommandParams = (UnloadSceneCommandParams)commandParams;
                    altDriver.UnloadScene(unloadSceneCommandParams.SceneToUnload);
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnUnloadSceneResponse()));
                    break;

                case AltTesterCommand.FindElement:
                    FindElementCommandParams findElementCommandParams = (FindElementCommandParams)commandParams;
                    // The text "No Camera Available" is replaced by an empty camera name.
                    string camera = SelectedCamera == "No Camera Available" ? "" : SelectedCamera;

                    try
                    {
                        // UI Toolkit elements are looked up by TransformId and all others by Id,
                        // and the same choice picks which id of the found object is compared
                        // below.
                        AltObject foundObject = altDriver.FindObject(
                            By.TRANSFORM_ID,
                            findElementCommandParams.ElementToFind.IsUiToolkit ? findElementCommandParams.ElementToFind.TransformId.ToString() : findElementCommandParams.ElementToFind.Id.ToString(),
                            By.PATH,
                            camera,
                            !AltTesterDesktopController.Instance.SettingsData.ShowDisabledObjects
                            );

                        int foundObjectId = findElementCommandParams.ElementToFind.IsUiToolkit ? foundObject.transformId : foundObject.id;
                        // If the user selected another element while this lookup ran, the reply is
                        // stale and is not sent to the UI.
                        if (selectedElementID == foundObjectId)
                            altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnFindElementResponse(foundObject)));
                    }
                    catch (NotFoundException)
                    {
                        // The UI is cleared and refreshed, and the command counts as a success.
                        altResponseQueue.ScheduleResponse(new SendResponse(() =>
                        {
                            AltTesterDesktopController.Instance.OnFindElementResponse(null);
                            AltTesterDesktopController.Instance.OnRefresh();
                        }));
                    }
                    catch (AltCameraNotFoundException e)
                    {
                        altResponseQueue.ScheduleResponse(new SendResponse(() =>
                        {
                            AltTesterDesktopController.Instance.OnFindElementResponse(null);
                            AltTesterDesktopController.Instance.OnRefresh();
                        }));
                        // After clearing the UI, the exception is thrown again into the outer
                        // catch, which retries the command or escalates.
                        throw new AltCameraNotFoundException(e.Message);

                    }
                    break;
                case AltTesterCommand.GetMatchingElements:
                    GetMatchingElementsCommandParams getMatchingElementsCommandParams = (GetMatchingElementsCommandParams)commandParams;

                    try
                    {
                        // Every exception is reported to the UI here, so this command never
                        // reaches the retry logic.
                        List<AltObject> matchingAltObjects = altDriver.FindObjects(
                            getMatchingElementsCommandParams.Selector,
                            getMatchingElementsCommandParams.Value,
                            By.PATH,
                            "",
                            !AltTesterDesktopController.Instance.SettingsData.ShowDisabledObjects
                        );
                        altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetMatchingElementsResponse(matchingAltObjects)));
                    }
                    catch (System.Exception ex)
                    {
                        altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetMatchingElementsError(ex)));
                    }
                    break;

                case AltTesterCommand.GetAllElements:
                    var altObjects = altDriver.GetAllLoadedScenesAndObjects(!AltTesterDesktopController.Instance.SettingsData.ShowDisabledObjects);
                    print("OnGetAllElementsResponse response received! Response has " + altObjects.Count + " objects.");
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAllElementsResponse(altObjects)));
                    break;

                case AltTesterCommand.GetAllComponentsForObject:
                    GetAllComponentsForObjectCommandParams getAllComponentsForObjectCommandParams = (GetAllComponentsForObjectCommandParams)commandParams;
                    // The components are queried through the AltObject passed in, and no altDriver
                    // call is made.
                    List<AltComponent> altComponents = getAllComponentsForObjectCommandParams.AltObject.GetAllComponents();
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAllComponentsForObjectResponse(altComponents)));
                    break;

                case AltTesterCommand.GetAllFields:
                    GetAllPropertiesOrFieldsCommandParams getAllPropertiesOrFieldsCommandParams = (GetAllPropertiesOrFieldsCommandParams)commandParams;
                    AltObject selectedAltObject = getAllPropertiesOrFieldsCommandParams.AltObject;
                    AltComponent altComponent = getAllPropertiesOrFieldsCommandParams.AltComponent;

                    // Class fields and inherited fields are fetched separately and delivered
                    // together with the component, so the UI can list them apart.
                    List<AltProperty> altClassFields = selectedAltObject.GetAllFields(altComponent, AltFieldsSelections.ClassFields);
                    List<AltProperty> altInheritedFields = selectedAltObject.GetAllFields(altComponent, AltFieldsSelections.InheritedFields);
                    print("GetAllFields response received! Received " + (altClassFields.Count + altInheritedFields.Count) + " fields for " + altComponent.componentName);
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAllFieldsResponse(altClassFields, altInheritedFields, altComponent)));
                    break;

                case AltTesterCommand.GetAllProperties:
                    GetAllPropertiesOrFieldsCommandParams getAllPropertiesOrFieldsCommandParamsProp = (GetAllPropertiesOrFieldsCommandParams)commandParams;
                    AltObject selectedAltObjectProp = getAllPropertiesOrFieldsCommandParamsProp.AltObject;
                    AltComponent altComponentProp = getAllPropertiesOrFieldsCommandParamsProp.AltComponent;

                    // Same pattern as fields: class and inherited properties are fetched with two
                    // calls and delivered together.
                    List<AltProperty> altClassProperties = selectedAltObjectProp.GetAllProperties(altComponentProp, AltPropertiesSelections.ClassProperties);
                    List<AltProperty> altInheritedProperties = selectedAltObjectProp.GetAllProperties(altComponentProp, AltPropertiesSelections.InheritedProperties);
                    print("GetAllProperties response received! Received " + (altClassProperties.Count + altInheritedProperties.Count) + " fields for " + altComponentProp.componentName);
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAllPropertiesResponse(altClassProperties, altInheritedProperties, altComponentProp)));
                    break;

                case AltTesterCommand.GetAllMethods:
                    GetAllMethodsCommandParams getAllMethodsCommandParams = (GetAllMethodsCommandParams)commandParams;

                    List<string> classAltMethods = getAllMethodsCommandParams.AltObject.GetAllMethods(getAllMethodsCommandParams.AltComponent, AltMethodSelection.ClassMethods);
                    List<string> inheritedAltMethods = getAllMethodsCommandParams.AltObject.GetAllMethods(getAllMethodsCommandParams.AltComponent, AltMethodSelection.InheritedMethods);
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAllMethodsResponse(classAltMethods, inheritedAltMethods)));
                    break;

                case AltTesterCommand.GetAllUIToolkitProperties:
                    // On any exception, properties stays null and the UI still receives a reply.
                    Dictionary<string, object> properties = null;
                    try
                    {
                        GetAllComponentsForObjectCommandParams getAllUIToolkitPropertiesParams = (GetAllComponentsForObjectCommandParams)commandParams;
                        AltObject objUIToolkit = getAllUIToolkitPropertiesParams.AltObject;
                        properties = objUIToolkit.GetAllVisualElementProperties();
                    }
                    catch (Exception) { }

                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAllUIToolkitPropertiesResponse(properties)));

                    break;
                case AltTesterCommand.Swipe:
                    SwipeCommandParams swipeCommandParams = (SwipeCommandParams)commandParams;
                    altDriver.Swipe(swipeCommandParams.CoordinateActionStarted, swipeCommandParams.CoordinateActionEnded, swipeCommandParams.Duration, true);
                    break;

                case AltTesterCommand.SetTimeScale:
                    // Reads the shared field at this moment, so a SetTimeScale call made after
                    // this command was queued is the value that gets sent.
                    altDriver.SetTimeScale(timeScale);
                    break;

                case AltTesterCommand.GetLoadedScenes:

                    var loadedScenes = altDriver.GetAllLoadedScenes();
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAllLoadedScenes(loadedScenes)));
                    break;

                case AltTesterCommand.PressKey:
                    PressKeyParams pressKeyParams = (PressKeyParams)commandParams;
                    altDriver.PressKey(pressKeyParams.AltKeyCode, 1, pressKeyParams.Duration, true);
                    break;

                case AltTesterCommand.MoveMouse:
                    MoveMouseParams moveMouseParams = (MoveMouseParams)commandParams;
                    altDriver.MoveMouse(moveMouseParams.MousePosition, moveMouseParams.Duration, true);
                    break;

                case AltTesterCommand.GetPropertyInfo:
                    GetPropertyInfoCommandParams getPropertyInfoParams = (GetPropertyInfoCommandParams)commandParams;
                    // Any failure leaves the value null. Only a missing property and the driver's
                    // null-reference error are logged.
                    JToken propertyValue = null;

                    try
                    {
                        propertyValue = getPropertyInfoParams.AltObject.GetComponentProperty<JToken>(getPropertyInfoParams.AltComponent.componentName, getPropertyInfoParams.PropertyPath, getPropertyInfoParams.AltComponent.assemblyName, 1);
                    }
                    catch (PropertyNotFoundException)
                    {
                        Debug.LogWarning("Cannot get the following property: " + getPropertyInfoParams.PropertyPath);

                    }
                    catch (AltTester.AltTesterSDK.Driver.NullReferenceException)
                    {
                        Debug.LogWarning("Cannot get the following property: " + getPropertyInfoParams.PropertyPath);

                    }
                    catch (Exception)
                    {
                        propertyValue = null;
                    }
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetPropertyResponse(propertyValue, getPropertyInfoParams.Parent)));
                    break;
                case AltTesterCommand.GetAltId:
                    GetAllComponentsForObjectCommandParams getAltIDParams = (GetAllComponentsForObjectCommandParams)commandParams;
                    AltObject selectedAltObj = getAltIDParams.AltObject;
                    // On failure, altID holds a readable message instead of an id. A destroyed
                    // object gets its own message, and every other failure gets the no-AltID text.
                    string altID = null;

                    try
                    {
                        altID = selectedAltObj.GetComponentProperty<string>(
                            "AltTester.AltTesterUnitySDK.AltId",
                            "altID",
                            "AltTester.AltTesterUnitySDK",
                            2
                        );
                    }
                    catch (NotFoundException)
                    {
                        altID = "Object was destroyed before requesting for altID";
                    }
                    catch (ComponentNotFoundException)
                    {
                        altID = "No AltID attached to this object";
                        Debug.LogWarning("Cannot get the following property: altID");
                    }
                    catch (AltTester.AltTesterSDK.Driver.NullReferenceException)
                    {
                        altID = "No AltID attached to this object";
                        Debug.LogWarning("Cannot get the following property: altID");
                    }
                    catch (Exception)
                    {
                        altID = "No AltID attached to this object";
                        Debug.LogWarning("Cannot get the following property: altID");
                    }
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetAltIDResponse(altID)));
                    break;

                case AltTesterCommand.GetServerVersion:
                    // Overwrites the version stored during Connect.
                    instrumentedAppVersion = new AltGetServerVersion(altDriver.CommunicationHandler).Execute();
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetServerVersionResponse(instrumentedAppVersion)));
                    break;

                case AltTesterCommand.KeyDown:
                    KeyCodeParams keyDownParams = (KeyCodeParams)commandParams;
                    altDriver.KeyDown(keyDownParams.AltKeyCode, 1);
                    break;

                case AltTesterCommand.KeyUp:
                    KeyCodeParams keyUpParams = (KeyCodeParams)commandParams;
                    altDriver.KeyUp(keyUpParams.AltKeyCode);
                    // Releasing Mouse0 may have changed the scene, so the UI is asked to refresh.
                    if (keyUpParams.AltKeyCode == AltKeyCode.Mouse0)
                    {
                        altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnRefresh()));
                    }
                    break;

                case AltTesterCommand.BeginTouch:
                    TouchParams beginTouchParams = (TouchParams)commandParams;
                    // The returned id is kept for MoveTouch and EndTouch. Commands run one at a
                    // time, so only one worker writes this field at a time.
                    touchId = altDriver.BeginTouch(beginTouchParams.MousePosition);
                    break;

                case AltTesterCommand.MoveTouch:
                    TouchParams moveTouchParams = (TouchParams)commandParams;
                    // A move with no touch in progress is ignored.
                    if (touchId >= 0)
                        altDriver.MoveTouch(touchId, moveTouchParams.MousePosition);
                    break;

                case AltTesterCommand.EndTouch:
                    if (touchId >= 0)
                    {
                        altDriver.EndTouch(touchId);
                        // Reset so that a repeated EndTouch does nothing until the next
                        // BeginTouch.
                        touchId = -1;
                    }
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnRefresh()));
                    break;
                case AltTesterCommand.FindObjectAtCoordinates:
                    FindObjectAtCoordinatesParams findObjectAtCoordinatesParams = (FindObjectAtCoordinatesParams)commandParams;
                    // The hierarchy is fetched along with the object at the coordinates so that
                    // the UI can place the object within it.
                    if (findObjectAtCoordinatesParams.FindElement)
                    {
                        var objects = altDriver.GetAllLoadedScenesAndObjects(!AltTesterDesktopController.Instance.SettingsData.ShowDisabledObjects);
                        var altObject = altDriver.FindObjectAtCoordinates(findObjectAtCoordinatesParams.Coordinates);
                        altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnFindObjectAtCoordinatesResponse(altObject, findObjectAtCoordinatesParams.Duration, objects)));

                    }
                    else
                    {
                        altResponseQueue.ScheduleResponse(new SendResponse(() => UiEvents.Instance.OnFindObjectAtCoordinates(null, findObjectAtCoordinatesParams.Duration)));
                    }
                    break;
                case AltTesterCommand.GetText:
                    // If GetText throws, the UI receives an empty text and isTextFound is false.
                    string text = "";
                    bool isTextFound = false;
                    GetTextParams getTextParams = (GetTextParams)commandParams;
                    try
                    {
                        text = getTextParams.AltObject.GetText();
                        isTextFound = true;
                    }
                    catch (System.Exception)
                    {

                    }
                    altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnGetTextResponse(isTextFound, text)));
                    break;

                case AltTesterCommand.SetText:
                    SetTextParams setTextParams = (SetTextParams)commandParams;
                    // No response is scheduled, so the UI hears nothing once the text is set.
                    setTextParams.AltObject.SetText(setTextParams.Text, true);
                    break;
            }
            // Logged only when the switch completed without an exception escaping.
            Debug.Log(commandToSend.ToString() + " sent.");
        }
        catch (System.Exception e)
        {
            // A connection aborted on the host side disconnects at once, without retrying.
            if (e is System.Net.Sockets.SocketException && e.Message.Contains("An established connection was aborted by the software in your host machine."))
            {
                Debug.Log("Tried to send command: " + commandToSend.ToString() + " but got exception.");
                Debug.LogException(e);
                disconnectReason = ConnectionLostReason.AltServerAborted;
            }
            else if (retryCommandCounter < 2)
            {
                // The retry runs at once, on the same worker thread. A command that keeps failing
                // makes three attempts in all, with counters 0, 1 and 2, before the checks below
                // apply.
                retryMethod(commandToSend, commandParams, retryCommandCounter, e);
            }
            else
            {
                Debug.Log("Tried to send command: " + commandToSend.ToString() + " but got exception.");
                Debug.LogException(e);

                // After the retries, socket errors and a failed GetAllElements end the connection,
                // with the reason taken from the exception text.
                if (e is System.Net.Sockets.SocketException || commandToSend == AltTesterCommand.GetAllElements)
                {
                    if (e.Message.Contains("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed " +
                    "because connected host has failed to respond.") || e.Message.Contains("Operation on non-blocking socket would block") ||
                    e.Message.Contains("The current state of the connection is not Open.") || e.Message.Contains("Driver disconnected")
                    )
                    {
                        // These messages mean timeouts or a connection that is no longer open, so
                        // they are reported as GameInBackground. Any other message is reported as
                        // Other.
                        disconnectReason = ConnectionLostReason.GameInBackground;
                    }
                    else
                    {
                        disconnectReason = ConnectionLostReason.Other;
                    }
                }
                else
                {
                    // Other failures run a follow-up command on this same thread: Sync after a
                    // message id or format error, GetAllElements otherwise. For example, if
                    // GetAllFields fails three times, GetAllElements runs, and if that also fails
                    // three times it ends in a disconnect.
                    if (commandToSend != AltTesterCommand.Sync && (e is AltRecvallMessageIdException || e is AltRecvallMessageFormatException))
                        runAltCommand(AltTesterCommand.Sync, null);
                    else
                        runAltCommand(AltTesterCommand.GetAllElements, null);
                }
            }
        }

        // Cleared before Stop, because Stop waits for this flag to clear and would otherwise wait
        // its full timeout on this very thread.
        commsInProgress = false;

        if (disconnectReason != null)
        {
            Stop((ConnectionLostReason)disconnectReason);
            // The UI is told after Stop has started the teardown.
            altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnDisconnect((ConnectionLostReason)disconnectReason)));
        }
    }

    /// <summary>
    /// The counter is logged before it is incremented. The first retry of a failing command
    /// therefore logs "Retry #0" and runs with a counter of 1.
    /// </summary>
    private void retryMethod(AltTesterCommand commandToSend, ICommandParams commandParams, int retryCommandCounter, Exception e)
    {
        Debug.LogError("Tried to send command: " + commandToSend.ToString() + " but got exception " + e.Message + e.StackTrace);

        Debug.Log("Retry #" + retryCommandCounter + ": " + commandToSend.ToString());
        retryCommandCounter++;
        runAltCommand(commandToSend, commandParams, retryCommandCounter);
    }

    /// <summary>
    /// Splits on dots, and a missing part becomes an empty string. For example, "3" gives a major
    /// of "3" and an empty minor.
    /// </summary>
    private void splitVersion(string version, out string major, out string minor)
    {
        var pieces = version.Split(new string[] { "." }, StringSplitOptions.None);
        major = pieces[0];
        minor = pieces.Length > 1 ? pieces[1] : string.Empty;
    }
    /// <summary>
    /// With a patch part as well. For example, "2.2.1" gives "2", "2" and "1".
    /// </summary>
    private void splitVersion(string version, out string major, out string minor, out string patch)
    {
        var pieces = version.Split(new string[] { "." }, StringSplitOptions.None);
        major = pieces[0];
        minor = pieces.Length > 1 ? pieces[1] : string.Empty;
        patch = pieces.Length > 2 ? pieces[2] : string.Empty;
    }

    /// <summary>
    /// Gets the server version, falls back to a label when the server cannot answer, and throws
    /// IncompatibleVersionException if the result matches no supported pattern.
    /// </summary>
    private void checkServerVersion(GameEngine gameEngine)
    {
        try
        {
            instrumentedAppVersion = new AltGetServerVersion(altDriver.CommunicationHandler).Execute();
        }
        catch (UnknownErrorException)
        {
            // Servers that fail the version command in these ways get a label instead of a number.
            // The label then goes through the same pattern check as a real version.
            instrumentedAppVersion = "<=1.5.3";
        }
        catch (AltRecvallMessageFormatException)
        {
            instrumentedAppVersion = "<=1.5.7";
        }

        // The check uses the general supported list, but the error message suggests a version from
        // the list for the given game engine.
        var supportedVersionsPatterns = splitVersionList(SubscriptionController.SupportedSdkVersion);
        if (!IsVersionAllowed(instrumentedAppVersion, supportedVersionsPatterns))
        {
            string newestVersion = GetNewestVersion(splitVersionList(SubscriptionController.SupportedSdkVersionFor(gameEngine)));
            throw new IncompatibleVersionException($"Version mismatch. Please instrument your game with AltTester® SDK v.{newestVersion}. You are currently using AltTester® SDK v. {instrumentedAppVersion}.");
        }
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones. For example, " 2.1.*, 2.2.* ,"
    /// gives "2.1.*" and "2.2.*".
    /// </summary>
    private static List<string> splitVersionList(string versions)
    {
        return versions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                  .Select(s => s.Trim())
                  .ToList();
    }

    /// <summary>
    /// A version matches a pattern when both have the same number of dot-separated parts and every
    /// part is equal or is "*" in the pattern. For example, "2.2.1" matches "2.2.*", while "2.2"
    /// does not, because it has fewer parts.
    /// </summary>
    private static bool IsVersionAllowed(string version, List<string> allowedPatterns)
    {
        var versionParts = version.Split('.');

        foreach (var pattern in allowedPatterns)
        {
            var patternParts = pattern.Split('.');

            // Patterns with a different number of parts are skipped rather than padded.
            if (patternParts.Length != versionParts.Length)
                continue;

            bool match = true;
            for (int i = 0; i < patternParts.Length; i++)
            {
                if (patternParts[i] == "*")
                    continue;

                if (patternParts[i] != versionParts[i])
                {
                    match = false;
                    break;
                }
            }

            if (match)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Sorts the patterns by their first three parts as numbers, reading "*" and non-numbers as 0,
    /// and returns the highest pattern unchanged. For example, "2.2.*" gives (2,2,0) and beats
    /// "2.1.3", which gives (2,1,3).
    /// </summary>
    private static string GetNewestVersion(List<string> versionPatterns)
    {
        return versionPatterns
            .OrderByDescending(p =>
            {
                var parts = p.Split('.')
                             .Select(x => x == "*" ? 0 : int.TryParse(x, out int n) ? n : 0)
                             .ToList();

                return (parts[0], parts[1], parts[2]);
            })
            .FirstOrDefault();
    }

    /// <summary>
    /// Marks the connection lost and aborts every tracked worker thread, then tells the UI whether
    /// the app paused. The driver and live update are not closed here.
    /// </summary>
    private void applicationPausedNotification(bool isPaused)
    {
        IsConnected = false;

        lock (threads)
        {
            foreach (Thread thread in threads)
            {
                thread.Abort();
            }
            threads.Clear();
        }

        // Cleared because the aborted worker will not reach the end of runAltCommand. Without
        // this, Update would never start another command.
        commsInProgress = false;

        altResponseQueue.ScheduleResponse(new SendResponse(() => AltTesterDesktopController.Instance.OnApplicationPauseNotification(isPaused)));
    }

    /// <summary>
    /// If the object has no readable text, the UI still gets a reply, with isTextFound false.
    /// </summary>
    internal void GetTextForObject(AltObject altObject)
    {
        GetTextParams getTextParams = new GetTextParams
        {
            AltObject = altObject
        };
        sendCommand(AltTesterCommand.GetText, getTextParams);
    }

    /// <summary>
    /// Sets the text and schedules no reply.
    /// </summary>
    internal void SetTextForObject(AltObject altObject, string text)
    {
        SetTextParams setTextParams = new SetTextParams
        {
            AltObject = altObject,
            Text = text
        };
        sendCommand(AltTesterCommand.SetText, setTextParams);
    }
}
