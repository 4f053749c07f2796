/*
 * Recording a test through the start (jobs 39-42): steps are registered with RecorderController the way the
 * hierarchy, the object information view and the central controller register them while recording, and the
 * recorded test is read back as the recorder panel copies it, in each language.
 */
using System;
using System.Linq;
using AltTester.AltTesterSDK.Driver;
using UnityEngine;
using Xunit;

public class RecorderTests : IDisposable
{
    private readonly Desktop desktop = new Desktop();
    private readonly RecorderController recorder;

    public RecorderTests()
    {
        desktop.Start();
        recorder = RecorderController.Instance;
        desktop.Run("click RightPanel/RecorderStatusButtonsHolder/StartRecordingButton");
    }

    [Fact]
    public void RecordedFindTapAndSetTextMakeAWholeTestInEachLanguage()
    {
        find("/Canvas/Name Input");
        tap("/Canvas/Name Input");
        recorder.Register(new SetText(new SetTextParams { Text = "say \"hi\" \\o/" }));
        desktop.Run("click RightPanel/RecorderStatusButtonsHolder/RecordingButton");

        string python = copied(0);
        Assert.StartsWith(Environment.NewLine + "# For more info", python);
        Assert.Contains(lines("class MyTests(unittest.TestCase):", "", "    name_input_path = \"/Canvas/Name Input\""), python);
        Assert.Contains("        self.alt_driver = AltDriver(host=\"localhost\", port=13001, app_name=\"__default__\", secure_mode=False)", python);
        Assert.EndsWith(lines("        self.alt_driver.stop()", "", "    def test(self):",
            "        name_input = self.alt_driver.find_object(By.PATH, self.name_input_path)",
            "        name_input.tap()",
            "        name_input.set_text(\"say \\\"hi\\\" \\\\o/\")", ""), python);

        string robot = copied(1);
        Assert.StartsWith("# For more info", robot);
        Assert.Contains(lines("*** Variables ***", "${name_input_path}    /Canvas/Name Input", "", "*** Settings ***", "Library    AltTesterLibrary"), robot);
        Assert.Contains("    Initialize AltDriver    localhost    13001    __default__    secure_mode=${False}", robot);
        Assert.EndsWith(lines("*** Test Cases ***", "Test",
            "    ${name_input} =    Find Object    PATH    ${name_input_path}",
            "    Tap    ${name_input}",
            "    Set Text    ${name_input}    say \\\"hi\\\" \\\\o/", "", ""), robot);

        string csharp = copied(2);
        Assert.Contains(lines("public class MyTests", "{", "    private AltDriver altDriver;", "    public string NameInputPath = \"/Canvas/Name Input\";"), csharp);
        Assert.EndsWith(lines("    [Test]", "    public void Test()", "    {",
            "        AltObject NameInput = altDriver.FindObject(By.PATH, NameInputPath);",
            "        NameInput.Tap();",
            "        NameInput.SetText(\"say \\\"hi\\\" \\\\o/\");", "    }", "}", ""), csharp);
        Assert.Equal(csharp.Count(c => c == '{'), csharp.Count(c => c == '}'));

        string java = copied(3);
        Assert.Contains(lines("public class MyTests", "{", "    private static AltDriver altDriver;", "    public String NameInputPath = \"/Canvas/Name Input\";"), java);
        Assert.EndsWith(lines("    @Test", "    public void Test() throws InterruptedException", "    {",
            "        AltObject NameInput = altDriver.findObject(new AltFindObjectsParams.Builder(AltDriver.By.PATH, NameInputPath).build());",
            "        NameInput.tap();",
            "        NameInput.setText(\"say \\\"hi\\\" \\\\o/\");", "    }", "}", ""), java);
        Assert.Equal(java.Count(c => c == '{'), java.Count(c => c == '}'));
    }

    [Fact]
    public void FindsFoldIntoTheActionOnTheirObjectAndPathsAreDeclaredOnce()
    {
        find("/Canvas/Button");
        recorder.RegisterInputActionsOnObjects("/Canvas/Button", -1f);
        find("/Panel/Button");
        recorder.RegisterInputActionsOnObjects("/Panel/Button", 0.5f);
        recorder.RegisterInputActionsOnObjects("/Panel/Button", -1f);
        recorder.RegisterInputActionsOnObjects("/Panel/Button", 0.3f);
        find("/Canvas/Button");
        desktop.Run("click IncludeSetupHolder/Toggle");

        Assert.Equal(lines("def test(self):",
            "    button_path = \"/Canvas/Button\"",
            "    button_path1 = \"/Panel/Button\"",
            "    button = self.alt_driver.find_object(By.PATH, button_path)",
            "    button1 = self.alt_driver.find_object(By.PATH, button_path1)",
            "    self.alt_driver.swipe(button.get_screen_position(), button1.get_screen_position(), 0.5)",
            "    button2 = self.alt_driver.find_object(By.PATH, button_path1)",
            "    self.alt_driver.hold_button(button2.get_screen_position(), 0.3)",
            "    button3 = self.alt_driver.find_object(By.PATH, button_path)", ""), recorder.GetTestRecorded(Language.PYTHON));
        Assert.Equal(new[] { 3 }, recorder.ListNumberOfCommandInRecordings);
    }

    [Fact]
    public void ByCoordinatesMovesMergeIntoOneStepAndByObjectsTheyAreLeftOut()
    {
        recorder.Register(new MoveMouse(new MoveMouseParams { MousePosition = new AltVector2(1, 2), Duration = 0.01f }));
        desktop.Run("choose ClickOnObjectsSettingHolder/ClickOptions 1");
        foreach (float x in new[] { 10f, 20.5f })
        {
            recorder.Register(new MoveMouse(new MoveMouseParams { MousePosition = new AltVector2(x, 5), Duration = 0.01f }));
        }
        recorder.Register(new KeyDown(new KeyCodeParams { AltKeyCode = AltKeyCode.Mouse0 }));
        foreach (float y in new[] { 100f, 80f, 60f })
        {
            recorder.Register(new MoveTouch(new TouchParams { MousePosition = new AltVector2(30, y) }));
        }
        recorder.Register(new EndTouch());

        string csharp = recorder.GetTestRecorded(Language.CSHARP, false);
        Assert.Equal(lines("[Test]", "public void Test()", "{",
            "    altDriver.MoveMouse(new AltVector2(20.5f, 5f), 0.01f);",
            "    altDriver.KeyDown(AltKeyCode.Mouse0, 1);",
            "    altDriver.BeginTouch(new AltVector2(30f, 100f));",
            "    altDriver.MoveTouch(1, new AltVector2(30f, 60f));",
            "    altDriver.EndTouch(1);", "    }", ""), csharp);
    }

    [Fact]
    public void AssertedValuesAreWrittenAsEachLanguageReadsThem()
    {
        find("/Canvas/Score");
        AltComponent text = new AltComponent { componentName = "UnityEngine.UI.Text", assemblyName = "UnityEngine.UI" };
        foreach (string value in new[] { "say \"hi\"", "42", "null", "[1,true]" })
        {
            recorder.Register(new GetComponentProperty(new GetPropertyInfoCommandParams { AltComponent = text, PropertyPath = "text", Value = value }));
        }

        string[] csharp = asserts(recorder.GetTestRecorded(Language.CSHARP, false));
        Assert.Contains("JToken.Parse(\"\\\"say \\\\\\\"hi\\\\\\\"\\\"\")", csharp[0]);
        Assert.Contains("JToken.Parse(\"42\")", csharp[1]);
        Assert.Contains("JToken.Parse(\"null\")", csharp[2]);
        Assert.Contains("JToken.Parse(\"[1,true]\")", csharp[3]);
        string[] python = asserts(recorder.GetTestRecorded(Language.PYTHON, false));
        Assert.Equal(new[] { "\"say \\\"hi\\\"\"", "\"42\"", "\"None\"", "\"[1,True]\"" }, python.Select(l => l.Split(new[] { ", " }, StringSplitOptions.None)[2]));
        Assert.StartsWith("    score.wait_for_component_property(\"UnityEngine.UI.Text\", \"text\"", python[0]);
        string[] robot = asserts(recorder.GetTestRecorded(Language.ROBOT, false));
        Assert.Equal("    Wait For Component Property    ${score}    UnityEngine.UI.Text    text    ${None}   UnityEngine.UI    timeout=20    get_property_as_string=${True}    max_depth=1", robot[2]);
        string[] java = asserts(recorder.GetTestRecorded(Language.JAVA, false));
        Assert.Contains("toJsonTree(\"say \\\"hi\\\"\"), true, JsonElement.class);", java[0]);
        Assert.Contains("toJsonTree(JsonParser.parseString(\"[1,true]\")), true", java[3]);
    }

    private void find(string path)
    {
        string name = path.Substring(path.LastIndexOf('/') + 1);
        recorder.Register(new FindElement(new FindElementCommandParams { ElementToFind = new HierarchyElement(path.Length, name, path, 100 + path.Length, 1, 1, true) }));
    }

    // A press and release on the object, as the hierarchy reports them for a short tap.
    private void tap(string path)
    {
        recorder.RegisterInputActionsOnObjects(path, -1f);
        recorder.RegisterInputActionsOnObjects(path, 0.1f);
    }

    private string copied(int language)
    {
        desktop.Run("choose Language/LanguageDropdown " + language, "click CopyStepsButton");
        return GUIUtility.systemCopyBuffer;
    }

    // The test's lines that wait for a component property.
    private static string[] asserts(string test)
    {
        return test.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Where(l => l.ToLowerInvariant().Replace("_", "").Replace(" ", "").Contains("waitforcomponentproperty")).ToArray();
    }

    private static string lines(params string[] text)
    {
        return string.Join(Environment.NewLine, text);
    }

    public void Dispose()
    {
        desktop.Dispose();
    }
}
