/*
 * The app-wide event hub. Panels subscribe to the events; the central controller, the panels and
 * the helpers raise them through the matching On... method. There is one hub for the whole run,
 * created with the type, so it exists before any Awake subscribes to it.
 */
using System;
using System.Collections.Generic;
using AltTester.AltTesterSDK.Driver;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Every event is declared with the event keyword, so outside code can only add or remove handlers;
/// raising an event goes through the On... methods below.
/// </summary>
public class UiEvents
{
    /// <summary>
    /// This get-only static is initialised once, so every caller shares one instance for the whole
    /// run. It keeps a reference to every handler added, so a destroyed subscriber must remove its
    /// own, as TextThemeController does in OnDestroy.
    /// </summary>
    public static UiEvents Instance { get; } = new UiEvents();

    /// <summary>
    /// The first few events use these named delegate types; the rest use Action.
    /// </summary>
    public delegate void ConnectionLostEventHandler(ConnectionLostReason reason);
    public delegate void LiveUpdateOnEventHandler();
    public delegate void LiveUpdateOffEventHandler();
    public delegate void SubscriptionStatusChangedEventHandler(LicenseType licenseType);

    public event ConnectionLostEventHandler ConnectionLost;
    public event LiveUpdateOnEventHandler LiveUpdateOn;
    public event LiveUpdateOffEventHandler LiveUpdateOff;
    public event SubscriptionStatusChangedEventHandler SubscriptionStatusChanged;
    /// <summary>
    /// The first bool is the tracking value and the second says whether it comes from the license
    /// capabilities, as the parameter names of OnTrackingStatusChanged show.
    /// </summary>
    public event Action<bool, bool> TrackingStatusChanged;
    // Direction is internal (MenuController.cs), so this event is too.
    internal event Action<Vector3, string, Direction> ShowHierarchyMenu;

    /// <summary>
    /// Each event below has a matching On... method that passes its arguments straight through.
    /// </summary>
    public event Action<List<AltObject>> AllCamerasChanged;
    public event Action<List<AltObjectLight>> AllElementsChanged;
    public event Action<List<string>> AllScenesChanged;
    public event Action AltTesterFilesPathChanged;
    public event Action ClearHierarchy;
    public event Action CollapseChildrenInScene;
    /// <summary>
    /// The class's own fields come first, then the inherited fields, then their component,
    /// following the parameters of OnComponentFieldsChanged; ComponentPropertiesChanged has the
    /// same shape for properties.
    /// </summary>
    public event Action<List<AltProperty>, List<AltProperty>, AltComponent> ComponentFieldsChanged;
    /// <summary>
    /// The class's own methods come first, then the inherited methods.
    /// </summary>
    public event Action<List<string>, List<string>> ComponentMethodsChanged;
    public event Action<List<AltProperty>, List<AltProperty>, AltComponent> ComponentPropertiesChanged;
    /// <summary>
    /// Carries the added property's JSON value and the FieldElement it goes under.
    /// </summary>
    public event Action<JToken, FieldElement> ComponentPropertyAdded;
    public event Action Connected;
    public event Action<bool> ConnectionPageDisplayed;
    /// <summary>
    /// Carries the id passed to OnElementExpandToggle.
    /// </summary>
    public event Action<int> ElementExpandToggle;
    public event Action ElementListAreaSizeChanged;
    public event Action ElementsExpand;
    public event Action ExpandChildrenInScene;
    public event Action<int> FindNextMatch;
    /// <summary>
    /// Carries the object and a float that the raiser names duration.
    /// </summary>
    public event Action<AltObject, float> FindObjectAtCoordinates;
    public event Action<GameEngine> GameEngineReceived;
    public event Action<List<string>> GetAllLoadedScene;
    public event Action<Exception> GetMatchingElementsError;
    /// <summary>
    /// Carries whether the text was found, then the text itself.
    /// </summary>
    public event Action<bool, string> GetText;
    public event Action HighlightColorChanged;
    public event Action LiveUpdateFrameRateChanged;
    public event Action LogsActivated;
    public event Action<List<AltObject>> MatchingElementsResponse;
    public event Action MaxFramerateChanged;
    public event Action NewsStatusUpdated;
    public event Action<string> ObjectAltIdChanged;
    public event Action<List<AltComponent>> ObjectComponentsChanged;
    public event Action<string> ObjectPathChanged;
    public event Action ResetSearch;
    /// <summary>
    /// Carries the scene id, then the scene name.
    /// </summary>
    public event Action<int, string> RightClickSceneInHierarchy;
    /// <summary>
    /// Carries the scene name, then the toggle value.
    /// </summary>
    public event Action<string, bool> SceneToggleChanged;
    public event Action<ScreenAction> ScreenActionChanged;
    public event Action ScreenSizeChanged;
    public event Action<AltTextureInformation> ScreenshotChanged;
    // The bool is "from the screenshot" to some handlers and "scroll into view" to others.
    public event Action<AltObject, bool> SelectedElementChanged;
    public event Action<By> SelectorChosen;
    public event Action SelectorsMenuActivated;
    public event Action<string> ServerVersionReceived;
    public event Action<string> SetCurrentMatchOutOfAllMatches;
    public event Action ShowHideIncludeSetupOverlay;
    public event Action ShowHideLiveUpdateOverlay;
    public event Action ShowHideTimeScaleOverlay;
    public event Action StopRecording;
    public event Action<bool> TermsAndConditionsAccepted;
    public event Action ThemeChanged;
    public event Action<Dictionary<string, object>> UIToolkitPropertiesChanged;
    public event Action ValueInSearchbarChanged;

    /// <summary>
    /// Each raiser checks for subscribers with ?. and does nothing when there are none. Otherwise
    /// the handlers run synchronously on the caller's thread, in the order they were added, and an
    /// exception in one handler skips the rest and reaches the caller.
    /// </summary>
    public void OnConnectionLost(ConnectionLostReason reason) => ConnectionLost?.Invoke(reason);
    /// <summary>
    /// LiveUpdateOn and LiveUpdateOff are separate events, so a handler added to one hears nothing
    /// from the other.
    /// </summary>
    public void OnLiveUpdateOn() => LiveUpdateOn?.Invoke();
    public void OnLiveUpdateOff() => LiveUpdateOff?.Invoke();
    public void OnSubscriptionStatusChanged(LicenseType licenseType) => SubscriptionStatusChanged?.Invoke(licenseType);
    /// <summary>
    /// Argument order matters: the tracking value comes first, then the license-capabilities flag.
    /// </summary>
    public void OnTrackingStatusChanged(bool value, bool isFromLicenseCapabilities) => TrackingStatusChanged?.Invoke(value, isFromLicenseCapabilities);
    internal void OnShowHierarchyMenu(Vector3 mousePos, string sceneName, Direction direction) => ShowHierarchyMenu?.Invoke(mousePos, sceneName, direction);

    public void OnAllCamerasChanged(List<AltObject> cameras) => AllCamerasChanged?.Invoke(cameras);
    public void OnAllElementsChanged(List<AltObjectLight> altObjects) => AllElementsChanged?.Invoke(altObjects);
    public void OnAllScenesChanged(List<string> scenes) => AllScenesChanged?.Invoke(scenes);
    public void OnAltTesterFilesPathChanged() => AltTesterFilesPathChanged?.Invoke();
    public void OnClearHierarchy() => ClearHierarchy?.Invoke();
    public void OnCollapseChildrenInScene() => CollapseChildrenInScene?.Invoke();
    public void OnComponentFieldsChanged(List<AltProperty> classFields, List<AltProperty> inheritedFields, AltComponent altComponent) => ComponentFieldsChanged?.Invoke(classFields, inheritedFields, altComponent);
    public void OnComponentMethodsChanged(List<string> classMethods, List<string> inheritedMethods) => ComponentMethodsChanged?.Invoke(classMethods, inheritedMethods);
    public void OnComponentPropertiesChanged(List<AltProperty> classProperties, List<AltProperty> inheritedProperties, AltComponent altComponent) => ComponentPropertiesChanged?.Invoke(classProperties, inheritedProperties, altComponent);
    public void OnComponentPropertyAdded(JToken propertyValueJson, FieldElement parent) => ComponentPropertyAdded?.Invoke(propertyValueJson, parent);
    public void OnConnected() => Connected?.Invoke();
    public void OnConnectionPageDisplayed(bool isDisplayed) => ConnectionPageDisplayed?.Invoke(isDisplayed);
    public void OnElementExpandToggle(int id) => ElementExpandToggle?.Invoke(id);
    public void OnElementListAreaSizeChanged() => ElementListAreaSizeChanged?.Invoke();
    public void OnElementsExpand() => ElementsExpand?.Invoke();
    public void OnExpandChildrenInScene() => ExpandChildrenInScene?.Invoke();
    public void OnFindNextMatch(int number) => FindNextMatch?.Invoke(number);
    public void OnFindObjectAtCoordinates(AltObject altObject, float duration) => FindObjectAtCoordinates?.Invoke(altObject, duration);
    public void OnGameEngineReceived(GameEngine gameEngine) => GameEngineReceived?.Invoke(gameEngine);
    public void OnGetAllLoadedScene(List<string> scenes) => GetAllLoadedScene?.Invoke(scenes);
    public void OnGetMatchingElementsError(Exception exception) => GetMatchingElementsError?.Invoke(exception);
    public void OnGetText(bool isTextFound, string text) => GetText?.Invoke(isTextFound, text);
    public void OnHighlightColorChanged() => HighlightColorChanged?.Invoke();
    public void OnLiveUpdateFrameRateChanged() => LiveUpdateFrameRateChanged?.Invoke();
    public void OnLogsActivated() => LogsActivated?.Invoke();
    public void OnMatchingElementsResponse(List<AltObject> matches) => MatchingElementsResponse?.Invoke(matches);
    public void OnMaxFramerateChanged() => MaxFramerateChanged?.Invoke();
    public void OnNewsStatusUpdated() => NewsStatusUpdated?.Invoke();
    public void OnObjectAltIdChanged(string altId) => ObjectAltIdChanged?.Invoke(altId);
    public void OnObjectComponentsChanged(List<AltComponent> altComponents) => ObjectComponentsChanged?.Invoke(altComponents);
    public void OnObjectPathChanged(string path) => ObjectPathChanged?.Invoke(path);
    public void OnResetSearch() => ResetSearch?.Invoke();
    public void OnRightClickSceneInHierarchy(int sceneId, string sceneName) => RightClickSceneInHierarchy?.Invoke(sceneId, sceneName);
    public void OnSceneToggleChanged(string sceneName, bool value) => SceneToggleChanged?.Invoke(sceneName, value);
    public void OnScreenActionChanged(ScreenAction action) => ScreenActionChanged?.Invoke(action);
    public void OnScreenSizeChanged() => ScreenSizeChanged?.Invoke();
    public void OnScreenshotChanged(AltTextureInformation textureInformation) => ScreenshotChanged?.Invoke(textureInformation);
    public void OnSelectedElementChanged(AltObject altObject, bool fromScreenshot) => SelectedElementChanged?.Invoke(altObject, fromScreenshot);
    public void OnSelectorChosen(By selector) => SelectorChosen?.Invoke(selector);
    public void OnSelectorsMenuActivated() => SelectorsMenuActivated?.Invoke();
    public void OnServerVersionReceived(string version) => ServerVersionReceived?.Invoke(version);
    public void OnSetCurrentMatchOutOfAllMatches(string text) => SetCurrentMatchOutOfAllMatches?.Invoke(text);
    public void OnShowHideIncludeSetupOverlay() => ShowHideIncludeSetupOverlay?.Invoke();
    public void OnShowHideLiveUpdateOverlay() => ShowHideLiveUpdateOverlay?.Invoke();
    public void OnShowHideTimeScaleOverlay() => ShowHideTimeScaleOverlay?.Invoke();
    public void OnStopRecording() => StopRecording?.Invoke();
    public void OnTermsAndConditionsAccepted(bool accepted) => TermsAndConditionsAccepted?.Invoke(accepted);
    /// <summary>
    /// Handlers such as TextThemeController.ThemeChanged read the colours from
    /// AltTesterDesktopController.Instance.ThemeData, so that data must already hold the new theme
    /// when this is raised.
    /// </summary>
    public void OnThemeChanged() => ThemeChanged?.Invoke();
    public void OnUIToolkitPropertiesChanged(Dictionary<string, object> properties) => UIToolkitPropertiesChanged?.Invoke(properties);
    public void OnValueInSearchbarChanged() => ValueInSearchbarChanged?.Invoke();
}
