/*
 * The recorder jobs (39-44) from the start, while inspecting an app stand-in: start, stop and resume; steps
 * recorded from the hierarchy, screenshot and element info views, shown as numbered lines; the rules they rest
 * on (merging, path variables, value escaping, each language's test as the panel copies it) with steps
 * registered as those views register them; the input options; quick replay in Python and Robot to its verdict;
 * the feedback link.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AltTester.AltTesterSDK.Driver;
using Assets.Scripts_Prefabs.Recorder;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// xUnit builds a new instance for every test and calls Dispose after it. Each test therefore
/// begins with its own server and app, with the app inspected and recording already started.
/// </summary>
public class RecorderTests : IDisposable
{
    /// <summary>
    /// Drives the desktop UI through script commands such as click, wait, mouse, key, choose and
    /// type. It also owns the server and app started in the constructor, and Dispose releases them.
    /// </summary>
    private readonly Desktop desktop = new Desktop();
    private readonly RecorderController recorder;
    /// <summary>
    /// The port returned by StartServer is used to launch the app and to connect to it. Tests also
    /// expect it to appear in the generated driver setup, such as Python's AltDriver(port=...) and
    /// Robot's Initialize AltDriver line.
    /// </summary>
    private readonly int port;

    // Inspects the app from its row, opens the recorder and starts recording.
    public RecorderTests()
    {
        // The order matters: the app is launched against the server's port, and only then is the
        // desktop started and connected to that same port.
        port = desktop.StartServer();
        desktop.StartApp(port, "GameOne", "--app-id one");
        desktop.Start();
        desktop.ConnectTo(port, 1);
        // The row must be expanded before its connect button can be clicked.
        desktop.Run("click AppItemPrefab(Clone)/ExpandButton", "click AppItemPrefab(Clone)/ButtonsHolder/ConnectButton");
        recorder = RecorderController.Instance;
        // Inspecting has begun once the app's loaded scenes reach the recorder (for the test's LoadScene line).
        Assert.True(desktop.WaitFor(() => recorder.GetTestRecorded(Language.PYTHON).Contains("MainMenu")));
        // The short wait separates opening the recorder panel from pressing its start button.
        desktop.Run("click RecordButton", "wait 0.1", "click RightPanel/RecorderStatusButtonsHolder/StartRecordingButton");
    }

    [Fact]
    public void StartShowsTheStepsInTheInspectorAndStopOffersResume()
    {
        // The header is looked up once, so its recording indicator is checked on the same object
        // both while recording and after stopping.
        MainHeaderController header = Desktop.Find<MainHeaderController>("CanvasMainPanels/Header");
        Assert.True(recorder.IsRecording);
        Assert.True(header.RecordingInProgress.activeSelf);
        Assert.True(GameObject.Find("StepsInspect").activeInHierarchy);
        // Selecting the element records a find. The last shown line is the blank line that ends
        // the test, so the find is second to last.
        desktop.Select(1004);
        LineController[] shown = lines("StepsInspect/Panel");
        // Line numbers must run consecutively from 1. For five lines the labels must read "1" to
        // "5", with no gaps or repeats.
        Assert.Equal(Enumerable.Range(1, shown.Length).Select(n => n.ToString()), shown.Select(l => l.LineNumber.text));
        Assert.Equal("        start_button = self.alt_driver.find_object(By.PATH, self.start_button_path)", shown[shown.Length - 2].Command.text);

        // Stopping from the inspector must leave the recorder's Steps view showing exactly the
        // commands the inspector showed.
        desktop.Run("click StepsInspect/RecordingOn");
        Assert.Equal(shown.Select(l => l.Command.text), lines("Steps").Select(l => l.Command.text));
        Assert.False(recorder.IsRecording);
        Assert.False(header.RecordingInProgress.activeSelf);
        Assert.Equal("Resume Recording", Desktop.Text("StartRecordingButton/Text (TMP)"));
        Assert.True(GameObject.Find("QuickReplayButton").activeSelf);

        // Resume recording, select another element, then open the recorder and stop. Both finds
        // must land in one recording, giving a single entry of 2 rather than two recordings.
        desktop.Run("click RightPanel/RecorderStatusButtonsHolder/StartRecordingButton");
        desktop.Select(1008);
        desktop.Run("click RecordButton", "click RightPanel/RecorderStatusButtonsHolder/RecordingButton");
        Assert.Equal(new[] { 2 }, recorder.ListNumberOfCommandInRecordings);
        Assert.Contains("start_button = ", copied(0));
        Assert.Contains("play_button = ", copied(0));

        // Losing the app stops recording too.
        desktop.Run("click RightPanel/RecorderStatusButtonsHolder/StartRecordingButton", "click CanvasMainPanels/Header/ConnectionStatusButton");
        Assert.False(recorder.IsRecording);
        Assert.False(header.RecordingInProgress.activeSelf);
    }

    [Fact]
    public void TheViewsRecordSelectionsClicksTapsHoldsSwipesTextAndAssertions()
    {
        desktop.Select(1004);
        // A press held for 0.6 seconds becomes hold_button. The following plain Mouse0 press
        // becomes a click on the same object, and its find gets a new suffix (start_button1).
        desktop.Run("click SelectObject/Button", "wait 0.1", $"mouse {Desktop.Over(960, 670)}", "wait 0.1", "key Mouse0 down", "wait 0.6", "key Mouse0 up", "wait 0.3",
            "key Mouse0");
        // The object under a press comes back from the app: the step is recorded in the mode it arrives in.
        Assert.True(desktop.WaitFor(() => recorder.GetTestRecorded(Language.PYTHON).Contains("click()")));
        // Action type 1 changes how presses are recorded. A press at y 670 dragged to y 530 and
        // released becomes a swipe between the two objects. A quick press and release at y 530
        // becomes a tap.
        desktop.Run("choose ActionTypeHolder/Dropdown 1", "mouse " + Desktop.Over(960, 670) + " down", "wait 0.3", $"mouse {Desktop.Over(960, 530)}", "wait 0.1",
            $"mouse {Desktop.Over(960, 530)} up", "wait 0.3", $"mouse {Desktop.Over(960, 530)} down", $"mouse {Desktop.Over(960, 530)} up");
        Assert.True(desktop.WaitFor(() => recorder.GetTestRecorded(Language.PYTHON).Contains("tap()")));
        desktop.Select(1005);
        Assert.True(desktop.WaitFor(() => ElementInfoController.Instance.HasText && ElementInfoController.Instance.Components.Any(c => c.componentName == "TMPro.TextMeshProUGUI")));
        // Typing into the text field records set_text("Hello"). Clicking the field then records a
        // wait on its TextMeshProUGUI text.
        desktop.Run("type ObjectInformation/Text Hello", "click ObjectInformation/Text");
        desktop.Select(1004);
        // The wait for four components ensures the list belongs to the newly selected object
        // before the third one is opened.
        Assert.True(desktop.WaitFor(() => ElementInfoController.Instance.Components.Count == 4));
        desktop.Run("click Components/Content/Component(Clone)#3", "click MethodsFieldsProperties/PropertiesButton");
        Assert.True(desktop.WaitFor(() => Desktop.Shown(GameObject.Find("PropertiesPanel/Scroll View/Viewport/Content"), "FieldRow(Clone)") >= 2));
        // Clicking the second field's value records a wait on that property. In the expected
        // steps, this is the Button's interactable being True.
        desktop.Run("click FieldRow(Clone)#2/Primitive/PrimitiveValue");

        // Indentation is trimmed, and everything up to and including "def test(self):" is dropped,
        // so only the test body's steps are compared.
        string[] steps = lines("StepsInspect/Panel").Select(l => l.Command.text.Trim()).SkipWhile(l => l != "def test(self):").Skip(1).ToArray();
        // Durations vary: the hold and the swipe are compared up to them.
        string[] expected = {
            "start_button = self.alt_driver.find_object(By.PATH, self.start_button_path)",
            "self.alt_driver.hold_button(start_button.get_screen_position(), 0.",
            "start_button1 = self.alt_driver.find_object(By.PATH, self.start_button_path)",
            "start_button1.click()",
            "start_button2 = self.alt_driver.find_object(By.PATH, self.start_button_path)",
            "settings_button = self.alt_driver.find_object(By.PATH, self.settings_button_path)",
            "self.alt_driver.swipe(start_button2.get_screen_position(), settings_button.get_screen_position(), 0.",
            "settings_button1 = self.alt_driver.find_object(By.PATH, self.settings_button_path)",
            "settings_button1.tap()",
            "text = self.alt_driver.find_object(By.PATH, self.text_path)",
            "text.set_text(\"Hello\")",
            "text.wait_for_component_property(\"TMPro.TextMeshProUGUI\", \"text\", \"Hello\", \"Unity.TextMeshPro\", timeout=20, get_property_as_string=True, max_depth=1)",
            "start_button3 = self.alt_driver.find_object(By.PATH, self.start_button_path)",
            "start_button3.wait_for_component_property(\"UnityEngine.UI.Button\", \"interactable\", \"True\", \"UnityEngine.UI\", timeout=20, get_property_as_string=True, max_depth=1)", "" };
        // An actual line that starts with its expected prefix is replaced by that prefix, so
        // "hold_button(..., 0.62)" compares as "...0.". Any other line stays unchanged and shows
        // in the diff. Extra or missing lines also fail, because the lengths must match.
        Assert.Equal(expected, steps.Select((line, i) => i < expected.Length && line.StartsWith(expected[i]) ? expected[i] : line));
    }

    [Fact]
    public void RecordedFindTapAndSetTextMakeAWholeTestInEachLanguage()
    {
        // This registers steps the same way the hierarchy view does: a find, a press and release,
        // then text containing quotes and a backslash.
        find("/Canvas/Name Input");
        tap("/Canvas/Name Input");
        recorder.Register(new SetText(new SetTextParams { Text = "say \"hi\" \\o/" }));
        // Recording is stopped before copying, as it was after the resume above.
        desktop.Run("click RecordButton", "click RightPanel/RecorderStatusButtonsHolder/RecordingButton");

        string python = copied(0);
        // The Python copy begins with a line break, while the Robot copy begins directly with its
        // comment.
        Assert.StartsWith(Environment.NewLine + "# For more info", python);
        // The path variable's name comes from the path's last segment, so "Name Input" becomes
        // name_input_path.
        Assert.Contains(join("class MyTests(unittest.TestCase):", "", "    name_input_path = \"/Canvas/Name Input\""), python);
        Assert.Contains($"        self.alt_driver = AltDriver(host=\"127.0.0.1\", port={port}, app_name=\"GameOne\", secure_mode=False)", python);
        // The scene reported in the constructor is written here as a commented-out load_scene
        // line.
        Assert.Contains("        # self.alt_driver.load_scene(\"MainMenu\", True)", python);
        // Quotes and backslashes are escaped for a Python string. The text say "hi" \o/ is written
        // in the source as say \"hi\" \\o/.
        Assert.EndsWith(join("        self.alt_driver.stop()", "", "    def test(self):",
            "        name_input = self.alt_driver.find_object(By.PATH, self.name_input_path)",
            "        name_input.tap()",
            "        name_input.set_text(\"say \\\"hi\\\" \\\\o/\")", ""), python);

        string robot = copied(1);
        Assert.StartsWith("# For more info", robot);
        Assert.Contains(join("*** Variables ***", "${name_input_path}    /Canvas/Name Input", "", "*** Settings ***", "Library    AltTesterLibrary"), robot);
        Assert.Contains($"    Initialize AltDriver    127.0.0.1    {port}    GameOne    secure_mode=${{False}}", robot);
        // The two trailing empty strings require the Robot file to end with a blank line after the
        // last step.
        Assert.EndsWith(join("*** Test Cases ***", "Test",
            "    ${name_input} =    Find Object    PATH    ${name_input_path}",
            "    Tap    ${name_input}",
            "    Set Text    ${name_input}    say \\\"hi\\\" \\\\o/", "", ""), robot);

        string csharp = copied(2);
        // In C#, the path becomes a PascalCase public field, NameInputPath, and the object
        // variable is named the same way.
        Assert.Contains(join("public class MyTests", "{", "    private AltDriver altDriver;", "    public string NameInputPath = \"/Canvas/Name Input\";"), csharp);
        Assert.EndsWith(join("    [Test]", "    public void Test()", "    {",
            "        AltObject NameInput = altDriver.FindObject(By.PATH, NameInputPath);",
            "        NameInput.Tap();",
            "        NameInput.SetText(\"say \\\"hi\\\" \\\\o/\");", "    }", "}", ""), csharp);
        // Equal brace counts give a coarse check that every generated C# block is closed.
        Assert.Equal(csharp.Count(c => c == '{'), csharp.Count(c => c == '}'));

        string java = copied(3);
        // Java's driver is a static field, and the find is built through
        // AltFindObjectsParams.Builder.
        Assert.Contains(join("public class MyTests", "{", "    private static AltDriver altDriver;", "    public String NameInputPath = \"/Canvas/Name Input\";"), java);
        Assert.EndsWith(join("    @Test", "    public void Test() throws InterruptedException", "    {",
            "        AltObject NameInput = altDriver.findObject(new AltFindObjectsParams.Builder(AltDriver.By.PATH, NameInputPath).build());",
            "        NameInput.tap();",
            "        NameInput.setText(\"say \\\"hi\\\" \\\\o/\");", "    }", "}", ""), java);
        Assert.Equal(java.Count(c => c == '{'), java.Count(c => c == '}'));

        desktop.Run("click ClearStepsButton");
        Assert.Equal("Recorded steps deleted", Desktop.Text("NotificationText"));
        Assert.Equal("Start Recording", Desktop.Text("StartRecordingButton/Text (TMP)"));
        // After clearing, no shown step may still refer to the Name Input element.
        Assert.DoesNotContain(lines("Steps"), line => line.Command.text.Contains("Name Input"));
    }

    [Fact]
    public void FindsFoldIntoTheActionOnTheirObjectAndPathsAreDeclaredOnce()
    {
        find("/Canvas/Button");
        // A duration of -1 registers a press, and a positive value registers the release after
        // that many seconds. Here the press is on /Canvas/Button and the release is 0.5 seconds
        // later on /Panel/Button, which becomes swipe(..., 0.5).
        recorder.RegisterInputActionsOnObjects("/Canvas/Button", -1f);
        find("/Panel/Button");
        recorder.RegisterInputActionsOnObjects("/Panel/Button", 0.5f);
        recorder.RegisterInputActionsOnObjects("/Panel/Button", -1f);
        // A press and release on the same object after 0.3 seconds becomes hold_button(..., 0.3).
        recorder.RegisterInputActionsOnObjects("/Panel/Button", 0.3f);
        find("/Canvas/Button");
        // Once the setup toggle is flipped, the test is written without its class and setup, and
        // the paths become local variables at the top of test.
        desktop.Run("click RecordButton", "click IncludeSetupHolder/Toggle");

        // Each distinct path is declared once: the second path that would also be named button
        // gets button_path1. Object variables are numbered for each find, from button to button3.
        Assert.Equal(join("def test(self):",
            "    button_path = \"/Canvas/Button\"",
            "    button_path1 = \"/Panel/Button\"",
            "    button = self.alt_driver.find_object(By.PATH, button_path)",
            "    button1 = self.alt_driver.find_object(By.PATH, button_path1)",
            "    self.alt_driver.swipe(button.get_screen_position(), button1.get_screen_position(), 0.5)",
            "    button2 = self.alt_driver.find_object(By.PATH, button_path1)",
            "    self.alt_driver.hold_button(button2.get_screen_position(), 0.3)",
            "    button3 = self.alt_driver.find_object(By.PATH, button_path)", ""), recorder.GetTestRecorded(Language.PYTHON));
        // The count is 3: the swipe with its two finds, the hold with its find, and the last find.
        // Finds are counted as part of the action that uses their object.
        Assert.Equal(new[] { 3 }, recorder.ListNumberOfCommandInRecordings);
    }

    [Fact]
    public void ByCoordinatesTheViewsRecordKeysMouseMovesAndTouches()
    {
        desktop.Run("click RecordButton");
        TMP_Dropdown moves = Desktop.Find<TMP_Dropdown>("MoveMouseSettingsHolder/Options");
        Assert.False(moves.interactable);
        desktop.Run("choose ClickOnObjectsSettingHolder/ClickOptions 1");
        // Mouse-move options become available only after click option 1 is chosen.
        Assert.True(moves.interactable);
        // Live update off: streamed frames would move the screenshot under a still pointer.
        desktop.Run("click InspectButton", "click Toolbar/LiveUpdate", "click SelectObject/Button", "wait 0.1");
        // Only the last of these three moves, to (300, 500), appears in the expected test.
        foreach (int x in new[] { 100, 200, 300 })
        {
            desktop.Run($"mouse {Desktop.Over(x, 500)}", "wait 0.05");
        }
        // Key A down and up become KeyDown(A, 1) and KeyUp. Action type 1 then turns the press,
        // the drag to y 350 and the release into BeginTouch, a single MoveTouch to the final
        // point, and EndTouch for touch 1.
        desktop.Run("key A down", "wait 0.1", "key A up", "wait 0.1", "choose ActionTypeHolder/Dropdown 1", $"mouse {Desktop.Over(500, 500)} down", "wait 0.1");
        foreach (int y in new[] { 450, 400, 350 })
        {
            desktop.Run($"mouse {Desktop.Over(500, y)}", "wait 0.05");
        }
        desktop.Run($"mouse {Desktop.Over(500, 350)} up", "wait 0.1");
        // The wait is for EndTouch because it is the last step to arrive.
        Assert.True(desktop.WaitFor(() => recorder.GetTestRecorded(Language.CSHARP).Contains("EndTouch")));
        // rounded turns coordinates such as 299.99998f into 300f before the comparison.
        Assert.Equal(join("[Test]", "public void Test()", "{",
            "    altDriver.MoveMouse(new AltVector2(300f, 500f), 0.01f);",
            "    altDriver.KeyDown(AltKeyCode.A, 1);",
            "    altDriver.KeyUp(AltKeyCode.A);",
            "    altDriver.BeginTouch(new AltVector2(500f, 500f));",
            "    altDriver.MoveTouch(1, new AltVector2(500f, 350f));",
            "    altDriver.EndTouch(1);", "    }", ""), rounded(recorder.GetTestRecorded(Language.CSHARP, false)));

        // Single click: pointer moves are left out; a click is recorded with the move to where it happened.
        desktop.Run("click RecordButton", "choose MoveMouseSettingsHolder/Options 1", "click InspectButton", "choose ActionTypeHolder/Dropdown 0", "wait 0.1");
        // ClearSteps drops the first half's steps, so the Python test holds only the click.
        recorder.ClearSteps();
        // Of the two moves, only the move to (800, 500) is kept, and it comes before the Mouse0
        // down and up.
        desktop.Run($"mouse {Desktop.Over(700, 500)}", "wait 0.05", $"mouse {Desktop.Over(800, 500)}", "wait 0.05", "key Mouse0", "wait 0.1");
        Assert.Equal(join("def test(self):",
            "    self.alt_driver.move_mouse([800, 500], 0.01)",
            "    self.alt_driver.key_down(AltKeyCode.Mouse0, 1)",
            "    self.alt_driver.key_up(AltKeyCode.Mouse0)", ""), rounded(recorder.GetTestRecorded(Language.PYTHON, false)));
    }

    [Fact]
    public void AssertedValuesAreWrittenAsEachLanguageReadsThem()
    {
        find("/Canvas/Score");
        AltComponent text = new AltComponent { componentName = "UnityEngine.UI.Text", assemblyName = "UnityEngine.UI" };
        // There are five values: a string with quotes and a backslash, a number, null, a JSON
        // array, and a JSON object.
        foreach (string value in new[] { "say \"hi\" C:\\deck", "42", "null", "[1,true]", "{\"kind\":\"nullable\",\"on\":true}" })
        {
            recorder.Register(new GetComponentProperty(new GetPropertyInfoCommandParams { AltComponent = text, PropertyPath = "text", Value = value }));
        }

        string[] csharp = asserts(recorder.GetTestRecorded(Language.CSHARP, false));
        // In C#, each value passes through JToken.Parse. A plain string is first made a JSON
        // string and then escaped again as a C# literal: say "hi" C:\deck becomes "\"say
        // \\\"hi\\\" C:\\\\deck\"". Numbers, null and arrays appear unchanged, as in
        // JToken.Parse("42").
        Assert.Contains("JToken.Parse(\"\\\"say \\\\\\\"hi\\\\\\\" C:\\\\\\\\deck\\\"\")", csharp[0]);
        Assert.Contains("JToken.Parse(\"42\")", csharp[1]);
        Assert.Contains("JToken.Parse(\"null\")", csharp[2]);
        Assert.Contains("JToken.Parse(\"[1,true]\")", csharp[3]);
        string[] python = asserts(recorder.GetTestRecorded(Language.PYTHON, false));
        // The value is the third argument after splitting on ", ", which works because no value
        // contains ", ". Python reads JSON words in its own terms, so null becomes "None" and true
        // becomes True inside the quoted value.
        Assert.Equal(new[] { "\"say \\\"hi\\\" C:\\\\deck\"", "\"42\"", "\"None\"", "\"[1,True]\"", "\"{\\\"kind\\\":\\\"nullable\\\",\\\"on\\\":True}\"" },
            python.Select(l => l.Split(new[] { ", " }, StringSplitOptions.None)[2]));
        Assert.StartsWith("    score.wait_for_component_property(\"UnityEngine.UI.Text\", \"text\"", python[0]);
        string[] robot = asserts(recorder.GetTestRecorded(Language.ROBOT, false));
        // Robot escapes quotes and backslashes in the value.
        Assert.Contains("    text    say \\\"hi\\\" C:\\\\deck   ", robot[0]);
        // Robot writes null as ${None}.
        Assert.Equal("    Wait For Component Property    ${score}    UnityEngine.UI.Text    text    ${None}   UnityEngine.UI    timeout=20    get_property_as_string=${True}    max_depth=1", robot[2]);
        string[] java = asserts(recorder.GetTestRecorded(Language.JAVA, false));
        // Java passes a plain string to toJsonTree directly, but a JSON array is first parsed with
        // JsonParser.parseString.
        Assert.Contains("toJsonTree(\"say \\\"hi\\\" C:\\\\deck\"), true, JsonElement.class);", java[0]);
        Assert.Contains("toJsonTree(JsonParser.parseString(\"[1,true]\")), true", java[3]);
    }

    // Quick replay in Python and in Robot, in the environment prepared as README says (beside a pre-release of the site's
    // minimum Python, 3.9.0, where the program installs its own): the recorded find and text assertion hold in the app (Robot's run takes the app's
    // id out of the test again and leaves its report's copy in the history; a Robot that stops early shows its error),
    // then the app's button is pressed and the asserted text no longer holds.
    [Fact]
    public void QuickReplayRunsTheRecordedTestToItsVerdict()
    {
        // The script only prints a version line and exits with status 0.
        string ownPython = Path.Combine(desktop.TestsPath, "python", "bin", "python3");
        script(ownPython, "echo Python 3.9.0rc1");
        desktop.Select(1004);
        desktop.Select(1005);
        Assert.True(desktop.WaitFor(() => ElementInfoController.Instance.HasText && ElementInfoController.Instance.Components.Any(c => c.componentName == "TMPro.TextMeshProUGUI")));
        // Clicking the text records a wait on its current text. Recording is then stopped, and the
        // recorded test is replayed.
        desktop.Run("click ObjectInformation/Text", "click StepsInspect/RecordingOn", "click QuickReplayButton");
        Button replay = Desktop.Find<Button>("QuickReplayButton");
        // The replay button stays disabled while a replay runs, so it becoming interactable again
        // marks the verdict.
        Assert.True(desktop.WaitFor(() => replay.interactable, 60));
        Assert.Equal("Test passed!", Desktop.Text("NotificationText"));
        Assert.Contains("test.py::MyTests::test PASSED", Desktop.Text("OutputText"));

        // Each replay's history is kept under the second it ran in: a replay waits for the next second.
        string robot = PythonInstaller.GetRobotVenvExecutablePath();
        File.Move(robot, robot + ".aside");
        try
        {
            script(robot, "echo '[ ERROR ] Robot stopped early.' >&2; exit 252");
            // Language option 1 is Robot.
            desktop.Run("choose Language/LanguageDropdown 1", "wait 1", "click QuickReplayButton");
            Assert.True(desktop.WaitFor(() => replay.interactable, 60));
            Assert.Equal("Test failed!", Desktop.Text("NotificationText"));
            // Lines the run writes to stderr are shown in the output with an "ERROR:" prefix.
            Assert.Contains("ERROR:[ ERROR ] Robot stopped early.", Desktop.Text("OutputText"));
        }
        finally
        {
            // The script is deleted first because File.Move throws when the destination already
            // exists.
            File.Delete(robot);
            File.Move(robot + ".aside", robot);
        }

        desktop.Run("wait 1", "click QuickReplayButton");
        Assert.True(desktop.WaitFor(() => replay.interactable, 60));
        Assert.Equal("Test passed!", Desktop.Text("NotificationText"));
        Assert.Contains("1 tests, 1 passed, 0 failed", Desktop.Text("OutputText"));
        string tests = Path.Combine(AltTesterDesktopController.Instance.SettingsData.TestsPath, "tests");
        Assert.Contains($"    Initialize AltDriver    127.0.0.1    {port}    GameOne    secure_mode=${{False}}", File.ReadAllLines(Path.Combine(tests, "test.robot")));
        // Single() requires exactly one report across all history folders. So the run that stopped
        // early must have added none.
        Assert.Contains("1 tests, 1 passed", File.ReadAllText(Directory.GetFiles(Path.Combine(tests, "history"), "report_*.html", SearchOption.AllDirectories).Single()));

        // Back in Python, a click on the object at (960, 670) is sent to the app. This changes the
        // text the recorded wait expects, so the replay must fail with a message comparing the
        // values.
        desktop.Run("choose Language/LanguageDropdown 0", "click SelectObject/Button", "wait 0.1", $"mouse {Desktop.Over(960, 670)}", "wait 0.1", "key Mouse0", "wait 0.5", "click QuickReplayButton");
        Assert.True(desktop.WaitFor(() => replay.interactable, 60));
        Assert.Equal("Test failed!", Desktop.Text("NotificationText"));
        Assert.Contains("was 'Start (1)', expected 'Start (0)'", Desktop.Text("OutputText"));
    }

    [Fact]
    public void FeedbackOpensTheFormWithTheLicenceKey()
    {
        // The stored TrialKey must appear as the form entry's value in the opened address, which
        // the assertion reads from desktop.Printed.
        PlayerPrefs.SetString("TrialKey", "my-key");
        desktop.Run("click RecordButton", "click RightPanel/FeedbackButton");
        Assert.Contains("open: https://docs.google.com/forms/d/e/FEEDBACK_FORM_ID/viewform?entry.FEEDBACK_ENTRY_ID=my-key", desktop.Printed);
    }

    private void find(string path)
    {
        // The name is the text after the last '/'. For "/Canvas/Name Input" it is "Name Input".
        string name = path.Substring(path.LastIndexOf('/') + 1);
        // The other numbers are built from the path's length: "/Canvas/Button" has length 14,
        // giving 14 and 114.
        recorder.Register(new FindElement(new FindElementCommandParams { ElementToFind = new HierarchyElement(path.Length, name, path, 100 + path.Length, 1, 1, true) }));
    }

    // A press and release on the object, as the hierarchy reports them for a short tap.
    private void tap(string path)
    {
        recorder.RegisterInputActionsOnObjects(path, -1f);
        recorder.RegisterInputActionsOnObjects(path, 0.1f);
    }

    /// <summary>
    /// Writes a /bin/sh script and marks it executable. The code waits for chmod to exit so the
    /// file can run as soon as this returns.
    /// </summary>
    private static void script(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
    }

    private string copied(int language)
    {
        // The dropdown indexes used here are 0 Python, 1 Robot, 2 C# and 3 Java. The result is
        // read back from the system clipboard.
        desktop.Run("choose Language/LanguageDropdown " + language, "click CopyStepsButton");
        return GUIUtility.systemCopyBuffer;
    }

    // The numbered lines shown in a steps view (Steps in the recorder, StepsInspect in the inspector).
    private static LineController[] lines(string view)
    {
        Transform content = GameObject.Find(view + "/Scroll View/Viewport/Content").transform;
        // Only active children count, so hidden line objects are never returned as steps.
        return Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i))
            .Where(line => line.gameObject.activeSelf).Select(line => line.GetComponent<LineController>()).ToArray();
    }

    // The test's lines that wait for a component property.
    private static string[] asserts(string test)
    {
        // The check lowercases the line and strips underscores and spaces, so
        // "wait_for_component_property", "WaitForComponentProperty" and "Wait For Component
        // Property" all match. Lines keep the test's order, so index 0 is the first registered
        // value.
        return test.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Where(l => l.ToLowerInvariant().Replace("_", "").Replace(" ", "").Contains("waitforcomponentproperty")).ToArray();
    }

    // Screen-to-app coordinates carry float noise: rounded to whole pixels.
    private static string rounded(string test)
    {
        // Only numbers with three or more decimals are rounded, so 299.99998 becomes 300.
        // Durations such as 0.01 and 0.5 stay unchanged.
        return Regex.Replace(test, @"\d+\.\d{3,}", m => Math.Round(double.Parse(m.Value, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture));
    }

    private static string join(params string[] text)
    {
        // A trailing "" argument adds a final line break, matching generated text that ends with
        // one.
        return string.Join(Environment.NewLine, text);
    }

    public void Dispose()
    {
        // Releases the server and app that the desktop started for this test.
        desktop.Dispose();
    }
}
