/*
 * The start, side panels and popups: settings (with the theme palettes and the frame-rate keeper), help with
 * the getting-started guide and the terms, logs, the CLI and new-version popups, the news banner and the
 * debug shortcuts menu. Buttons and toggles get the listeners the scene holds for them.
 */
using System.Collections.Generic;
using AdvancedColorPicker;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class Program
{
    /// <summary>
    /// Builds the settings canvas and fills in its controls. It relies on BuildScene having created
    /// AltTesterDesktop first, because the focus controller is attached to that object after
    /// looking it up by name.
    /// </summary>
    private static void buildSettings()
    {
        GameObject.Find("AltTesterDesktop").AddComponent<ApplicationFocusController>();
        // The palettes are written into the ThemeData asset before the settings panel itself
        // exists.
        setPalettes(ScriptableObject.Asset<ThemeData>());
        GameObject settings = new GameObject("CanvasSettingsPanel");
        // SettingsView sits on the canvas root, while its controls live under SettingsPanel one
        // level below it.
        SettingsView view = settings.AddComponent<SettingsView>();
        GameObject panel = child(settings, "SettingsPanel");
        panel.AddComponent<CanvasPanelController>();
        // The controls SettingsView finds by path, in the panel's order; it adds their listeners itself.
        string[] controls =
        {
            "Header/BackButton", "ThemeSettings/Dropdown", "HighlightColorSettings/ColorPicker", "HighlightWidthSettings/Slider",
            "HighlightWidthSettings/InputField (TMP)", "MaxFramerateSettings/Dropdown", "RunLiveUpdateInBackgroundSettings/Toggle",
            "LiveUpdateFrameRateSettings/Slider", "LiveUpdateFrameRateSettings/InputField (TMP)",
            "LiveUpdateFramerateAutoAdjustSettings/Toggle", "ShowDisabledObjectsAtSettings/Toggle",
            "CollapseHierarchyAtRefreshSettings/Toggle", "ZoomInWhenLiveUpdateSettings/Toggle",
            "AutoStartServerOnLaunchSettings/Toggle", "TestsAreSavedAt/Path", "TestsAreSavedAt/Browse",
            "DownloadCLIButton", "CheckServerUpdatesButton"
        };
        // Only the lookup matters here: the returned object is dropped, so the loop just makes
        // each listed path exist under the panel, in the array's order.
        foreach (string control in controls)
        {
            child(panel, control);
        }
        // The order of the options fixes the dropdown indices. For the theme, Dark is 0 and Light
        // is 1; for the frame rate, 15 is 0, up to Unlimited at 4.
        options(panel, "ThemeSettings/Dropdown", "Dark", "Light");
        options(panel, "MaxFramerateSettings/Dropdown", "15", "30", "60", "120", "Unlimited");
        // Only the range, 0.5 to 5, is set here; the slider's value and the input field beside it
        // are not touched.
        Slider width = child(panel, "HighlightWidthSettings/Slider").AddComponent<Slider>();
        width.minValue = 0.5f;
        width.maxValue = 5f;
        // The highlight colour picker with a slider per channel.
        GameObject picker = child(panel, "HighlightColorSettings/ColorPicker");
        picker.AddComponent<ColorPicker>();
        // The enum's ToString turns each channel into a path, so the sliders are found at
        // Body/RGB_R, Body/RGB_G and Body/RGB_B, and each slider's Type names the channel it
        // drives.
        foreach (ColorValueType channel in new[] { ColorValueType.RGB_R, ColorValueType.RGB_G, ColorValueType.RGB_B })
        {
            child(picker, "Body/" + channel).AddComponent<ColorSlider>().Type = channel;
        }
        // The preview image sits in the picker's Header, apart from the channel sliders in Body.
        view.HighlightColorPreviewImage = child(picker, "Header/PreviewImage").AddComponent<Image>();
        // This object is looked up from the whole scene rather than under the panel, and
        // GetComponent adds nothing, so a TMP_Dropdown must already be on it.
        view.ImageQualityDropDown = GameObject.Find("ImageQualityHolder/Dropdown").GetComponent<TMP_Dropdown>();
    }

    // Plain, readable palettes: light text on dark greys, dark text on light greys; blue buttons, orange warnings.
    private static void setPalettes(ThemeData theme)
    {
        // The font size and WarningColor have no Dark or Light variant, so both themes share them.
        theme.FontSize = 14;
        theme.WarningColor = rgb(0xE0A030);
        // The Dark set has nine colours, each passed through rgb, so all of them are fully opaque.
        theme.BackgroundColorDark = rgb(0x1E1E1E);
        theme.PanelColorDark = rgb(0x2D2D30);
        theme.ButtonColorDark = rgb(0x3A7BD5);
        theme.ButtonColorWarningDark = rgb(0xD9822B);
        theme.TextColorDark = rgb(0xE6E6E6);
        theme.InputBackgroundColorDark = rgb(0x3C3C3C);
        theme.DisableColorDark = rgb(0x808080);
        theme.DisableBackgroundColorDark = rgb(0x4A4A4A);
        theme.ErrorColorDark = rgb(0xE05252);
        // The Light set fills the same nine fields in the same order as the Dark set.
        theme.BackgroundColorLight = rgb(0xF5F5F5);
        theme.PanelColorLight = rgb(0xFFFFFF);
        theme.ButtonColorLight = rgb(0x2F6FC0);
        theme.ButtonColorWarningLight = rgb(0xC06A1A);
        theme.TextColorLight = rgb(0x1E1E1E);
        theme.InputBackgroundColorLight = rgb(0xE8E8E8);
        theme.DisableColorLight = rgb(0x9E9E9E);
        theme.DisableBackgroundColorLight = rgb(0xD6D6D6);
        theme.ErrorColorLight = rgb(0xC62828);
    }

    // The header's help button and profile button, the help overlay with its panel, the getting-started
    // guide (Content's pages, the sixth with the platform subpages) and the terms and conditions.
    private static void buildHelp()
    {
        // The header is found rather than created, and GetComponent expects a MainHeaderController
        // to be on it already.
        GameObject header = GameObject.Find("CanvasMainPanels/Header");
        MainHeaderController mainHeader = header.GetComponent<MainHeaderController>();
        // HelpButton is only assigned and gets no listener here; the profile button below is wired
        // to the header's own handler.
        mainHeader.HelpButton = child(header, "RightButtons/ShowHelpPanelButton").GetComponent<Button>();
        button(header, "RightButtons/ProfileButton", mainHeader.OnProfileButtonPressed);

        // The overlay controller sits on a new Help object, and its OverlayPanel is that object's
        // HelpPanel child.
        OverlayHelpController help = new GameObject("Help").AddComponent<OverlayHelpController>();
        help.OverlayPanel = child(help.gameObject, "HelpPanel");
        // HelpPanelController goes on that same panel, and its HelpPanel field points back at the
        // object it sits on.
        HelpPanelController helpPanel = help.OverlayPanel.AddComponent<HelpPanelController>();
        helpPanel.HelpPanel = help.OverlayPanel;
        // Each of the seven help buttons calls the HelpPanelController handler that matches its
        // name.
        button(help.OverlayPanel, "LogsButton", helpPanel.LogsButtonPressed);
        button(help.OverlayPanel, "GettingStartedGuideButton", helpPanel.GettingStartedGuideButtonPressed);
        button(help.OverlayPanel, "TermsAndConditionsButton", helpPanel.TermsAndConditionsButtonPressed);
        button(help.OverlayPanel, "DocsButton", helpPanel.DocsButtonPressed);
        button(help.OverlayPanel, "DiscordButton", helpPanel.DiscordButtonPressed);
        button(help.OverlayPanel, "FeedbackButton", helpPanel.FeedbackButtonPressed);
        button(help.OverlayPanel, "SupportEmailButton", helpPanel.SupportEmailPressed);

        // HelpPanelController takes the guide as Background's second child.
        GameObject guide = child(new GameObject("CanvasGettingStarted"), "Background");
        TMP_Text title = child(guide, "PanelBanner/Title").AddComponent<TextMeshProUGUI>();
        // The guide's controller sits on PanelGettingStarted, but its title, navigation and back
        // button are siblings under Background, and the CanvasPanelController goes on Background
        // itself.
        GettingStartedController steps = child(guide, "PanelGettingStarted").AddComponent<GettingStartedController>();
        steps.Title = title;
        steps.CanvasPanelController = guide.AddComponent<CanvasPanelController>();
        steps.PreviousButton = child(guide, "Navigation/PreviousButton").AddComponent<Button>();
        steps.PageNumber = child(guide, "Navigation/PageNumber").AddComponent<TextMeshProUGUI>();
        steps.NextButton = child(guide, "Navigation/NextButton").AddComponent<Button>();
        steps.BackButton = child(guide, "BackButton").AddComponent<Button>();
        // Pages one to four are reached through a child object, so both levels get made; Page5 has
        // no child. All five exist under Content before Page6 is reached below.
        string[] pages = { "Page1/NornenorWebsite", "Page2/Import1", "Page3/Import2", "Page4/EditorWindow", "Page5" };
        foreach (string page in pages)
        {
            child(guide, "PanelGettingStarted/Content/" + page);
        }
        steps.Content = child(guide, "PanelGettingStarted/Content");
        GameObject platforms = child(steps.Content, "Page6");
        // Concatenation gives AndroidSettings, iOSSettings, StandaloneSettings, MacOSSettings,
        // LinuxSettings and WebGLSettings, and all of them are made before
        // ChoosePlatformController is added to Page6.
        foreach (string platform in new[] { "Android", "iOS", "Standalone", "MacOS", "Linux", "WebGL" })
        {
            child(platforms, platform + "Settings");
        }
        platforms.AddComponent<ChoosePlatformController>();

        // On the terms canvas, the panel controller goes on TermsAndConditionsPanel and the terms
        // controller on the canvas root. The text deep in the scroll view is only made to exist.
        GameObject terms = new GameObject("CanvasTermsAndConditions");
        GameObject termsPanel = child(terms, "TermsAndConditionsPanel");
        termsPanel.AddComponent<CanvasPanelController>();
        child(termsPanel, "Container/Panel/Scroll View/Viewport/Content/Text");
        TermsAndConditionsController termsController = terms.AddComponent<TermsAndConditionsController>();
        // The accept and cancel buttons sit in Container and call the terms controller.
        button(termsPanel, "Container/AcceptButton", termsController.AcceptButtonPressed);
        button(termsPanel, "Container/CancelButton", termsController.CancelButtonPressed);
    }

    private static void buildLogs()
    {
        // The logs canvas is the only one in this file that is given a Canvas component.
        GameObject canvas = new GameObject("CanvasLogs");
        canvas.AddComponent<Canvas>();
        // LogsController sits on the canvas root so that the ScrollableElementsView under its
        // ScrollView can find it through GetComponentInParent.
        LogsController logs = canvas.AddComponent<LogsController>();
        GameObject panel = child(canvas, "LogsPanel");
        logs.LogsPanelController = panel.AddComponent<CanvasPanelController>();
        // LogEntry is a prefab, not a child of the panel; the only thing added to it here is a
        // text component.
        logs.LogEntry = GameObject.CreatePrefab("LogEntry");
        logs.LogEntry.AddComponent<TextMeshProUGUI>();
        logs.ScrollView = child(panel, "ScrollView").AddComponent<ScrollRect>();
        child(panel, "ScrollView/Viewport/Content").AddComponent<ScrollableElementsView>();
        logs.NotificationTextField = child(panel, "NotificationTextField").AddComponent<TextMeshProUGUI>();
        // Scene values: every level shown, and the list recycled every 100 to 10000 lines.
        logs.LogRecycleSlider = child(panel, "Options/LogRecycleSlider").AddComponent<Slider>();
        logs.LogRecycleSlider.minValue = 100;
        logs.LogRecycleSlider.maxValue = 10000;
        // CounterSliderChanged is called with each new value of the slider.
        logs.LogRecycleSlider.onValueChanged.AddPersistentListener(logs.CounterSliderChanged);
        logs.LogRecycleCounter = child(panel, "Options/LogRecycleCounter").AddComponent<TextMeshProUGUI>();
        // toggleOn adds each toggle and switches it on. ToggleLogToFile is added without that, so
        // its isOn stays at whatever a new Toggle starts with.
        logs.ToggleLogInfo = toggleOn(panel, "Options/ToggleLogInfo");
        logs.ToggleLogWarn = toggleOn(panel, "Options/ToggleLogWarn");
        logs.ToggleLogError = toggleOn(panel, "Options/ToggleLogError");
        logs.ToggleLogException = toggleOn(panel, "Options/ToggleLogException");
        logs.ToggleAutoScroll = toggleOn(panel, "Options/ToggleAutoScroll");
        logs.ToggleLogToFile = child(panel, "Options/ToggleLogToFile").AddComponent<Toggle>();
        // All six toggles, the file toggle included, report to the one DebugOptionsChanged
        // handler. The listeners are added only after the initial isOn values are set, so setting
        // those values never reaches the handler.
        foreach (Toggle toggle in new[] { logs.ToggleLogInfo, logs.ToggleLogWarn, logs.ToggleLogError, logs.ToggleLogException, logs.ToggleAutoScroll, logs.ToggleLogToFile })
        {
            toggle.onValueChanged.AddPersistentListener(logs.DebugOptionsChanged);
        }
        // Every button under Buttons is wired to a LogsController method; CloseButton calls Hide.
        button(panel, "Buttons/CopyButton", logs.Copy);
        button(panel, "Buttons/ClearButton", logs.Clear);
        button(panel, "Buttons/ScrollToTopButton", logs.ScrollToTop);
        button(panel, "Buttons/ScrollToBottomButton", logs.ScrollToBottom);
        button(panel, "Buttons/OpenLogsLocationButton", logs.OpenLogsLocation);
        button(panel, "Buttons/CloseButton", logs.Hide);
    }

    // The popups (the server download popup is the connection page's, built with it): the CLI download and
    // the new-version popup; the news banner and the debug shortcuts menu.
    private static void buildPopups()
    {
        // In the CLI popup, the controller sits on the canvas root and keeps the panel's
        // CanvasPanelController as ConfigureAIExtensionPanel.
        GameObject cliCanvas = new GameObject("CanvasConfigureAIExtensionPanel");
        ConfigureAIExtensionController cli = cliCanvas.AddComponent<ConfigureAIExtensionController>();
        GameObject cliPanel = child(cliCanvas, "ConfigureAIExtensionPanel");
        cli.ConfigureAIExtensionPanel = cliPanel.AddComponent<CanvasPanelController>();
        cli.PopupDescription = child(cliPanel, "Container/PopupDescription").AddComponent<TextMeshProUGUI>();
        cli.DontShowAgainToggle = child(cliPanel, "Container/DontShowAgainToggle").AddComponent<Toggle>();
        // The download button is the only one kept on the controller, and it is taken from the
        // return value of button.
        cli.DownloadButton = button(cliPanel, "Container/DownloadButton", cli.DownloadButtonPressed);
        // The not-now button calls LaterButtonPressed. The close button sits on the panel itself,
        // outside Container.
        button(cliPanel, "Container/NotNowButton", cli.LaterButtonPressed);
        button(cliPanel, "CloseButton", cli.CloseButtonPressed);

        // Hidden until the check finds a newer version (on Linux it finds no installer link at all).
        GameObject updateCanvas = new GameObject("CanvasNewVersionUpdate");
        NewVersionUpdateController update = updateCanvas.AddComponent<NewVersionUpdateController>();
        GameObject updatePanel = child(updateCanvas, "UpdatePanel");
        update.UpdatePanel = updatePanel.AddComponent<CanvasPanelController>();
        update.PopupDescription = child(updatePanel, "PopupDescription").AddComponent<TextMeshProUGUI>();
        button(updatePanel, "UpdateButton", update.UpdateButtonPressed);
        button(updatePanel, "NotNowButton", update.Hide);
        // Only the panel is switched off, and only after it is wired; the canvas that holds
        // NewVersionUpdateController stays active.
        updatePanel.SetActive(false);

        // The news banner gets just its text component; no controller or listener is added here.
        child(new GameObject("CanvasNewsBanner"), "NewsBanner/Text").AddComponent<TextMeshProUGUI>();

        // The shortcut menu's two buttons call its own TriggerTrackerSending and GetLatestNews.
        TestingShortcutsMenu shortcuts = new GameObject("TestingShortcutsMenu").AddComponent<TestingShortcutsMenu>();
        button(shortcuts.gameObject, "Shortcuts/SendTrackersButton", shortcuts.TriggerTrackerSending);
        button(shortcuts.gameObject, "Shortcuts/GetLatestNewsButton", shortcuts.GetLatestNews);
    }

    /// <summary>
    /// Wires pressed to the click event of the Button already on the object at path, and returns
    /// that Button. GetComponent adds nothing, so the object must carry a Button before this is
    /// called.
    /// </summary>
    private static Button button(GameObject parent, string path, UnityAction pressed)
    {
        Button button = child(parent, path).GetComponent<Button>();
        button.onClick.AddPersistentListener(pressed);
        return button;
    }

    /// <summary>
    /// Adds a TMP_Dropdown at path and appends the names as its options in the order given, so the
    /// first name is index 0. With no names, the dropdown gets an empty option list.
    /// </summary>
    private static void options(GameObject parent, string path, params string[] names)
    {
        child(parent, path).AddComponent<TMP_Dropdown>().AddOptions(new List<string>(names));
    }

    /// <summary>
    /// Splits a 0xRRGGBB integer into three bytes. For 0x123456, hex &gt;&gt; 16 gives 0x12, the
    /// byte cast of hex &gt;&gt; 8 keeps 0x34, and the cast of hex keeps 0x56, so the colour is
    /// (18, 52, 86) with alpha 255. The casts drop any bits above the lowest 24.
    /// </summary>
    private static Color rgb(int hex)
    {
        return new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);
    }
}
