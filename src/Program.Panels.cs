/*
 * The start, side panels: settings, help with the getting-started guide and the terms, and logs.
 */
using AdvancedColorPicker;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Program
{
    private static void buildSettings()
    {
        GameObject settings = new GameObject("CanvasSettingsPanel");
        // Its image quality dropdown sits in the screenshot area's toolbar.
        settings.AddComponent<SettingsView>().ImageQualityDropDown = GameObject.Find("ImageQualityHolder/Dropdown").GetComponent<TMP_Dropdown>();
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
}
