/*
 * The start, recorder: the recorder area of the main panels (steps, output, quick replay, settings, feedback),
 * the steps mini panel the inspector view shows while recording, and the header's recording indicator.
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
        GameObject panels = child(GameObject.Find("CanvasMainPanels"), "AltTesterDesktopPanels");
        GameObject area = child(panels, "Recorder");
        RecorderPanelController recorder = area.AddComponent<RecorderPanelController>();
        recorder.LinePrefabInstance = GameObject.CreatePrefab("LinePrefab");
        recorder.LinePrefabInstance.AddComponent<LineController>();

        GameObject recording = child(area, "LeftPanel/RecordingPanel");
        child(area, "LeftPanel/FirstTime");
        GameObject buttons = child(recording, "Header/Buttons");
        recorder.NotificationTextField = child(buttons, "NotificationText").AddComponent<TextMeshProUGUI>();
        label(buttons, "ClearStepsButton", "Clear");
        label(buttons, "CopyStepsButton", "Copy");
        label(buttons, "QuickReplayButton", "\uF04B");
        child(buttons, "QuickReplayLoadingCircle");
        child(recording, "Steps/Scroll View/Viewport/Content");
        GameObject output = child(recording, "Output");
        child(output, "OutputText").AddComponent<TextMeshProUGUI>();
        label(output, "CopyOutputButton", "Copy Output");
        label(output, "OpenReportButton", "Open Report");

        GameObject right = child(area, "RightPanel");
        label(right, "RecorderStatusButtonsHolder/StartRecordingButton", "Start Recording");
        label(right, "RecorderStatusButtonsHolder/RecordingButton", "Stop Recording");
        GameObject settings = child(right, "Settings");
        Toggle includeSetup = toggleOn(settings, "IncludeSetupHolder/Toggle");
        GameObject.Find("AltTesterDesktop").GetComponent<RecorderController>().IncludeSetupToggle = includeSetup;
        options(settings, "Language/LanguageDropdown", "Python", "Robot", "C#", "Java");
        options(settings, "ClickOnObjectsSettingHolder/ClickOptions", "Click on objects", "Click on coordinates");
        options(settings, "MoveMouseSettingsHolder/Options", "All pointer moves", "Single click");
        child(right, "LinkToDoc").AddComponent<TextMeshProUGUI>();
        label(right, "FeedbackButton", "Feedback");
        overlay(child(area, "IncludeSetupOverlay"));
        child(area, "LockedGameObjectRecorder");

        // Shown in the inspector view while recording: the steps, and the button that stops and goes back.
        GameObject steps = child(panels, "StepsInspect");
        child(steps, "Panel/Scroll View/Viewport/Content");
        label(steps, "RecordingOn", "Stop Recording");
        child(panels, "RecorderInstructionsInInspector");
        child(GameObject.Find("CanvasMainPanels/Header"), "RecordingInProgress");
    }

    // A button with its label.
    private static void label(GameObject parent, string name, string text)
    {
        GameObject button = child(parent, name);
        button.AddComponent<Button>();
        child(button, "Text (TMP)").AddComponent<TextMeshProUGUI>().text = text;
    }
}
