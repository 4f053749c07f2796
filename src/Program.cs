/*
 * The start: stands in for the Unity scene and player. It creates the scene's root objects with the
 * controllers that no code creates or finds itself, and runs the player loop with the console.
 * Objects the controllers look up by path are made by the engine the first time they are asked for.
 */
using UnityEngine;
using UnityEngine.UI;

public static partial class Program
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
        buildMainPanels();
        buildRecorder();
        buildSettings();
        buildHelp();
        buildLogs();
        buildRecorder();
    }

    private static GameObject child(GameObject parent, string path)
    {
        return parent.transform.Find(path).gameObject;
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
