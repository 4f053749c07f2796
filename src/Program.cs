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
        buildPopups();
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
}
