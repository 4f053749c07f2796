/*
 * The start, recorder: the recorder panel and its step list.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Program
{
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
