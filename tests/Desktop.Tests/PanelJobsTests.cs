/*
 * Jobs 45-67 through the start (settings, logs, licence texts, downloads, news, help, guide, terms,
 * versions, tracking), driven through the console as a user does, with the vendor site stand-in, and the
 * rules their paths rest on: settings defaults and Lite overrides, path checks, log filtering, version
 * comparison and the terms' parsing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AltTester.AltTesterSDK.Driver;
using AltTesterDesktop.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class PanelJobsTests
{
    /// <summary>
    /// Both are read through Instance on each use, so after a Restart they reach whatever Instance
    /// holds at that point.
    /// </summary>
    private static SettingsData settings => AltTesterDesktopController.Instance.SettingsData;
    private static ThemeData theme => AltTesterDesktopController.Instance.ThemeData;

    // Jobs 56, 58 (Linux: no installer link, so no popup), 59, 65 and 67 (a debug build keeps the shortcuts menu), and the defaults.
    [Fact]
    public void AFreshStartFetchesSdkVersionsAndNewsShowsVersionsAndDefaultSettings()
    {
        using Desktop desktop = new Desktop();
        // Starts with no server and no app, so the news, versions and defaults come from the start
        // alone.
        desktop.Start();
        VersionsController versions = Desktop.Find<VersionsController>("CanvasMainPanels/Header/Versions");
        NewVersionUpdateController update = Desktop.Find<NewVersionUpdateController>("CanvasNewVersionUpdate");

        // The news arrives later, so the banner is checked only once NewsLoaded is set.
        Assert.True(desktop.WaitFor(() => AltTesterDesktopController.Instance.NewsLoaded));
        Assert.StartsWith("Version 2.2.0 of the program is out", NewsBannerController.Instance.BannerNewsText.text);
        Assert.True(NewsBannerController.Instance.BannerNews.activeInHierarchy);
        Assert.Equal("2.2.*, 2.1.*, 1.0.*", SubscriptionController.SupportedSdkVersion);
        Assert.Equal("AltTester® Desktop v.2.1.3", versions.AltTesterDesktopVersionInputFieldText.text);
        Assert.Equal("AltDriver v.2.2.0", versions.DriverVersionInputFieldText.text);
        Assert.False(update.UpdatePanel.gameObject.activeSelf);
        // LeftControl is held while D is pressed to open the shortcuts menu, whose
        // SendTrackersButton prints the tracking call's line.
        desktop.Run("key LeftControl down", "key D", "wait 0.1", "key LeftControl up", "click SendTrackersButton");
        Assert.Contains("sendTrackerPeriodically is called", desktop.Printed);

        // The tests folder defaults to .alttester under the home directory.
        Assert.Equal(Path.Combine(Desktop.Home, ".alttester"), settings.TestsPath);
        Assert.Equal(UITheme.Dark, settings.UITheme);
        Assert.Equal(theme.BackgroundColorDark, theme.BackgroundColor);
        Assert.Equal(new AltColor(1, 0, 0, 0.7f), settings.HighlightColor);
        // One tuple comparison covers four values, so a failure prints all of them.
        Assert.Equal((1.05f, 60, 24, 100), (settings.HighlightWidth, settings.MaxFrameRate, settings.LiveUpdateFrameRate, settings.ImageQuality));
        // The player loop's target frame rate follows MaxFrameRate.
        Assert.Equal(60, Application.targetFrameRate);
        Assert.True(settings.AutoStartServerOnLaunch);
        // All five options are off by default; any one of them being true fails the assertion.
        Assert.False(settings.BackgroundLiveUpdate || settings.ShowDisabledObjects || settings.CollapseHierarchyAtRefresh
            || settings.ZoomInWhenLiveUpdate || settings.LiveUpdateFrameRateAutoAdjust);
    }

    [Fact]
    public void SettingsOpenFromTheHeaderAndBackClosesThemAndRedrawsTheHighlights()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        GameObject panel = Desktop.Find<SettingsView>("CanvasSettingsPanel").SettingsPanelCanvas.gameObject;
        // The counter is attached before the panel opens, so any highlight redraw caused by the
        // open and back clicks is counted.
        int redraws = 0;
        Action redraw = () => redraws++;
        UiEvents.Instance.HighlightColorChanged += redraw;

        desktop.Run("click SettingsButton");
        Assert.True(panel.activeInHierarchy);
        desktop.Run("click SettingsPanel/Header/BackButton");
        // The handler is detached before the assertions, so the count stops at what the clicks
        // caused and no handler stays on the event if an assertion fails.
        UiEvents.Instance.HighlightColorChanged -= redraw;
        Assert.False(panel.activeInHierarchy);
        // Exactly one redraw happens for the open and back clicks together.
        Assert.Equal(1, redraws);
    }

    [Fact]
    public void TheLightThemeRecoloursThePanelsAndSurvivesARestart()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        // Option 1 is the light theme, and the path field takes the light panel colour at once.
        desktop.Run("click SettingsButton", "choose ThemeSettings/Dropdown 1");
        Assert.Equal(theme.BackgroundColorLight, theme.BackgroundColor);
        Assert.Equal(theme.PanelColorLight, Desktop.Find<Image>("TestsAreSavedAt/Path").color);

        // After Restart, the light theme and the dropdown value must come back from what was
        // saved.
        desktop.Restart();
        desktop.Run("click SettingsButton");
        Assert.Equal(theme.BackgroundColorLight, theme.BackgroundColor);
        Assert.Equal(1, Desktop.Find<TMP_Dropdown>("ThemeSettings/Dropdown").value);
    }

    [Fact]
    public void HighlightColourAndWidthAreSavedAndComeBackAfterARestart()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        // Setting red to 0 and green to 1, starting from the default red, gives pure green; alpha
        // stays at its 0.7 default.
        desktop.Run("click SettingsButton", "slide HighlightColorSettings/ColorPicker/Body/RGB_R/Slider 0",
            "slide HighlightColorSettings/ColorPicker/Body/RGB_G/Slider 1", "slide HighlightWidthSettings/Slider 2.5");
        Assert.Equal(new AltColor(0, 1, 0, 0.7f), settings.HighlightColor);
        // The preview is compared with an opaque green, since Color(0, 1, 0) has alpha 1.
        Assert.Equal(new Color(0, 1, 0), Desktop.Find<Image>("HighlightColorSettings/ColorPicker/Header/PreviewImage").color);
        // The input field mirrors the width slider as text.
        Assert.Equal("2.5", Desktop.Find<TMP_InputField>("HighlightWidthSettings/InputField (TMP)").text);

        desktop.Restart();
        desktop.Run("click SettingsButton");
        Assert.Equal(new AltColor(0, 1, 0, 0.7f), settings.HighlightColor);
        Assert.Equal(2.5f, settings.HighlightWidth);
        Assert.Equal(1, Desktop.Find<Slider>("HighlightColorSettings/ColorPicker/Body/RGB_G/Slider").value);
    }

    [Fact]
    public void FrameRatesSetThePlayerLoopAndTheLiveStreamAndDropWithoutFocusUnlessLiveUpdateRunsInBackground()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        // Option 0 sets 15 frames per second, and losing focus drops the loop to 5.
        desktop.Run("click SettingsButton", "choose MaxFramerateSettings/Dropdown 0", "focus off");
        Assert.Equal(5, Application.targetFrameRate);
        desktop.Run("focus on");
        Assert.Equal(15, Application.targetFrameRate);
        // With live update allowed in the background, losing focus keeps the loop at 15.
        desktop.Run("click RunLiveUpdateInBackgroundSettings/Toggle", "focus off");
        Assert.Equal(15, Application.targetFrameRate);
        // Turning auto adjust on disables the live update slider, and its last value of 12 stays
        // saved.
        desktop.Run("focus on", "slide LiveUpdateFrameRateSettings/Slider 12", "click LiveUpdateFramerateAutoAdjustSettings/Toggle");
        Assert.Equal(12, settings.LiveUpdateFrameRate);
        Assert.False(Desktop.Find<Slider>("LiveUpdateFrameRateSettings/Slider").interactable);

        desktop.Restart();
        // After Restart, the saved 15 and the live update settings are back.
        Assert.Equal(15, Application.targetFrameRate);
        Assert.Equal((12, true, true), (settings.LiveUpdateFrameRate, settings.BackgroundLiveUpdate, settings.LiveUpdateFrameRateAutoAdjust));
    }

    // Jobs 49 and 50: stored as the code reads them (hierarchy lookups, refresh, live zoom, the auto-start of job 2).
    [Fact]
    public void HierarchyZoomAndAutoStartTogglesAreSavedAndComeBackAfterARestart()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        // Each click flips a default: the first three go from off to on, and auto start goes from
        // on to off.
        desktop.Run("click SettingsButton", "click ShowDisabledObjectsAtSettings/Toggle", "click CollapseHierarchyAtRefreshSettings/Toggle",
            "click ZoomInWhenLiveUpdateSettings/Toggle", "click AutoStartServerOnLaunchSettings/Toggle");
        Assert.True(settings.ShowDisabledObjects && settings.CollapseHierarchyAtRefresh && settings.ZoomInWhenLiveUpdate);
        Assert.False(settings.AutoStartServerOnLaunch);

        desktop.Restart();
        desktop.Run("click SettingsButton");
        Assert.True(settings.ShowDisabledObjects && settings.CollapseHierarchyAtRefresh && settings.ZoomInWhenLiveUpdate);
        Assert.False(settings.AutoStartServerOnLaunch);
        // After the restart, the toggles show the saved values, not the defaults.
        Assert.False(Desktop.Find<Toggle>("AutoStartServerOnLaunchSettings/Toggle").isOn);
        Assert.True(Desktop.Find<Toggle>("ShowDisabledObjectsAtSettings/Toggle").isOn);
    }

    // Job 51 with its path checks: a missing folder or a file is refused; a quoted existing folder becomes the
    // new root, and the terms and the running log file move there.
    [Fact]
    public void TheTestsFolderIsCheckedAndAChangeMovesTheTermsAndTheLogFile()
    {
        using Desktop desktop = new Desktop();
        // moved is created up front and file.txt is a plain file, which gives one valid folder and
        // one path that exists but is not a folder.
        string old = Path.Combine(Desktop.Home, ".alttester"), moved = Directory.CreateDirectory(Path.Combine(Desktop.Home, "moved")).FullName;
        File.WriteAllText(Path.Combine(Desktop.Home, "file.txt"), "");
        desktop.Start();
        // The terms file is written into the default folder some time after the start.
        Assert.True(desktop.WaitFor(() => File.Exists(Path.Combine(old, "TermsAndConditions.txt"))));
        // Logging to file is turned on first, so the running log file exists in the old folder and
        // the message logged before the move goes into it.
        desktop.Run("click Options/ToggleLogToFile", "click SettingsButton");
        Debug.Log("before the move");
        desktop.Run("wait 0.1");
        Button browse = Desktop.Find<Button>("TestsAreSavedAt/Browse");
        Image field = Desktop.Find<Image>("TestsAreSavedAt/Path");

        foreach (string refused in new[] { Path.Combine(Desktop.Home, "missing"), Path.Combine(Desktop.Home, "file.txt") })
        {
            // A missing path and a file path get the same error. Both leave the browse button
            // disabled, the field tinted, and the saved path unchanged.
            desktop.Run("type TestsAreSavedAt/Path " + refused);
            Assert.Contains($"[Error] The path \"{refused}\" does not exist.", desktop.Printed);
            Assert.False(browse.interactable);
            Assert.Equal(new Color32(128, 89, 89, 255), (Color32)field.color);
            Assert.Equal(old, settings.TestsPath);
        }

        // The double quotes keep the spaces as part of the typed text; the field trims the spaces
        // and the single quotes and keeps only the folder path.
        desktop.Run($"type TestsAreSavedAt/Path \"  '{moved}' \"");
        Assert.Equal(moved, settings.TestsPath);
        Assert.True(browse.interactable);
        Assert.Equal(theme.AccentedColor, field.color);
        // The terms file moves rather than being copied: the new folder has it and the old one no
        // longer does.
        Assert.True(File.Exists(Path.Combine(moved, "TermsAndConditions.txt")));
        Assert.False(File.Exists(Path.Combine(old, "TermsAndConditions.txt")));
        // The old DesktopLogs folder is left empty, and the new one holds a single file that
        // already contains the line logged before the move, so the running file moved with the
        // folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(old, "DesktopLogs")));
        Assert.Contains("before the move", File.ReadAllText(Directory.GetFiles(Path.Combine(moved, "DesktopLogs")).Single()));
    }

    // Jobs 52 and 55: a Lite server (FREEMIUM in its handshake) forces the Lite values over the saved Pro ones
    // and shows the Lite tier with its allowance; a server of another licence brings the Pro values back.
    [Fact]
    public void ALiteServerForcesTheLiteDefaultsAndShowsItsAllowanceAndAnotherLicenceRestoresTheSavedValues()
    {
        using Desktop desktop = new Desktop();
        // A Lite server and a plain server run side by side, and the settings are changed before
        // either is connected.
        int lite = desktop.StartServer("--lite"), plain = desktop.StartServer();
        desktop.Start();
        // The values set here become the Pro values: light theme, width 2.5, frame rate option 0
        // (15), and disabled objects shown.
        desktop.Run("click SettingsButton", "choose ThemeSettings/Dropdown 1", "slide HighlightWidthSettings/Slider 2.5",
            "choose MaxFramerateSettings/Dropdown 0", "click ShowDisabledObjectsAtSettings/Toggle");
        TMP_Text serverType = Desktop.Find<TMP_Text>("FirstRow/ServerType");

        desktop.ConnectTo(lite, 0);
        Assert.True(desktop.WaitFor(() => serverType.text == "Lite Server"));
        Assert.StartsWith("Your subscription allows you to connect 2 apps/games and 2 AltTester® Drivers at the same time.",
            Desktop.Find<TMP_Text>("DesktopMessageText").text);
        // While connected to the Lite server, the dark theme and the Lite values are forced: width
        // 1.05, 60 frames, live updates at 5, and no disabled objects.
        Assert.Equal(theme.BackgroundColorDark, theme.BackgroundColor);
        Assert.Equal((1.05f, 60, 5, false), (settings.HighlightWidth, settings.MaxFrameRate, settings.LiveUpdateFrameRate, settings.ShowDisabledObjects));
        Assert.Equal(60, Application.targetFrameRate);
        // Meanwhile, the values chosen above are kept in the Pro fields.
        Assert.Equal((UITheme.Light, 2.5f, 15, true), (settings.UITheme, settings.HighlightWidthPro, settings.MaxFrameRatePro, settings.ShowDisabledObjectsPro));

        desktop.Run("click ServerSettings/Header/ServerActionButton");
        desktop.ConnectTo(plain, 0);
        // The live update rate returning to 24 is the sign that the Pro values were restored.
        Assert.True(desktop.WaitFor(() => settings.LiveUpdateFrameRate == 24));
        Assert.Equal(theme.BackgroundColorLight, theme.BackgroundColor);
        Assert.Equal((2.5f, 15, true), (settings.HighlightWidth, settings.MaxFrameRate, settings.ShowDisabledObjects));
        Assert.Equal(15, Application.targetFrameRate);
    }

    // Job 53 with the log filtering: levels by their toggles, coloured by the theme, timestamped, truncated,
    // recycled; copy, clear and scroll.
    [Fact]
    public void TheLogsPanelFiltersColoursCopiesClearsScrollsAndRecyclesTheLog()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        LogsController logs = Desktop.Find<LogsController>("CanvasLogs");
        // shown() reads the panel's entries again on each call.
        Func<string[]> shown = () => logs.GetElements().Cast<string>().ToArray();
        // Clear empties the log before the test adds its own entries.
        desktop.Run("click ShowHelpPanelButton", "wait 0.1", "click HelpPanel/LogsButton", "click Buttons/ClearButton");
        // The open panel sits at an x below 1000, and closing it moves it past 1000.
        Assert.True(logs.LogsPanelController.transform.localPosition.x < 1000);

        Debug.Log("info A");
        Debug.LogWarning("warn A");
        Debug.LogError("error A");
        Debug.Log(new string('x', 400));
        // The info and warning toggles go off after the first four entries are logged. The A
        // entries stay shown, so the toggles filter only what is logged afterwards.
        desktop.Run("wait 0.1", "click Options/ToggleLogInfo", "click Options/ToggleLogWarn");
        Debug.Log("info B");
        Debug.LogWarning("warn B");
        Debug.LogException(new InvalidOperationException("exception B"));
        desktop.Run("wait 0.1");
        string hex(Color color) => "<#" + ColorUtility.ToHtmlStringRGB(color) + ">";
        // Info lines take the theme's ButtonColor. The {{4}} in the interpolated string yields the
        // regex quantifier {4}, so the pattern matches a yyyy-MM-dd HH:mm:ss timestamp.
        Assert.Contains(shown(), line => Regex.IsMatch(line, $"^{hex(theme.ButtonColor)}\\d{{4}}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d: info A</color>$"));
        Assert.Contains(shown(), line => line.StartsWith(hex(theme.WarningColor)) && line.EndsWith(": warn A</color>"));
        Assert.Contains(shown(), line => line.StartsWith(hex(theme.ErrorColor)) && line.EndsWith(": error A</color>"));
        // The 400-character message is cut to its first 300 characters.
        Assert.Contains(shown(), line => line.EndsWith(": " + new string('x', 300) + "</color>"));
        // Of the B entries only the exception shows, because errors and exceptions were not
        // switched off.
        Assert.DoesNotContain(shown(), line => line.Contains(" B</color>") && !line.Contains("exception B"));
        Assert.Contains(shown(), line => line.Contains("InvalidOperationException: exception B"));
        // The info toggle is saved as the string False.
        Assert.Equal("False", PlayerPrefs.GetString("DEBUG_LOG_INFO"));

        desktop.Run("click Buttons/CopyButton", "click Buttons/ScrollToTopButton");
        // The copied text reaches the console output as a clipboard line holding the whole log
        // text.
        Assert.Contains("clipboard: " + logs.LogsData.LogText, desktop.Printed);
        // The entry after an error starts a line of its own, below the error's stack trace.
        Assert.Matches(@"(?m)^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d: x{300}$", logs.LogsData.LogText.ToString());
        Assert.Equal("Logs copied", logs.NotificationTextField.text);
        // For a ScrollRect, a normalized vertical position of 1 is the top and 0 is the bottom.
        Assert.Equal(1, logs.ScrollView.verticalNormalizedPosition);
        desktop.Run("click Buttons/ScrollToBottomButton", "click Buttons/ClearButton", "slide Options/LogRecycleSlider 100");
        Assert.Equal(0, logs.ScrollView.verticalNormalizedPosition);
        Assert.Empty(shown());
        // The recycle slider sets the count, which is both saved and shown as 100.
        Assert.Equal((100, "100"), (PlayerPrefs.GetInt("DEBUG_LOG_RECYCLE_COUNT"), logs.LogRecycleCounter.text));
        // 100 errors reach the recycle count of 100, and the list is found empty afterwards.
        for (int i = 0; i < 100; i++)
        {
            Debug.LogError("line " + i);
        }
        desktop.Run("wait 0.1", "click Buttons/CloseButton");
        Assert.Empty(shown());
        Assert.True(logs.LogsPanelController.transform.localPosition.x > 1000);
    }

    [Fact]
    public void LoggingToAFileWritesUnderTheTestsFolderAndCopiesItsPath()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        LogsController logs = Desktop.Find<LogsController>("CanvasLogs");
        // While logging to file is off, the location button only asks for it to be turned on.
        desktop.Run("click Buttons/OpenLogsLocationButton");
        Assert.Equal("Select Log To File", logs.NotificationTextField.text);
        desktop.Run("click Options/ToggleLogToFile");
        // 25 lines are logged after the option is turned on.
        for (int i = 0; i < 25; i++)
        {
            Debug.Log("line " + i);
        }
        desktop.Run("wait 0.1", "click Buttons/OpenLogsLocationButton");
        string folder = Path.Combine(desktop.TestsPath, "DesktopLogs");
        Assert.True(desktop.WaitFor(() => Directory.GetFiles(folder, "*.log").Length == 1));
        string file = Directory.GetFiles(folder, "*.log").Single();
        // The file is named with 14 digits under DesktopLogs.
        Assert.Matches(@"/DesktopLogs/\d{14}\.log$", file);
        Assert.Contains("clipboard: " + file, desktop.Printed);
        Assert.Equal("Path to logs copied", logs.NotificationTextField.text);
        // The file is written after the lines are logged, so the test waits for the last line to
        // appear.
        Assert.True(desktop.WaitFor(() => File.ReadAllText(file).Contains(": line 24")));
        // The option is saved as the string True.
        Assert.Equal("True", PlayerPrefs.GetString("DEBUG_LOG_TO_FILE"));
    }

    // Job 57: the Start Server tab finds no server and offers it; Download installs it; Settings' check then
    // finds an outdated one and offers the update.
    [Fact]
    public void TheServerIsOfferedDownloadedAndLaterOfferedAsAnUpdate()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        ServerDownloadController popup = Desktop.Find<ServerDownloadController>("CanvasConfigureServerPanel");
        // The server is expected in a Server folder under the tests path.
        string server = Path.Combine(desktop.TestsPath, "Server");
        // With no server there, the download popup opens at start.
        Assert.True(desktop.WaitFor(() => popup.IsPopupOpen));
        Assert.StartsWith("We couldn't find <b>AltTester® Server</b>", popup.PopupDescription.text);

        desktop.Run("click ServerDownloadPanel/DownloadButton");
        // 20 is passed as WaitFor's limit, since the download takes longer.
        Assert.True(desktop.WaitFor(() => !popup.IsPopupOpen, 20));
        Assert.True(File.Exists(Path.Combine(server, "AltTesterServer")));
        Assert.Equal("2.1.3", File.ReadAllText(Path.Combine(server, "version.txt")));
        Assert.True(popup.IsServerAvailable);

        // Rewriting version.txt to 2.0.0, older than the 2.1.3 on offer, makes the next check find
        // an outdated server.
        File.WriteAllText(Path.Combine(server, "version.txt"), "2.0.0");
        desktop.Run("click SettingsButton", "click CheckServerUpdatesButton");
        Assert.True(desktop.WaitFor(() => popup.IsPopupOpen));
        Assert.StartsWith("A new version of <b>AltTester® Server (2.1.3)</b> is available.", popup.PopupDescription.text);
        Assert.Equal("Update", popup.DownloadButton.GetComponentInChildren<TMP_Text>().text);
        desktop.Run("click ServerDownloadPanel/CancelButton");
        Assert.False(popup.IsPopupOpen);
        // Cancel saves DontShowServerUpdatePopupAgain as 1.
        Assert.Equal(1, PlayerPrefs.GetInt("DontShowServerUpdatePopupAgain"));
    }

    // Job 61: the CLI popup waits behind the server popup, downloads the CLI into the home and adds the PATH line.
    [Fact]
    public void TheCliIsOfferedAtStartDownloadedIntoTheHomeAndShownInstalledFromSettings()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        ConfigureAIExtensionController popup = Desktop.Find<ConfigureAIExtensionController>("CanvasConfigureAIExtensionPanel");
        GameObject panel = popup.ConfigureAIExtensionPanel.gameObject;
        // The CLI popup shows only after the server popup is cancelled.
        Assert.True(desktop.WaitFor(() => Desktop.Find<ServerDownloadController>("CanvasConfigureServerPanel").IsPopupOpen));
        desktop.Run("click ServerDownloadPanel/CancelButton");
        Assert.True(desktop.WaitFor(() => panel.activeSelf));
        Assert.StartsWith("Boost your productivity with the <b>AltTester® CLI</b>", popup.PopupDescription.text);

        desktop.Run("click ConfigureAIExtensionPanel/Container/DownloadButton");
        // The description's ending marks a finished install, and 20 is the wait's limit.
        Assert.True(desktop.WaitFor(() => popup.PopupDescription.text.EndsWith("Open a new terminal to start using <b>alttester</b>."), 20));
        string cli = Path.Combine(Desktop.Home, ".alttester", "CLI");
        Assert.True(File.Exists(Path.Combine(cli, "alttester")));
        // The line appended to .bashrc adds the CLI folder to PATH.
        Assert.Contains($"export PATH=\"$PATH:{cli}\"", File.ReadAllText(Path.Combine(Desktop.Home, ".bashrc")));
        desktop.Run("click ConfigureAIExtensionPanel/Container/NotNowButton");
        Assert.False(panel.activeSelf);
        Assert.Equal(1, PlayerPrefs.GetInt("DontShowAIExtensionPopupAgain"));

        // Asking again from Settings reports the installed CLI and its version.
        desktop.Run("click SettingsButton", "click DownloadCLIButton", "wait 0.5");
        Assert.True(panel.activeSelf);
        Assert.StartsWith("The <b>AltTester® CLI (1.0.0)</b> is already installed at:", popup.PopupDescription.text);
    }

    [Fact]
    public void HelpOpensTheDocsDiscordFeedbackAndASupportMailWithTheKeyAndTheLogs()
    {
        using Desktop desktop = new Desktop();
        // The message logged before the clicks appears in the support mail's body.
        desktop.Start();
        Debug.Log("something to report");
        // Each Help button opens its target, which shows up in the console as an open: line.
        desktop.Run("wait 0.1", "click ShowHelpPanelButton", "wait 0.1", "click HelpPanel/DocsButton", "click HelpPanel/DiscordButton",
            "click HelpPanel/FeedbackButton", "click HelpPanel/SupportEmailButton");
        Assert.Contains("open: https://docs.example/desktop/latest/home.html", desktop.Printed);
        Assert.Contains("open: https://discord.gg/ExampleInvite", desktop.Printed);
        Assert.Contains("open: https://forms.gle/ExampleForm", desktop.Printed);
        Assert.Contains("open: mailto:support@helpdesk.example?subject=AltTester%C2%AE%20Desktop%20Support%20Request&body=", desktop.Printed);
        // The mail body is percent-encoded; the licence key line is empty here and is followed by
        // the logs section.
        Assert.Contains("License%20Key%3A%20%0A%0A%0ALogs%3A%0A%0A", desktop.Printed);
        Assert.Contains("something%20to%20report", desktop.Printed);
    }

    [Fact]
    public void TheGuideShowsOnAFreshProfileStepsToItsEndIsNotShownAgainAndOpensFromHelp()
    {
        using Desktop desktop = new Desktop();
        // On a fresh profile the guide opens at page 1 of 6.
        desktop.Start();
        GettingStartedController guide = Desktop.Find<GettingStartedController>("PanelGettingStarted");
        GameObject canvas = guide.CanvasPanelController.gameObject;
        Assert.True(canvas.activeSelf);
        Assert.Equal("1/6", guide.PageNumber.text);
        // Five Next clicks reach page 6, where the Next button reads Close.
        for (int i = 0; i < 5; i++)
        {
            desktop.Run("click Navigation/NextButton");
        }
        Assert.Equal(("6/6", "Close"), (guide.PageNumber.text, guide.NextButton.GetComponentInChildren<TMP_Text>().text));
        Assert.Equal("Getting Started Guide (Unity) - Step 3: Instrument your app", guide.Title.text);
        Assert.True(guide.Content.transform.Find("Page6/AndroidSettings").gameObject.activeInHierarchy);
        // The sixth click closes the guide and saves that it was shown.
        desktop.Run("click Navigation/NextButton");
        Assert.False(canvas.activeSelf);
        Assert.Equal(1, PlayerPrefs.GetInt("GettingStartedWasDisplayed"));

        desktop.Restart();
        // After Restart, the guide is looked up again rather than through the references taken
        // before it.
        Assert.False(GameObject.Find("CanvasGettingStarted").transform.GetChild(0).gameObject.activeSelf);
        desktop.Run("click ShowHelpPanelButton", "wait 0.1", "click HelpPanel/GettingStartedGuideButton");
        // Opened from Help, the guide starts again at page 1.
        Assert.True(GameObject.Find("CanvasGettingStarted/Background").activeSelf);
        Assert.Equal("1/6", Desktop.Find<TMP_Text>("Navigation/PageNumber").text);
    }

    // Jobs 64 and 66 with the terms' parsing and version rule: the page's main part as rich text, kept in the
    // tests folder; accepting sends the tracking line and lasts until the page's version changes.
    [Fact]
    public void TheTermsAreShownAcceptedWithATrackingPostAndAskedAgainForANewVersion()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        // The terms panel and its text are static members.
        GameObject panel = TermsAndConditionsController.TermsAndConditionsPanel.gameObject;
        string file = Path.Combine(desktop.TestsPath, "TermsAndConditions.txt");
        Assert.True(desktop.WaitFor(() => File.Exists(file)));
        // Joining with an empty first and last item makes the text start and end with a newline;
        // the link is built from the ALTTESTERDOTCOM environment variable.
        string expected = string.Join(Environment.NewLine, "", "<size=24><b>Terms and Conditions</b></size>", "", "Version:1.0.0", "",
            "<size=16>1. About these terms</size>", "",
            "<b>Stand-in terms.</b> These terms come from the vendor site stand-in and govern the use of the program on this machine.", "",
            "<size=16>2. What you agree to</size>", "", "<indent=1%>• <i>As it is:</i> you use the software as it is.</indent>",
            "<indent=1%>• Anonymous usage data is sent only while tracking is switched on.</indent>",
            "Questions: see <link=\"" + Environment.GetEnvironmentVariable("ALTTESTERDOTCOM") + "/terms-and-conditions/\">this page</link>.", "");
        // The saved copy and the shown text are the same rich text.
        Assert.Equal(expected, File.ReadAllText(file));
        Assert.Equal(expected, TermsAndConditionsController.TermsAndConditionsText.text);
        Assert.True(panel.activeSelf);

        desktop.Run("click TermsAndConditionsPanel/Container/AcceptButton");
        Assert.False(panel.activeSelf);
        // The accepted version is stored as the page's version line.
        Assert.Equal((1, "Version:1.0.0"), (PlayerPrefs.GetInt("TermsAndConditionsAccepted"), PlayerPrefs.GetString("TermsAndConditionsAcceptedVersion")));
        // Returns null until the tracking file exists and holds the accepted line.
        Func<string> accepted = () => File.Exists(Desktop.TrackingFile)
            ? File.ReadAllLines(Desktop.TrackingFile).FirstOrDefault(line => line.Contains("details=\"accepted\"")) : null;
        Assert.True(desktop.WaitFor(() => accepted() != null));
        // The line holds the program name and version, the T_AND_C category, an instance id, the
        // details, and a trailing number.
        Assert.Matches("^AltTesterDesktop2\\.1\\.3,category=T_AND_C instance_id=\"\\w+\",details=\"accepted\" \\d+$", accepted());

        // The check runs again at each start: the same version keeps the terms accepted, a new one asks again.
        desktop.Restart();
        // With the same version, the panel stays hidden and the terms stay accepted.
        Assert.True(desktop.WaitFor(() => !TermsAndConditionsController.TermsAndConditionsPanel.gameObject.activeSelf));
        Assert.True(TermsAndConditionsController.TermsAndConditionsAccepted);
        // Offline, the copy kept in the tests folder stands for the page (in a process that starts without the version).
        Desktop.StopSite();
        // Clearing the acceptance, and the private static currentVersion by reflection, gives a
        // start without the version. The field is found by its name, so renaming it breaks this
        // test.
        TermsAndConditionsController.TermsAndConditionsAccepted = false;
        typeof(TermsAndConditionsController).GetField("currentVersion", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
        desktop.Restart();
        // With the site stopped, the kept copy is read, its version matches the saved one, and the
        // terms count as accepted again.
        Assert.True(desktop.WaitFor(() => TermsAndConditionsController.TermsAndConditionsAccepted));
        Assert.Equal(expected, TermsAndConditionsController.TermsAndConditionsText.text);
        // An older accepted version makes the next start ask again.
        PlayerPrefs.SetString("TermsAndConditionsAcceptedVersion", "Version:0.9.0");
        desktop.Restart();
        Assert.True(desktop.WaitFor(() => !TermsAndConditionsController.TermsAndConditionsAccepted));
        Assert.True(TermsAndConditionsController.TermsAndConditionsPanel.gameObject.activeSelf);
    }

    [Fact]
    public void DecliningTheTermsQuitsAndClearsTheAcceptance()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        // The controller is found before the click, because declining ends the program.
        TermsAndConditionsController terms = Desktop.Find<TermsAndConditionsController>("CanvasTermsAndConditions");
        desktop.Run("click TermsAndConditionsPanel/Container/CancelButton");
        // terms == null goes through UnityEngine.Object's overloaded equality, which is true for a
        // destroyed object; Assert.Null would not see that.
        Assert.True(terms == null);
        // The default of -1 tells a missing key apart from one stored as 0, and declining stores
        // 0.
        Assert.Equal(0, PlayerPrefs.GetInt("TermsAndConditionsAccepted", -1));
    }
}
