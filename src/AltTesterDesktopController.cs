/*
 * The inspector's central controller. Requests from the panels (On...) queue commands on
 * AltDriverController and, while the recorder is recording, register the key, mouse and touch
 * steps. Responses (On...Response, called by AltDriverController on the main thread) become the
 * UiEvents the panels listen to. At start it loads the settings, applies the theme, configures the
 * tracker, sends it periodically and reports screen-size changes.
 */
using System;
using System.Collections.Generic;
using AltTester.AltTesterSDK.Driver;
using AltTester.AltTesterSDK.Driver.Notifications;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Other components reach this controller through the static Instance; it owns the driver
/// controller and turns its responses into UiEvents calls.
/// </summary>
public class AltTesterDesktopController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the last controller to wake is the one used; IsConnected checks it for
    /// null.
    /// </summary>
    public static AltTesterDesktopController Instance;

    public ThemeData ThemeData;
    public SettingsData SettingsData;
    public ScreenshotData ScreenshotData;
    public AltDriverController AltDriverController;
    public TestingShortcutsMenu TestingShortcutsMenu;

    /// <summary>
    /// Set by select and cleared on disconnect; OnRefresh uses it to pick a highlighted screenshot,
    /// and OnSelectComponent does nothing while it is null.
    /// </summary>
    public AltObject SelectedObject;
    public bool LiveScreenShooting;
    public bool IsHierarchyAreaFocused;
    public bool IsElementsDetailsAreaFocused;
    public bool IsScreenshotAreaFocused;
    public bool NewsLoaded { get; set; }

    /// <summary>
    /// PlayerPrefs key under which GetTrackingInstanceId stores the tracking id.
    /// </summary>
    private const string INSTANCE_ID_PREF = "InstanceId";
    /// <summary>
    /// Seconds, used as both the first delay and the repeat period, so the tracker is first sent 60
    /// s after Start and then every 60 s.
    /// </summary>
    private const float TRACKER_SEND_INTERVAL = 60f;
    /// <summary>
    /// Duration of the MoveMouse step registered before each key down in SINGLECLICK mode.
    /// </summary>
    private const float CLICK_DURATION = 0.01f;

    /// <summary>
    /// Holds work scheduled from the driver's thread until Update drains it with Cycle on the main
    /// thread.
    /// </summary>
    private readonly AltResponseQueue notificationQueue = new AltResponseQueue();
    /// <summary>
    /// Unscaled time each key went down, read on key up to get the press length; cleared on
    /// disconnect, so a key released afterwards counts as pressed for 0 s.
    /// </summary>
    private readonly Dictionary<KeyCode, float> keyDownTimes = new Dictionary<KeyCode, float>();
    /// <summary>
    /// The hierarchy element last picked; OnCameraChanged looks it up again.
    /// </summary>
    private HierarchyElement lastSelectedElement;
    /// <summary>
    /// Set on connect; for UNREAL, OnSelectComponent skips fetching fields.
    /// </summary>
    private GameEngine gameEngine = GameEngine.UNKNOWN;
    /// <summary>
    /// Updated by every OnMoveMouse, recorded or not; OnKeyDown uses it as the click position.
    /// </summary>
    private AltVector2 lastMousePosition = new AltVector2(0, 0);
    /// <summary>
    /// Updated on touch begin and move; OnEndTouch records the touch at this position.
    /// </summary>
    private AltVector2 lastTouchPosition = new AltVector2(0, 0);
    private float touchStartTime;
    /// <summary>
    /// Cached screen size; Update raises OnScreenSizeChanged when Screen.width or Screen.height
    /// differs from it.
    /// </summary>
    private int screenWidth;
    private int screenHeight;

    /// <summary>
    /// False when there is no instance or no driver controller, so callers need no null checks.
    /// </summary>
    public static bool IsConnected => Instance != null && Instance.AltDriverController != null && Instance.AltDriverController.IsConnected;

    // A paid licence: not NONE (no licence yet) and not FREEMIUM (Lite).
    public bool IsSubscriptionActive
    {
        get
        {
            LicenseCapabilities capabilities = SubscriptionController.GetCapabilities();
            // Null capabilities count as not active.
            return capabilities != null && capabilities.LicenseType != LicenseType.NONE && capabilities.LicenseType != LicenseType.FREEMIUM;
        }
    }

    // The id this installation is tracked under; made once from the device id and kept in PlayerPrefs.
    public static string GetTrackingInstanceId()
    {
        string instanceId = PlayerPrefs.GetString(INSTANCE_ID_PREF, "");
        // A missing key returns the empty default, so an empty stored value also leads to a new
        // id.
        if (string.IsNullOrEmpty(instanceId))
        {
            instanceId = DeviceIdProvider.GetDeviceId();
            // Once stored, later calls return the same id without asking DeviceIdProvider again.
            PlayerPrefs.SetString(INSTANCE_ID_PREF, instanceId);
        }
        return instanceId;
    }

    protected void Awake()
    {
        // Assigned first so other components can reach the controller as soon as it wakes.
        Instance = this;
        if (AltDriverController == null)
        {
            // Only added when none was assigned in the inspector.
            AltDriverController = gameObject.AddComponent<AltDriverController>();
        }
        if (SubscriptionController.CurrentCapabilities == null)
        {
            // Gives IsSubscriptionActive a capabilities object before any licence is known.
            SubscriptionController.CurrentCapabilities = new LicenseCapabilities();
        }
        // The settings must be loaded before their UITheme is applied on the next line.
        SettingsData.InitSettingsData();
        ThemeData.SetThemeColors(SettingsData.UITheme);
        Tracker.Instance.Config(GetTrackingInstanceId());
        // Seeds the cached size, so the first Update raises no size change.
        screenWidth = Screen.width;
        screenHeight = Screen.height;
    }

    protected void Start()
    {
        InvokeRepeating(nameof(sendTrackerPeriodically), TRACKER_SEND_INTERVAL, TRACKER_SEND_INTERVAL);
    }

    protected void Update()
    {
        // Runs the scene refreshes queued by the notification handlers.
        notificationQueue.Cycle();
        if (Screen.width != screenWidth || Screen.height != screenHeight)
        {
            screenWidth = Screen.width;
            screenHeight = Screen.height;
            UiEvents.Instance.OnScreenSizeChanged();
        }
        // Ctrl+D opens or closes the debug shortcuts menu, which editor and debug builds keep.
        if (TestingShortcutsMenu != null && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.D))
        {
            TestingShortcutsMenu.ChangedVisibility();
        }
    }

    protected void OnApplicationQuit()
    {
        // Only a live session is closed, so quitting while disconnected raises no
        // OnConnectionLost.
        if (IsConnected)
        {
            OnDisconnect(ConnectionLostReason.AltTesterDesktopDestroyed);
        }
    }

    private void sendTrackerPeriodically()
    {
        Tracker.Instance.SendTracker();
    }

    // ---- Requests from the UI ----

    public void OnConnect()
    {
        AppHolderController app = AppHolderController.Instance;
        // Casting to object makes this a plain reference check.
        gameEngine = (object)app != null ? app.GameEngine : GameEngine.UNKNOWN;
        UiEvents.Instance.OnConnected();
        UiEvents.Instance.OnGameEngineReceived(gameEngine);
        // These requests are answered later through the matching On...Response methods.
        AltDriverController.GetServerVersion();
        AltDriverController.GetAllScenes();
        AltDriverController.GetAllCameras();
        OnRefresh();
    }

    public void OnDisconnect(ConnectionLostReason reason)
    {
        // A failed command has already stopped the driver before reporting the loss.
        if (AltDriverController.IsConnected)
        {
            // Stop is skipped when the driver already reports itself disconnected.
            AltDriverController.Stop(reason);
        }
        // The selection and held-key state belong to the lost session.
        SelectedObject = null;
        lastSelectedElement = null;
        keyDownTimes.Clear();
        UiEvents.Instance.OnConnectionLost(reason);
    }

    public void OnRefresh()
    {
        AltDriverController.GetAllElements();
        AltDriverController.GetLoadedScenes();
        // With a selection, the screenshot highlights it, using highlightId to choose which id.
        if (SelectedObject != null)
        {
            OnGetScreenshot(highlightId(SelectedObject));
        }
        else
        {
            OnGetScreenshot();
        }
    }

    public void OnGetScreenshot()
    {
        AltDriverController.GetScreenshot(ScreenshotData.Size, SettingsData.ImageQuality);
    }

    public void OnGetScreenshot(int id)
    {
        AltDriverController.GetScreenshotIdHighlight(id, SettingsData.HighlightColor, SettingsData.HighlightWidth, ScreenshotData.Size, SettingsData.ImageQuality);
    }

    public void OnLoadScene(string sceneName, bool loadSingle)
    {
        AltDriverController.LoadScene(sceneName, loadSingle);
    }

    public void OnUnloadScene(string sceneName)
    {
        AltDriverController.UnloadScene(sceneName);
    }

    public void OnSelectInHierarchy(HierarchyElement hierarchyElement)
    {
        // Kept so OnCameraChanged can look the element up again.
        lastSelectedElement = hierarchyElement;
        AltDriverController.FindElement(hierarchyElement);
    }

    public void OnSelectInScreenshot(AltVector2 coordinates)
    {
        // The reply comes back through OnGetScreenshotFromCoordinatesResponse, which selects the
        // object found.
        AltDriverController.GetScreenshotCoordinatesHighlight(coordinates, SettingsData.HighlightColor, SettingsData.HighlightWidth, ScreenshotData.Size, SettingsData.ImageQuality);
    }

    // A newly chosen component gets its members fetched, so open member tabs do not keep the previous component's.
    public void OnSelectComponent(string componentName, string assemblyName)
    {
        if (SelectedObject == null)
        {
            return;
        }
        AltComponent altComponent = new AltComponent(componentName, assemblyName);
        AltDriverController.GetAllMethods(SelectedObject, altComponent);
        AltDriverController.GetAllPropertiesOrFields(SelectedObject, altComponent, true);
        // For UNREAL only methods and properties are fetched.
        if (gameEngine != GameEngine.UNREAL)
        {
            AltDriverController.GetAllPropertiesOrFields(SelectedObject, altComponent, false);
        }
    }

    public void OnSearchChanged(By selector, string value)
    {
        AltDriverController.GetMatchingElements(selector, value);
    }

    public void OnGetAltID(AltObject altObject)
    {
        // A null object sends no request, so no response event follows.
        if (altObject != null)
        {
            AltDriverController.GetAltIdForObject(altObject);
        }
    }

    public void OnGetAllComponents(AltObject altObject)
    {
        if (altObject != null)
        {
            AltDriverController.GetAllComponentsForObject(altObject);
        }
    }

    public void OnGetAllUIToolkitProperties(AltObject altObject)
    {
        if (altObject != null)
        {
            AltDriverController.GetAllUIToolkitProperties(altObject);
        }
    }

    public void OnGetAllFields(AltObject altObject, AltComponent altComponent)
    {
        if (altObject != null)
        {
            AltDriverController.GetAllPropertiesOrFields(altObject, altComponent, false);
        }
    }

    public void OnGetAllProperties(AltObject altObject, AltComponent altComponent)
    {
        if (altObject != null)
        {
            AltDriverController.GetAllPropertiesOrFields(altObject, altComponent, true);
        }
    }

    public void OnGetAllMethods(AltObject altObject, AltComponent altComponent)
    {
        if (altObject != null)
        {
            AltDriverController.GetAllMethods(altObject, altComponent);
        }
    }

    public void OnGetProperty(AltObject altObject, AltComponent altComponent, string propertyPath, FieldElement parent)
    {
        if (altObject != null)
        {
            // The parent goes with the request and returns in OnGetPropertyResponse, so the value
            // is added under that field.
            AltDriverController.GetPropertyValue(propertyPath, altObject, altComponent, parent);
        }
    }

    public void OnElementExpandToggled(int id)
    {
        UiEvents.Instance.OnElementExpandToggle(id);
    }

    // Screen coordinates depend on the camera, so the selected object is looked up again and shown anew.
    public void OnCameraChanged()
    {
        // Both must be set; after a disconnect both are null and a camera change does nothing.
        if (lastSelectedElement != null && SelectedObject != null)
        {
            ElementInfoController.Instance.currentElementSelected = null;
            AltDriverController.FindElement(lastSelectedElement);
        }
    }

    public void OnSetTimeScale(float timeScale)
    {
        AltDriverController.SetTimeScale(timeScale);
    }

    // ---- Input on the screenshot, recorded while the recorder runs ----
    // With "click on objects" a left click or a touch is recorded on the object under it (FindObjectAtCoordinates
    // with -1 at the start, then the press duration at the end); otherwise the raw key, mouse and touch steps are.

    public void OnKeyDown(KeyCode keyCode)
    {
        AltKeyCode altKeyCode = toAltKeyCode(keyCode);
        // The key is always sent to the app and its press time noted; recording is decided
        // afterwards.
        AltDriverController.KeyDown(altKeyCode);
        keyDownTimes[keyCode] = Time.unscaledTime;
        if (!isRecording())
        {
            return;
        }
        if (isClickOnObject(keyCode))
        {
            // A click on an object registers nothing yet: it asks for the object under the last
            // mouse position, with -1 marking the press start.
            AltDriverController.GetObjectAtCoordinate(lastMousePosition, -1f);
            return;
        }
        if (RecorderController.Instance.MoveMouseSetting == MoveMouseSetting.SINGLECLICK)
        {
            // The short move puts playback's pointer where the key went down before the key
            // itself.
            RecorderController.Instance.Register(new MoveMouse(new MoveMouseParams { MousePosition = lastMousePosition, Duration = CLICK_DURATION }));
        }
        RecorderController.Instance.Register(new KeyDown(new KeyCodeParams { AltKeyCode = altKeyCode }));
    }

    public void OnKeyUp(KeyCode keyCode, AltVector2 coordinates)
    {
        AltKeyCode altKeyCode = toAltKeyCode(keyCode);
        AltDriverController.KeyUp(altKeyCode);
        // For example, down at 10.2 s and up at 10.5 s gives 0.3 s; a key with no recorded down
        // time gives 0.
        float pressedFor = keyDownTimes.TryGetValue(keyCode, out float downTime) ? Time.unscaledTime - downTime : 0f;
        keyDownTimes.Remove(keyCode);
        if (!isRecording())
        {
            return;
        }
        if (isClickOnObject(keyCode))
        {
            // The release ends a click on an object with its real press length, at the release
            // coordinates.
            AltDriverController.GetObjectAtCoordinate(coordinates, pressedFor);
            return;
        }
        RecorderController.Instance.Register(new KeyUp(new KeyCodeParams { AltKeyCode = altKeyCode }));
    }

    public void OnMoveMouse(AltVector2 mousePosition, float duration)
    {
        lastMousePosition = mousePosition;
        AltDriverController.MoveMouse(mousePosition, duration);
        // Only POINTERMOVEALL records every move; SINGLECLICK records a move at key down instead.
        if (isRecording() && RecorderController.Instance.MoveMouseSetting == MoveMouseSetting.POINTERMOVEALL)
        {
            RecorderController.Instance.Register(new MoveMouse(new MoveMouseParams { MousePosition = mousePosition, Duration = duration }));
        }
    }

    public void OnBeginTouch(AltVector2 position)
    {
        lastTouchPosition = position;
        touchStartTime = Time.unscaledTime;
        AltDriverController.BeginTouch(position);
        // -1 marks the start of a touch for recordTouch.
        recordTouch(position, -1f);
    }

    public void OnMoveTouch(AltVector2 position)
    {
        lastTouchPosition = position;
        AltDriverController.MoveTouch(position);
        // With click on object, moves are not recorded; only the object under the touch is.
        if (isRecording() && !RecorderController.Instance.IsClickOnObjectSelected)
        {
            RecorderController.Instance.Register(new MoveTouch(new TouchParams { MousePosition = position }));
        }
    }

    public void OnEndTouch()
    {
        AltDriverController.EndTouch();
        // Without click on object, the end is recorded as EndTouch.
        if (isRecording() && !RecorderController.Instance.IsClickOnObjectSelected)
        {
            RecorderController.Instance.Register(new EndTouch());
            return;
        }
        // Otherwise the elapsed time goes to recordTouch, for example begin at 3.0 s and end at
        // 3.4 s gives 0.4; when not recording it does nothing.
        recordTouch(lastTouchPosition, Time.unscaledTime - touchStartTime);
    }

    private void recordTouch(AltVector2 position, float duration)
    {
        if (!isRecording())
        {
            return;
        }
        // With click on object, both the start (-1) and the end (elapsed time) ask for the object
        // at the position, and the responses come to OnFindObjectAtCoordinatesResponse.
        if (RecorderController.Instance.IsClickOnObjectSelected)
        {
            AltDriverController.GetObjectAtCoordinate(position, duration);
        }
        else if (duration < 0)
        {
            RecorderController.Instance.Register(new MoveTouch(new TouchParams { MousePosition = position }));
        }
    }

    private static bool isRecording()
    {
        // With no recorder instance, nothing is recorded.
        return RecorderController.Instance != null && RecorderController.Instance.IsRecording;
    }

    private static bool isClickOnObject(KeyCode keyCode)
    {
        // Only the left mouse button counts as a click on an object.
        return keyCode == KeyCode.Mouse0 && RecorderController.Instance.IsClickOnObjectSelected;
    }

    // AltKeyCode mirrors KeyCode's names; a name it lacks keeps KeyCode's number.
    private static AltKeyCode toAltKeyCode(KeyCode keyCode)
    {
        // A KeyCode whose name AltKeyCode also has maps by name; any other is cast from its
        // number.
        return Enum.TryParse(keyCode.ToString(), out AltKeyCode altKeyCode) ? altKeyCode : (AltKeyCode)(int)keyCode;
    }

    private static int highlightId(AltObject altObject)
    {
        // UIToolkit objects are highlighted by their transformId, other objects by their id.
        return altObject.type == "UIToolkit" ? altObject.transformId : altObject.id;
    }

    // ---- Responses from AltDriverController (main thread) ----

    public void OnGetAllScenesResponse(List<string> scenes)
    {
        UiEvents.Instance.OnAllScenesChanged(scenes);
    }

    public void OnGetAllCamerasResponse(List<AltObject> cameras)
    {
        UiEvents.Instance.OnAllCamerasChanged(cameras);
    }

    public void OnGetScreenshotResponse(AltTextureInformation textureInformation)
    {
        UiEvents.Instance.OnScreenshotChanged(textureInformation);
    }

    public void OnGetScreenshotFromCoordinatesResponse(AltTextureInformation textureInformation, AltObject selectedObject, List<AltObjectLight> altObjects)
    {
        // The element list is updated before the selection, so the hierarchy already contains the
        // object selected below.
        UiEvents.Instance.OnAllElementsChanged(altObjects);
        UiEvents.Instance.OnScreenshotChanged(textureInformation);
        // true marks the selection as coming from the screenshot.
        select(selectedObject, true);
    }

    public void OnLoadSceneResponse()
    {
        // Loading and unloading share the same refresh.
        onScenesChanged();
    }

    public void OnUnloadSceneResponse()
    {
        onScenesChanged();
    }

    // A scene load or unload changes the cameras the app has, as well as its objects.
    private void onScenesChanged()
    {
        AltDriverController.GetAllCameras();
        OnRefresh();
    }

    public void OnFindElementResponse(AltObject altObject)
    {
        // A null result is passed on too, clearing the selection in the panels.
        select(altObject, false);
        if (altObject != null)
        {
            // Only a found object gets a highlighted screenshot.
            OnGetScreenshot(highlightId(altObject));
        }
    }

    private void select(AltObject altObject, bool fromScreenshot)
    {
        SelectedObject = altObject;
        UiEvents.Instance.OnSelectedElementChanged(altObject, fromScreenshot);
        if (altObject != null)
        {
            // The text comes back through OnGetTextResponse.
            AltDriverController.GetTextForObject(altObject);
        }
    }

    public void OnGetMatchingElementsResponse(List<AltObject> matches)
    {
        UiEvents.Instance.OnMatchingElementsResponse(matches);
    }

    public void OnGetMatchingElementsError(Exception exception)
    {
        UiEvents.Instance.OnGetMatchingElementsError(exception);
    }

    public void OnGetAllElementsResponse(List<AltObjectLight> altObjects)
    {
        UiEvents.Instance.OnAllElementsChanged(altObjects);
    }

    public void OnGetAllComponentsForObjectResponse(List<AltComponent> altComponents)
    {
        UiEvents.Instance.OnObjectComponentsChanged(altComponents);
    }

    public void OnGetAllFieldsResponse(List<AltProperty> classFields, List<AltProperty> inheritedFields, AltComponent altComponent)
    {
        UiEvents.Instance.OnComponentFieldsChanged(classFields, inheritedFields, altComponent);
    }

    public void OnGetAllPropertiesResponse(List<AltProperty> classProperties, List<AltProperty> inheritedProperties, AltComponent altComponent)
    {
        UiEvents.Instance.OnComponentPropertiesChanged(classProperties, inheritedProperties, altComponent);
    }

    public void OnGetAllMethodsResponse(List<string> classMethods, List<string> inheritedMethods)
    {
        UiEvents.Instance.OnComponentMethodsChanged(classMethods, inheritedMethods);
    }

    public void OnGetAllUIToolkitPropertiesResponse(Dictionary<string, object> properties)
    {
        UiEvents.Instance.OnUIToolkitPropertiesChanged(properties);
    }

    public void OnGetAllLoadedScenes(List<string> loadedScenes)
    {
        UiEvents.Instance.OnGetAllLoadedScene(loadedScenes);
    }

    public void OnGetPropertyResponse(JToken propertyValue, FieldElement parent)
    {
        UiEvents.Instance.OnComponentPropertyAdded(propertyValue, parent);
    }

    public void OnGetAltIDResponse(string altId)
    {
        UiEvents.Instance.OnObjectAltIdChanged(altId);
    }

    public void OnGetServerVersionResponse(string version)
    {
        UiEvents.Instance.OnServerVersionReceived(version);
    }

    public void OnGetTextResponse(bool isTextFound, string text)
    {
        UiEvents.Instance.OnGetText(isTextFound, text);
    }

    // The hierarchy gets the fresh object list first, so the recorder finds the object's path.
    public void OnFindObjectAtCoordinatesResponse(AltObject altObject, float duration, List<AltObjectLight> altObjects)
    {
        UiEvents.Instance.OnAllElementsChanged(altObjects);
        UiEvents.Instance.OnFindObjectAtCoordinates(altObject, duration);
    }

    // The app went to the background (or came back after losing its commands): the session is over.
    public void OnApplicationPauseNotification(bool isPaused)
    {
        ConnectionLostReason reason = isPaused ? ConnectionLostReason.GameInBackground : ConnectionLostReason.Other;
        // Stop is called here directly; OnDisconnect stops the driver again only if it still
        // reports itself connected.
        AltDriverController.Stop(reason);
        OnDisconnect(reason);
    }

    // Scene notifications arrive on the driver's thread; the refresh runs on the main thread.
    public void OnRefreshNotificationLoad(AltLoadSceneNotificationResultParams notification)
    {
        // The refresh sends commands and touches the UI, so it is queued for Update instead of run
        // here.
        notificationQueue.ScheduleResponse(new SendResponse(onScenesChanged));
    }

    public void OnRefreshNotificationUnload(string sceneName)
    {
        notificationQueue.ScheduleResponse(new SendResponse(onScenesChanged));
    }
}
