/*
 * Records driver commands while recording is on and turns them into test source for C#, Python,
 * Java or Robot. Input events come in through RegisterInputActionsOnObjects, which pairs a start
 * path with an end path and a duration to build a swipe, tap, click or hold. Every command ends up
 * in Register, which filters moves, merges commands with a directly preceding find, and appends
 * what remains to listOfCommands. Variable names come from per-name counters in GetVariableName
 * and GetPropertyName, and Register can reset a counter when it folds a find into the next
 * command. GetTestRecorded wraps the stored commands in a language-specific header and footer,
 * with or without setup and teardown, and Awake and OnDestroy hook and unhook the UI events that
 * feed the screen action and scene list.
 */
using AltTester.AltTesterSDK.Driver;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class RecorderController : MonoBehaviour
{
    /// <summary>
    /// Taken from Tracker.Instance in Awake; each accepted command is logged to it under the
    /// recorder category.
    /// </summary>
    private Tracker tracker;

    /// <summary>
    /// Set by the first instance to wake; any later instance removes its own component and leaves
    /// this unchanged.
    /// </summary>
    public static RecorderController Instance;

    /// <summary>
    /// Gate for Register and for the usage timer in Update; while false, registered commands are
    /// dropped.
    /// </summary>
    public bool IsRecording;

    public delegate void ListOfCommandsUpdatedDelegate();
    /// <summary>
    /// Raised after every change Register makes to the list, including in-place move merges; it is
    /// invoked without a null check, so a handler must be attached before recording starts.
    /// </summary>
    public ListOfCommandsUpdatedDelegate ListOfCommandsUpdated;

    /// <summary>
    /// When true, Register drops MoveMouse and MoveTouch commands before any other check.
    /// </summary>
    public bool IsClickOnObjectSelected = true;

    /// <summary>
    /// Commands in recorded order; GetTestRecorded emits them in this order, and the redundancy
    /// checks only look at the last one or two entries.
    /// </summary>
    private List<IDriverCommand> listOfCommands = new List<IDriverCommand>();

    private DateTime timeLastCommand = DateTime.MinValue;

    /// <summary>
    /// One indentation level of four spaces, used for both the header scaffolding and the command
    /// lines.
    /// </summary>
    private string indentation = "    ";

    /// <summary>
    /// One command count per recording; Register always updates the last entry, so an entry for the
    /// current recording must exist before commands arrive.
    /// </summary>
    public List<int> ListNumberOfCommandInRecordings = new List<int>();

    /// <summary>
    /// Counters keyed by cleaned name: 0 means the bare name has been handed out, n means the name
    /// with suffix n was the latest. Locators and properties count separately from element
    /// variables, so the same name can appear in each.
    /// </summary>
    private Dictionary<string, int> variableNames = new Dictionary<string, int>();
    private Dictionary<string, int> locatorNames = new Dictionary<string, int>();
    private Dictionary<string, int> propertyNames = new Dictionary<string, int>();
    /// <summary>
    /// The latest non-locator element variable; GetVariableName updates it and reuseVariableName
    /// sets it to a reused name.
    /// </summary>
    public static VariableName LastVariableName;
    public static VariableName LastAltPathVariableName;
    public static string LastPropertyName;

    private SettingsData settingsData;
    /// <summary>
    /// Seconds spent recording, summed frame by frame in Update.
    /// </summary>
    public float RecorderUsage = 0;
    public int CopyButtonCounter = 0;

    /// <summary>
    /// Mirrors the include-setup toggle and is the default for the one-argument GetTestRecorded.
    /// </summary>
    private bool withSetupAndTeardown = true;

    /// <summary>
    /// Only the first entry is used, as the scene name in the commented load-scene line of the
    /// generated header; an empty list gives an empty name.
    /// </summary>
    private List<string> currentScenes = new List<string>();

    /// <summary>
    /// Path variables handed to commands through CheckForPathVariable in Register; testStartPart
    /// writes one declaration per entry.
    /// </summary>
    private List<AltPath> altPaths = new List<AltPath>();

    public int FeedbackFormClickedCounter = 0;
    /// <summary>
    /// Path where the current input began; set by a -1 duration event and cleared after each
    /// completed action. Empty means no start has been seen.
    /// </summary>
    public string StartingInputPath = "";
    public Toggle IncludeSetupToggle;
    /// <summary>
    /// Last screen action from the UI; Press makes short actions become clicks instead of taps.
    /// </summary>
    private ScreenAction currentScreenAction;
    public MoveMouseSetting MoveMouseSetting;

    /// <summary>
    /// Resolves its dependencies from other singletons, so Tracker, AltTesterDesktopController and
    /// UiEvents must already have their instances set, and the scene must contain an object at
    /// IncludeSetupHolder/Toggle.
    /// </summary>
    public void Awake()
    {
        // A duplicate removes only this component, not its GameObject, and skips all the wiring
        // below.
        if (Instance != null)
        {
            Destroy(this);
            return;
        }
        tracker = Tracker.Instance;
        Instance = this;
        settingsData = AltTesterDesktopController.Instance.SettingsData;
        IncludeSetupToggle = GameObject.Find("IncludeSetupHolder/Toggle").GetComponent<Toggle>();
        IncludeSetupToggle.onValueChanged.AddListener(IncludeSetup);
        UiEvents.Instance.ScreenActionChanged += setAction;
        UiEvents.Instance.GetAllLoadedScene += getLoadedScenes;

        altPaths = new List<AltPath>();
    }

    private void getLoadedScenes(List<string> scenes)
    {
        currentScenes = scenes;
    }

    /// <summary>
    /// Removes the handlers added in Awake so UiEvents no longer calls into a destroyed component.
    /// </summary>
    protected void OnDestroy()
    {
        UiEvents.Instance.ScreenActionChanged -= setAction;
        UiEvents.Instance.GetAllLoadedScene -= getLoadedScenes;
    }

    protected void Update()
    {
        // Time.deltaTime is in seconds, so RecorderUsage grows by real recording time and pauses
        // whenever IsRecording is false.
        if (IsRecording)
        {
            RecorderUsage += Time.deltaTime;
        }
    }

    private void setAction(ScreenAction action)
    {
        currentScreenAction = action;
    }

    public bool AreStepsRecorded()
    {
        return listOfCommands.Count != 0;
    }

    /// <summary>
    /// Adds a command to the recording unless it is filtered or merged. A move that follows a move
    /// of the same kind only updates the earlier command; a find, swipe or hold whose variable
    /// matches a directly preceding FindElement takes over that find's name and the find is
    /// removed. Commands that survive have their path variables checked, then are logged, appended,
    /// announced and counted.
    /// </summary>
    public void Register(IDriverCommand command)
    {
        if (!IsRecording)
        {
            return; ;
        }

        if (IsClickOnObjectSelected)
        {
            if (command is MoveTouch || command is MoveMouse)
            {
                return;
            }
        }

        // Index of the current recording's counter; with an empty list it clamps to 0.
        int lastIndex = Math.Max(0, ListNumberOfCommandInRecordings.Count - 1);
        if (previousCommandIsRedundant(command))
        {
            // Move merge: the previous move keeps its place and takes the new parameters, so a
            // stream of moves becomes one command at the latest position. Nothing is added, so the
            // counter is left alone.
            IDriverCommand lastCommand = listOfCommands[listOfCommands.Count - 1];
            if (lastCommand is MoveMouse)
            {
                (lastCommand as MoveMouse).Param = (command as MoveMouse).Param;
                (lastCommand as MoveMouse).UpdatePosition();
                ListOfCommandsUpdated();
                return;
            }
            if (lastCommand is MoveTouch)
            {
                (lastCommand as MoveTouch).Param = (command as MoveTouch).Param;
                (lastCommand as MoveTouch).UpdatePosition();
                ListOfCommandsUpdated();
                return;
            }
            // Past the move cases, redundancy means the last entry is exactly a FindElement, so
            // this cast holds.
            VariableName variableName = (lastCommand as FindElement).VariableName;
            // A new find with the same variable replaces the old one. TapElement and ClickElement
            // match no branch here, so a preceding find stays in the list for them.
            if (command is FindElement element)
            {
                reuseVariableName(lastIndex, ref element.VariableName, variableName, lastCommand);

            }
            else if (command is Swipe swipe)
            {
                // A swipe can refer to two finds: the one before last is tried first for both
                // ends, then the last one. Each match reuses that find's name and drops the find
                // from the list.
                if (listOfCommands.Count >= 2 && listOfCommands[listOfCommands.Count - 2].GetType() == typeof(FindElement))
                {
                    IDriverCommand secondToLastCommand = listOfCommands[listOfCommands.Count - 2];
                    VariableName secondToLastVariableName = (secondToLastCommand as FindElement).VariableName;
                    reuseVariableName(lastIndex, ref swipe.StartVariable, secondToLastVariableName, secondToLastCommand);
                    reuseVariableName(lastIndex, ref swipe.EndVariable, secondToLastVariableName, secondToLastCommand);
                }
                reuseVariableName(lastIndex, ref swipe.StartVariable, variableName, lastCommand);
                reuseVariableName(lastIndex, ref swipe.EndVariable, variableName, lastCommand);
            }
            else if (command is HoldButton holdButton)
            {
                reuseVariableName(lastIndex, ref holdButton.VariableName, variableName, lastCommand);
            }
        }

        // The shared altPaths list is handed to each path-based command type; testStartPart later
        // emits a declaration for each entry it holds.
        if (command is FindElement findElementCommand)
        {
            findElementCommand.CheckForPathVariable(altPaths);
        }
        if (command is Swipe swipeCommand)
        {
            swipeCommand.CheckForPathVariable(altPaths);
        }
        if (command is HoldButton holdButtonCommand)
        {
            holdButtonCommand.CheckForPathVariable(altPaths);
        }


        listOfCommands.Add(command);
        tracker.AddTracker(TrackerCategory.RECORDER, new Details(
            "action=record_command",
            $"details={command}"));
        ListOfCommandsUpdated();
        // The counter rises once per accepted command; reuseVariableName lowered it for a removed
        // find, so a find folded into a following find or hold leaves the count as it was.
        ListNumberOfCommandInRecordings[lastIndex]++;
    }

    /// <summary>
    /// Duration doubles as a signal: -2 is ignored, -1 marks where an input starts, and any other
    /// value ends it. Example: -1 on A then 0.5 on B gives a swipe from A to B; -1 on A then 0.1 on
    /// A gives a tap or click; a lone 0.5 on A with no start seen sets the start to A and gives a
    /// hold.
    /// </summary>
    public void RegisterInputActionsOnObjects(String path, float duration)
    {
        if (duration == -2)
        {
            return;
        }
        if (duration == -1)
        {
            StartingInputPath = path;
            return;
        }
        // Without a prior start event the end path also becomes the start, so the result is a tap,
        // click or hold on that path rather than a swipe from an empty path.
        if (StartingInputPath.Equals("") && !path.Equals(""))
        {
            StartingInputPath = path;

        }
        Register(handleInputActions(path, duration));
        // Cleared even when Register dropped the command, so the next action starts fresh.
        StartingInputPath = "";
    }

    /// <summary>
    /// Chooses the command by comparing the end path with StartingInputPath, then by duration.
    /// Differing paths always give a swipe, whatever the duration; on the same path, a duration
    /// under 0.2 gives a click when the screen action is Press and a tap otherwise, and 0.2 or more
    /// gives a hold.
    /// </summary>
    private IDriverCommand handleInputActions(String path, float duration)
    {
        if (!path.Equals(StartingInputPath))
        {
            return new Swipe(new SwipeWithPathsCommandParams(StartingInputPath, path, duration));
        }
        if (duration < 0.2)
        {
            // The element is built around the path alone for the find parameters.
            FindElementCommandParams param = new FindElementCommandParams
            {
                ElementToFind = new HierarchyElement(0, "", "", 0, 0, 0, true, false)
                {
                    Path = path
                },
            };
            if (currentScreenAction == ScreenAction.Press)
            {
                return new ClickElement(param);
            }
            return new TapElement(param);
        }
        else
        {
            return new HoldButton(new HoldButtonWithPathCommandParams(path, duration));
        }
    }

    /// <summary>
    /// Decides whether the new command overlaps the last recorded one. Element commands overlap
    /// when the last entry's exact type is FindElement, so a subclass does not count, and its
    /// variable equals the command's; for swipes either end may match. Moves overlap when the last
    /// entry is a move of the same kind. Type tests run in order and the first match decides; an
    /// empty list or any other type gives false.
    /// </summary>
    private bool previousCommandIsRedundant(IDriverCommand command)
    {
        if (listOfCommands.Count == 0)
        {
            return false;
        }
        if (command is TapElement tapElement)
        {
            if (listOfCommands[listOfCommands.Count - 1].GetType() != typeof(FindElement))
            {
                return false;
            }
            return (listOfCommands[listOfCommands.Count - 1] as FindElement).VariableName.Equals(tapElement.VariableName);
        }
        if (command is ClickElement clickElement)
        {
            if (listOfCommands[listOfCommands.Count - 1].GetType() != typeof(FindElement))
            {
                return false;
            }
            return (listOfCommands[listOfCommands.Count - 1] as FindElement).VariableName.Equals(clickElement.VariableName);
        }
        if (command is Swipe swipe)
        {
            if (listOfCommands[listOfCommands.Count - 1].GetType() != typeof(FindElement))
            {
                return false;
            }
            VariableName commandVariableName = (listOfCommands[listOfCommands.Count - 1] as FindElement).VariableName;
            return commandVariableName.Equals(swipe.StartVariable) || commandVariableName.Equals(swipe.EndVariable);
        }
        if (command is HoldButton holdButton)
        {
            if (listOfCommands[listOfCommands.Count - 1].GetType() != typeof(FindElement))
            {
                return false;
            }
            return (listOfCommands[listOfCommands.Count - 1] as FindElement).VariableName.Equals(holdButton.VariableName);
        }
        if (command is FindElement findObjectCommand)
        {
            if (listOfCommands[listOfCommands.Count - 1].GetType() != typeof(FindElement))
            {
                return false;
            }
            return (listOfCommands[listOfCommands.Count - 1] as FindElement).VariableName.Equals(findObjectCommand.VariableName);
        }
        if (command is MoveMouse)
        {
            return listOfCommands[listOfCommands.Count - 1] is MoveMouse;
        }
        if (command is MoveTouch)
        {
            return listOfCommands[listOfCommands.Count - 1] is MoveTouch;
        }
        return false;
    }

    /// <summary>
    /// Uses the current state of the include-setup toggle.
    /// </summary>
    public string GetTestRecorded(Language language)
    {
        return GetTestRecorded(language, withSetupAndTeardown);
    }

    /// <summary>
    /// Header, then each command on its own line, then footer. Command lines get two indentation
    /// levels in C#, Java and Python when setup is included, since they then sit inside a class and
    /// a method, and one level otherwise; Robot always uses one.
    /// </summary>
    public string GetTestRecorded(Language language, Boolean includeSetup)
    {
        StringBuilder str = new StringBuilder();
        str.Append(testStartPart(language, includeSetup));

        String indentationActual = indentation;
        if (language != Language.ROBOT && includeSetup)
        {
            indentationActual += indentation;
        }
        foreach (var command in listOfCommands)
        { 
            str.Append(command.GetCommandAsString(language, indentationActual, includeSetup: includeSetup) + Environment.NewLine);
        }
        str.Append(testEndPart(language, includeSetup));
        return str.ToString();
    }
    /// <summary>
    /// Listener for the include-setup toggle; stores the choice for the one-argument
    /// GetTestRecorded and asks the panel to redraw its text.
    /// </summary>
    public void IncludeSetup(bool includeSetup)
    {
        withSetupAndTeardown = includeSetup;
        RecorderPanelController.UpdateText();
    }

    /// <summary>
    /// Closes what testStartPart opened: the test method brace for C# and Java, plus the class
    /// brace when setup is included. Python has no case and gets an empty string, and Robot gets
    /// only a blank line.
    /// </summary>
    private string testEndPart(Language language, Boolean includeSetup)
    {
        StringBuilder str = new StringBuilder();
        switch (language)
        {
            case Language.CSHARP:
                str.Append(indentation + "}" + Environment.NewLine);
                if (includeSetup)
                {
                    str.Append("}" + Environment.NewLine);
                }
                break;
            case Language.JAVA:
                str.Append(indentation + "}" + Environment.NewLine);
                if (includeSetup)
                {
                    str.Append("}" + Environment.NewLine);
                }
                break;
            case Language.ROBOT:
                str.Append(Environment.NewLine);
                break;
        }
        return str.ToString();
    }

    /// <summary>
    /// Builds the text that goes before the commands. With setup it writes imports, a class or
    /// suite holding the path-variable declarations, a setup that creates the driver from the
    /// current host, port, app name and secure mode, a commented scene load, a teardown and the
    /// test header. Without setup it writes only the test header followed by the declarations.
    /// </summary>
    private string testStartPart(Language language, Boolean includeSetup)
    {
        // Invariant culture makes the port text independent of the machine's locale.
        String Port = AltTesterDesktopController.Instance.AltDriverController.AltDriverPort.ToString(CultureInfo.InvariantCulture);
        String Host = AltTesterDesktopController.Instance.AltDriverController.AltDriverHost;
        String AppName = AltTesterDesktopController.Instance.AltDriverController.AltDriverAppName;
        // Appears only inside a commented-out load-scene line.
        String SceneName = currentScenes.Count != 0 ? currentScenes[0] : "";

        // C# and Java receive it as lowercase true/false, Python and Robot as True/False.
        bool secureMode = getSecureMode();
        StringBuilder builder = new StringBuilder();
        switch (language)
        {
            case Language.CSHARP:
                if (includeSetup)
                {
                    builder.Append(Environment.NewLine);
                    builder.Append("// For more info on the setup, check out our docs https://alttester.com/docs/sdk/latest/pages/get-started.html#write-and-execute-first-test-for-your-app  " + Environment.NewLine);
                    builder.Append("using AltTester.AltTesterSDK.Driver;" + Environment.NewLine);
                    builder.Append("using Newtonsoft.Json.Linq;" + Environment.NewLine);
                    builder.Append("using NUnit.Framework;" + Environment.NewLine + Environment.NewLine);

                    builder.Append("public class MyTests" + Environment.NewLine);
                    builder.Append("{" + Environment.NewLine);

                    builder.Append(indentation + "private AltDriver altDriver;" + Environment.NewLine);
                    // With setup, declarations go at class level, before the setup method; without
                    // setup they go inside the test method, right after its opening line.
                    foreach (var altPath in altPaths)
                    {
                        builder.Append(VariableDeclaration.GetCommandAsString(language, indentation, altPath, includeSetup));
                    }
                    builder.Append(Environment.NewLine);
                    builder.Append(indentation + "[OneTimeSetUp]" + Environment.NewLine);
                    builder.Append(indentation + "public void OneTimeSetUp()" + Environment.NewLine);
                    builder.Append(indentation + "{" + Environment.NewLine);
                    builder.Append(indentation + indentation + "altDriver = new AltDriver(host: \"" + Host + "\", port: " + Port + ", appName: \"" + AppName + "\", secureMode: " + secureMode.ToString().ToLower() + ");" + Environment.NewLine);
                    builder.Append(indentation + indentation + "// You might want to load the scene here" + Environment.NewLine);
                    builder.Append(indentation + indentation + "// altDriver.LoadScene(\"" + SceneName + "\", true);" + Environment.NewLine);
                    builder.Append(indentation + "}" + Environment.NewLine + Environment.NewLine);

                    builder.Append(indentation + "[OneTimeTearDown]" + Environment.NewLine);
                    builder.Append(indentation + "public void TearDown()" + Environment.NewLine);
                    builder.Append(indentation + "{" + Environment.NewLine);
                    builder.Append(indentation + indentation + "altDriver.Stop();" + Environment.NewLine);
                    builder.Append(indentation + "}" + Environment.NewLine + Environment.NewLine);

                    builder.Append(indentation + "[Test]" + Environment.NewLine);
                    builder.Append(indentation + "public void Test()" + Environment.NewLine);
                    builder.Append(indentation + "{" + Environment.NewLine);
                }
                else
                {
                    builder.Append("[Test]" + Environment.NewLine);
                    builder.Append("public void Test()" + Environment.NewLine);
                    builder.Append("{" + Environment.NewLine);
                    foreach (var altPath in altPaths)
                    {
                        builder.Append(VariableDeclaration.GetCommandAsString(language, indentation, altPath, includeSetup));
                    }
                }
                break;
            case Language.PYTHON:
                if (includeSetup)
                {
                    builder.Append(Environment.NewLine);
                    builder.Append("# For more info on the setup, check out our docs https://alttester.com/docs/sdk/latest/pages/get-started.html#write-and-execute-first-test-for-your-app  " + Environment.NewLine);
                    builder.Append("import unittest" + Environment.NewLine);
                    builder.Append("from alttester import By, AltKeyCode, AltDriver" + Environment.NewLine + Environment.NewLine + Environment.NewLine);
                    builder.Append("class MyTests(unittest.TestCase):" + Environment.NewLine + Environment.NewLine);
                    foreach (var altPath in altPaths)
                    {
                        builder.Append(VariableDeclaration.GetCommandAsString(language, indentation, altPath, includeSetup));
                    }
                    builder.Append(Environment.NewLine);
                    builder.Append(indentation + "@classmethod" + Environment.NewLine);
                    builder.Append(indentation + "def setUp(self):" + Environment.NewLine);
                    builder.Append(indentation + indentation + "self.alt_driver = AltDriver(host=\"" + Host + "\", port=" + Port + ", app_name=\"" + AppName + "\", secure_mode=" + (secureMode ? "True" : "False") + ")" + Environment.NewLine);
                    builder.Append(indentation + indentation + "# You might want to load the scene here" + Environment.NewLine);
                    builder.Append(indentation + indentation + "# self.alt_driver.load_scene(\"" + SceneName + "\", True)" + Environment.NewLine + Environment.NewLine);

                    builder.Append(indentation + "@classmethod" + Environment.NewLine);
                    builder.Append(indentation + "def tearDown(self):" + Environment.NewLine);
                    builder.Append(indentation + indentation + "self.alt_driver.stop()" + Environment.NewLine + Environment.NewLine);

                    builder.Append(indentation + "def test(self):" + Environment.NewLine);
                }
                else
                {
                    builder.Append("def test(self):" + Environment.NewLine);
                    foreach (var altPath in altPaths)
                    {
                        builder.Append(VariableDeclaration.GetCommandAsString(language, indentation, altPath, includeSetup));
                    }
                }
                break;
            case Language.JAVA:
                if (includeSetup)
                {
                    builder.Append(Environment.NewLine);
                    builder.Append("// For more info on the setup, check out our docs https://alttester.com/docs/sdk/latest/pages/get-started.html#write-and-execute-first-test-for-your-app  " + Environment.NewLine);
                    builder.Append("import org.junit.jupiter.api.BeforeAll;" + Environment.NewLine);
                    builder.Append("import org.junit.jupiter.api.AfterAll;" + Environment.NewLine);
                    builder.Append("import org.junit.jupiter.api.Test;" + Environment.NewLine);

                    builder.Append("import static org.junit.jupiter.api.Assertions.assertEquals;" + Environment.NewLine);
                    builder.Append("import static org.junit.jupiter.api.Assertions.assertNull;" + Environment.NewLine);

                    builder.Append("import com.google.gson.JsonElement;" + Environment.NewLine);
                    builder.Append("import com.google.gson.Gson;" + Environment.NewLine);
                    builder.Append("import com.google.gson.GsonBuilder;" + Environment.NewLine);
                    builder.Append("import com.google.gson.JsonParser;" + Environment.NewLine);
                    builder.Append("import com.alttester.Commands.FindObject.*;" + Environment.NewLine);
                    builder.Append("import com.alttester.Commands.UnityCommand.*;" + Environment.NewLine);
                    builder.Append("import com.alttester.Commands.InputActions.*;" + Environment.NewLine);
                    builder.Append("import com.alttester.UnityStruct.*;" + Environment.NewLine);
                    builder.Append("import com.alttester.Commands.ObjectCommand.*;" + Environment.NewLine);
                    builder.Append("import com.alttester.position.Vector2;" + Environment.NewLine);
                    builder.Append("import com.alttester.AltObject;" + Environment.NewLine);
                    builder.Append("import com.alttester.AltDriver;" + Environment.NewLine + Environment.NewLine);

                    builder.Append("public class MyTests" + Environment.NewLine);
                    builder.Append("{" + Environment.NewLine);

                    builder.Append(indentation + "private static AltDriver altDriver;" + Environment.NewLine);
                    foreach (var altPath in altPaths)
                    {
                        builder.Append(VariableDeclaration.GetCommandAsString(language, indentation, altPath, includeSetup));
                    }
                    builder.Append(Environment.NewLine);

                    builder.Append(indentation + "@BeforeAll" + Environment.NewLine);
                    builder.Append(indentation + "public static void oneTimeSetUp() throws Exception" + Environment.NewLine);
                    builder.Append(indentation + "{" + Environment.NewLine);
                    builder.Append(indentation + indentation + "altDriver = new AltDriver(\"" + Host + "\", " + Port + ", true, 60, \"" + AppName + "\", \"unknown\", \"unknown\", \"unknown\", \"unknown\", " + secureMode.ToString().ToLower() + ");" + Environment.NewLine);
                    builder.Append(indentation + indentation + "// You might want to load the scene here" + Environment.NewLine);
                    builder.Append(indentation + indentation + "//" + indentation + "altDriver.loadScene(new AltLoadSceneParams.Builder(\"" + SceneName + "\").build());" + Environment.NewLine);
                    builder.Append(indentation + "}" + Environment.NewLine + Environment.NewLine);

                    builder.Append(indentation + "@AfterAll" + Environment.NewLine);
                    builder.Append(indentation + "public static void oneTimeTearDown() throws Exception" + Environment.NewLine);
                    builder.Append(indentation + "{" + Environment.NewLine);
                    builder.Append(indentation + indentation + "altDriver.stop();" + Environment.NewLine);
                    builder.Append(indentation + "}" + Environment.NewLine + Environment.NewLine);

                    builder.Append(indentation + "@Test" + Environment.NewLine);
                    builder.Append(indentation + "public void Test() throws InterruptedException" + Environment.NewLine);
                    builder.Append(indentation + "{" + Environment.NewLine);
                }
                else
                {
                    builder.Append("@Test" + Environment.NewLine);
                    builder.Append("public void Test() throws InterruptedException, IOException" + Environment.NewLine);
                    builder.Append("{" + Environment.NewLine);
                    foreach (var altPath in altPaths)
                    {
                        builder.Append(VariableDeclaration.GetCommandAsString(language, indentation, altPath, includeSetup));
                    }
                }
                break;
            case Language.ROBOT:
                // Robot declarations go in the Variables section, ahead of the Settings, Keywords
                // and Test Cases sections.
                if (includeSetup)
                {
                    builder.Append("# For more info on the setup, check out our docs https://alttester.com/docs/sdk/latest/pages/get-started.html#write-and-execute-first-test-for-your-app  " + Environment.NewLine);
                    builder.Append("*** Variables ***" + Environment.NewLine);
                    foreach (var altPath in altPaths)
                    {
                        builder.Append(VariableDeclaration.GetCommandAsString(language, indentation, altPath, includeSetup));
                    }
                    builder.Append(Environment.NewLine);
                    builder.Append("*** Settings ***" + Environment.NewLine);
                    builder.Append("Library" + indentation + "AltTesterLibrary" + Environment.NewLine);
                    builder.Append("Suite Setup" + indentation + "Setup Environment" + Environment.NewLine);
                    builder.Append("Suite Teardown" + indentation + "Stop AltDriver" + Environment.NewLine + Environment.NewLine);
                    builder.Append("*** Keywords ***" + Environment.NewLine);
                    builder.Append("Setup Environment" + Environment.NewLine);
                    builder.Append(indentation + "Initialize AltDriver" + indentation + Host + indentation + Port + indentation + AppName + indentation + "secure_mode=${" + (secureMode ? "True" : "False") + "}" + Environment.NewLine);
                    builder.Append(indentation + "# You might want to load the scene here" + Environment.NewLine);
                    builder.Append(indentation + "# Load Scene" + indentation + SceneName + Environment.NewLine);
                    builder.Append(Environment.NewLine);
                    builder.Append("*** Test Cases ***" + Environment.NewLine);
                builder.Append("Test" + Environment.NewLine);
                }
                else
                {
                    // Without setup only the test case name is written, followed by the
                    // declarations.
                    builder.Append("Test" + Environment.NewLine);
                    foreach (var altPath in altPaths)
                    {
                        builder.Append(VariableDeclaration.GetCommandAsString(language, indentation, altPath, includeSetup));
                    }
                }
                break;
        }
        return builder.ToString();
    }
    /// <summary>
    /// Empties the commands, the three name counters and the path variables, so names restart
    /// without suffixes. ListNumberOfCommandInRecordings, the static last-name fields and
    /// StartingInputPath are left as they are.
    /// </summary>
    public void ClearSteps()
    {
        listOfCommands.Clear();
        variableNames.Clear();
        propertyNames.Clear();
        altPaths.Clear();
        locatorNames.Clear();
    }

    /// <summary>
    /// Derives a variable name from the last path segment plus customName, numbering repeats.
    /// LastIndexOf gives -1 when there is no slash, so the whole path is used. Example:
    /// Canvas/Button2 yields Button2, cleaned to Button; a first call returns Button with increment
    /// 0 and a second returns increment 1. Locators count in their own dictionary, and
    /// LastVariableName is put back afterwards so it keeps pointing at the last element variable.
    /// </summary>
    public VariableName GetVariableName(string path, String customName = "", Boolean isLocator = false)
    {
        var index = path.LastIndexOf('/');
        string name = path.Substring(index + 1, path.Length - index - 1) + customName;
        VariableName altVariableNameHolder = LastVariableName;
        addOrIncrementDictionary(name, isLocator ? locatorNames : variableNames, out LastVariableName);
        LastVariableName.Path = path;

        // The caller gets a separate instance built from name, increment and path, so changing it
        // does not alter LastVariableName.
        VariableName newInstance = new VariableName(LastVariableName.Name, LastVariableName.Increment, LastVariableName.Path); ;
        if (isLocator)
        {
            LastVariableName = altVariableNameHolder;
        }
        return newInstance;
    }

    /// <summary>
    /// Repeated paths are numbered: position, then position1, then position2. The returned string
    /// is also kept in LastPropertyName.
    /// </summary>
    public String GetPropertyName(string path)
    {
        LastPropertyName = addOrIncrementDictionary(path, propertyNames, out _);
        return LastPropertyName;
    }

    /// <summary>
    /// Keys on the cleaned name. The first time a name is seen it stores 0 and returns the bare
    /// name; each repeat increments the count and appends it. The out value carries name and count
    /// with no path, which callers fill in.
    /// </summary>
    private String addOrIncrementDictionary(string path, Dictionary<string, int> dictionary, out VariableName variableName)
    {
        string name = removeSpecialCharacters(path);
        if (dictionary.ContainsKey(name))
        {
            dictionary[name]++;
            variableName = new VariableName(name, dictionary[name], null);
            name += dictionary[name];
        }
        else
        {
            dictionary.Add(name, 0);
            variableName = new VariableName(name, 0, null);
        }

        return name;
    }

    /// <summary>
    /// Follows the local server's setting when it is active, otherwise the desktop driver's.
    /// </summary>
    private bool getSecureMode()
    {
        bool secureMode = false;
        if (ConnectionController.IsLocalActive)
        {
            secureMode = ConnectionController.IsLocalServerSecure;
        }
        else
        {
            secureMode = ConnectionController.IsDesktopDriverSecure;
        }
        return secureMode;
    }

    /// <summary>
    /// Keeps only ASCII letters and underscores, so digits, spaces and punctuation are removed:
    /// Item (3) becomes Item. Input with none of these characters, such as 123, falls back to
    /// altObject.
    /// </summary>
    private String removeSpecialCharacters(string str)
    {
        String result = new string(str.Where(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_').ToArray());
        return result.Length > 0 ? result : "altObject";
    }

    /// <summary>
    /// When the command's variable equals the earlier find's, the command takes the find's name,
    /// the counter for that name is set to the find's increment so later names continue from it,
    /// LastVariableName follows, and the find leaves the list with the recording count lowered by
    /// one. Without a match nothing changes.
    /// </summary>
    private void reuseVariableName(int index, ref VariableName variableName, VariableName commandVariableName, IDriverCommand command)
    {
        if (commandVariableName.Equals(variableName))
        {
            variableNames[commandVariableName.Name] = commandVariableName.Increment;
            variableName = commandVariableName;
            LastVariableName = commandVariableName;
            ListNumberOfCommandInRecordings[index]--;
            listOfCommands.Remove(command);
        }
    }
}
