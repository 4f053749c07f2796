/*
 * The start: stands in for the Unity scene and player. It creates the scene's root objects with the
 * controllers that no code creates or finds itself, and runs the player loop with the console.
 * Objects the controllers look up by path are made by the engine the first time they are asked for.
 */
using AdvancedColorPicker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        BuildScene();
        Application.Run();
    }

    public static void BuildScene()
    {
        // First: its Awake loads the settings and theme and readies the tracker for everything else.
        GameObject desktop = new GameObject("AltTesterDesktop");
        desktop.AddComponent<AltTesterDesktopController>();
        desktop.AddComponent<RecorderController>();
        buildConnectionPage();
        GameObject header = child(new GameObject("CanvasMainPanels"), "Header");
        header.AddComponent<MainHeaderController>();
        child(header, "Versions").AddComponent<VersionsController>();
        buildSettings();
        buildHelp();
        buildLogs();
        buildRecorder();
    }

    private static GameObject child(GameObject parent, string path)
    {
        return parent.transform.Find(path).gameObject;
    }

    private static void buildConnectionPage()
    {
        GameObject page = new GameObject("CanvasConnectionPanel");
        CanvasPanelController panel = page.AddComponent<CanvasPanelController>();
        ConnectedAppsController apps = page.AddComponent<ConnectedAppsController>();
        apps.AppItemPrefab = GameObject.CreatePrefab("AppItemPrefab");
        AppHolderController row = apps.AppItemPrefab.AddComponent<AppHolderController>();
        row.ConnectButton.transform.SetParent(row.ButtonsHolder.transform);
        row.DisconnectButton.transform.SetParent(row.ButtonsHolder.transform);
        apps.DriverItemPrefab = GameObject.CreatePrefab("DriverItemPrefab");
        apps.DriverItemPrefab.AddComponent<DriverHolderController>();
        apps.AppListContent = child(page, "AppListHolder/ConnectedApps/Viewport/Content").transform;
        apps.DriverListContent = child(page, "DriverListHolder/ConnectedDrivers/Viewport/Content").transform;
        child(page, "ContainHolder/ServerSettings/ServerSettingsOptions");
        page.AddComponent<ConnectionController>().ConnectionCanvasPanelController = panel;
    }

    private static void buildSettings()
    {
        GameObject settings = new GameObject("CanvasSettingsPanel");
        settings.AddComponent<SettingsView>();
        child(settings, "SettingsPanel").AddComponent<CanvasPanelController>();
        // The highlight colour picker with a slider per channel.
        GameObject picker = child(settings, "SettingsPanel/HighlightColorSettings/ColorPicker");
        picker.AddComponent<ColorPicker>();
        foreach (ColorValueType channel in new[] { ColorValueType.RGB_R, ColorValueType.RGB_G, ColorValueType.RGB_B })
        {
            child(picker, "Body/" + channel).AddComponent<ColorSlider>().Type = channel;
        }
    }

    // The help overlay with its panel, the getting-started guide (Content's pages, the sixth with
    // the platform subpages) and the terms and conditions the panel opens.
    private static void buildHelp()
    {
        OverlayHelpController help = new GameObject("Help").AddComponent<OverlayHelpController>();
        help.OverlayPanel = child(help.gameObject, "HelpPanel");
        help.OverlayPanel.AddComponent<HelpPanelController>();

        GameObject guide = child(new GameObject("CanvasGettingStarted"), "Background");
        guide.AddComponent<CanvasPanelController>();
        child(guide, "PanelBanner/Title");
        child(guide, "PanelGettingStarted").AddComponent<GettingStartedController>();
        child(guide, "Navigation/NextButton");
        string[] pages = { "Page1/NornenorWebsite", "Page2/Import1", "Page3/Import2", "Page4/EditorWindow", "Page5" };
        foreach (string page in pages)
        {
            child(guide, "PanelGettingStarted/Content/" + page);
        }
        GameObject platforms = child(guide, "PanelGettingStarted/Content/Page6");
        foreach (string platform in new[] { "Android", "iOS", "Standalone", "MacOS", "Linux", "WebGL" })
        {
            child(platforms, platform + "Settings");
        }
        platforms.AddComponent<ChoosePlatformController>();

        GameObject terms = new GameObject("CanvasTermsAndConditions");
        child(terms, "TermsAndConditionsPanel").AddComponent<CanvasPanelController>();
        terms.AddComponent<TermsAndConditionsController>();
    }

    private static void buildLogs()
    {
        GameObject canvas = new GameObject("CanvasLogs");
        canvas.AddComponent<Canvas>();
        LogsController logs = canvas.AddComponent<LogsController>();
        logs.LogsPanelController = child(canvas, "LogsPanel").AddComponent<CanvasPanelController>();
        logs.LogEntry = GameObject.CreatePrefab("LogEntry");
        logs.LogEntry.AddComponent<TextMeshProUGUI>();
        logs.ScrollView = child(canvas, "LogsPanel/ScrollView").AddComponent<ScrollRect>();
        child(canvas, "LogsPanel/ScrollView/Viewport/Content").AddComponent<ScrollableElementsView>();
        // Scene values: every level shown, and the list recycled every 100 to 10000 lines.
        logs.LogRecycleSlider = child(canvas, "LogRecycleSlider").AddComponent<Slider>();
        logs.LogRecycleSlider.minValue = 100;
        logs.LogRecycleSlider.maxValue = 10000;
        logs.ToggleLogInfo = toggleOn(canvas, "ToggleLogInfo");
        logs.ToggleLogWarn = toggleOn(canvas, "ToggleLogWarn");
        logs.ToggleLogError = toggleOn(canvas, "ToggleLogError");
        logs.ToggleLogException = toggleOn(canvas, "ToggleLogException");
        logs.ToggleAutoScroll = toggleOn(canvas, "ToggleAutoScroll");
    }

    private static Toggle toggleOn(GameObject parent, string name)
    {
        Toggle toggle = child(parent, name).AddComponent<Toggle>();
        toggle.isOn = true;
        return toggle;
    }

    // The recorder's panel with its scene values: the language, click and mouse-move options, Include setup on
    // (as RecorderController starts), and the LinePrefab row that each line of the recorded test is cloned from.
    private static void buildRecorder()
    {
        GameObject canvas = new GameObject("CanvasRecorder");
        RecorderPanelController recorder = canvas.AddComponent<RecorderPanelController>();
        recorder.LinePrefabInstance = GameObject.CreatePrefab("LinePrefab");
        recorder.LinePrefabInstance.AddComponent<LineController>();
        child(canvas, "Settings/IncludeSetupHolder/Toggle").AddComponent<Toggle>().isOn = true;
        dropdown(canvas, "Settings/Language/LanguageDropdown", "Python", "Robot", "C#", "Java");
        dropdown(canvas, "Settings/ClickOnObjectsSettingHolder/ClickOptions", "Click on objects", "Click on coordinates");
        dropdown(canvas, "Settings/MoveMouseSettingsHolder/Options", "All pointer moves", "Single click");
    }

    private static void dropdown(GameObject parent, string name, params string[] options)
    {
        TMP_Dropdown dropdown = child(parent, name).AddComponent<TMP_Dropdown>();
        foreach (string option in options)
        {
            dropdown.options.Add(new TMP_Dropdown.OptionData(option));
        }
    }
}
