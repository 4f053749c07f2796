/*
 * Drives the recorder panel UI. Awake finds every widget by scene path and fills the static
 * fields; Start sets the first-time layout and subscribes the button and event handlers; OnDestroy
 * clears the shared state. Recorded steps are fetched from RecorderController as text in the
 * selected language and drawn twice, in the steps view and the inspector view, using static lists
 * and pools of reused line objects. Start and stop recording toggle which buttons show. Quick
 * replay makes sure Python is installed and configured, writes the test with the app id, runs it,
 * and shows the output with a pass or fail notice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Assets.Scripts_Prefabs.Recorder;
using UnityEngine.Events;

public class RecorderPanelController : MonoBehaviour
{
    private GameObject leftPanelFirstTime;
    private GameObject leftRecordingPanel;
    private GameObject startRecordingButton;
    private GameObject recordingInProgressButton;
    private Button stopRecordingInspectorButton;
    private GameObject clearStepsButton;
    private GameObject copyStepsButton;
    private GameObject copyOutputButton;
    private GameObject quickReplayButton;
    private GameObject openReportButton;
    private GameObject quickReplayLoading;
    private TMP_Text quickReplayButtonText;
    private GameObject sendFeedbackButton;
    private TMP_Dropdown languageDropdown;
    
    /// <summary>
    /// Last text drawn by UpdateText; copySteps puts it on the clipboard and clearSteps empties it.
    /// </summary>
    private static string recordedStepsAsText;
    /// <summary>
    /// Static so that the static UpdateText can render in it; ChangeSelectedLanguage maps dropdown
    /// indexes 0 to 3 onto it.
    /// </summary>
    private static Language languageSelected = Language.PYTHON;
    public TMP_Text NotificationTextField;
    /// <summary>
    /// Seconds before a short notice is cleared through Invoke.
    /// </summary>
    private readonly float NOTIFICATION_TIMEOUT = 2f;
    /// <summary>
    /// True while the notice shows a pass or fail result in its own color, so onThemeChanged knows
    /// to recolor it.
    /// </summary>
    private bool showingRunStatus = false;
    private static Scrollbar verticalScrollbar;
    private static Scrollbar verticalScrollbarInspect;
    private static Scrollbar horizontalScrollbar;
    private OverlayHelpController includeSetupOverlay;
    private TMP_Text startRecordingText;
    /// <summary>
    /// Set in Start; the first startRecording swaps the first-time panel for the recording panel
    /// and clears it.
    /// </summary>
    private bool firstTime;
    /// <summary>
    /// Output of the last quick replay run, copied into outputText by showOutput.
    /// </summary>
    private string outputResult = "";
    private string linkToDocs = "https://docs.example/desktop/latest/pages/how-to-record-tests.html";
    private TMP_Dropdown moveMouseDropdown;
    private TMP_Dropdown clickOptionsDropdown;
    private Image moveMouseDropdownArrow;
    public static RecorderPanelController Instance;
    /// <summary>
    /// Created only on the first quick replay, from the fetched Python configuration.
    /// </summary>
    private PythonInstaller pythonInstaller;

    public static GameObject LinePrefab;
    public static Transform ContentTransform;
    public static Transform InspectorContentTransform;
    public GameObject RecordedStepPrefab;
    /// <summary>
    /// Active line objects of the steps view and the inspector view. Entries at the same index show
    /// the same line.
    /// </summary>
    public static List<LineController> LineControllers = new List<LineController>();
    public static List<LineController> LineControllerInspect = new List<LineController>();
    /// <summary>
    /// Deactivated line objects kept for reuse by createLines instead of instantiating new prefabs.
    /// </summary>
    private static Queue<LineController> poolLineControllers = new Queue<LineController>();
    private static Queue<LineController> poolLineControllersInspect = new Queue<LineController>();

    public GameObject LinePrefabInstance;
    private TMP_Text outputText;
    private TMP_Text linkToDocsText;

    /// <summary>
    /// Every lookup goes by hierarchy path. If an object is moved or renamed, the GetComponent
    /// calls throw, and plain Find results are stored as null and fail later. The static fields set
    /// here must be filled before anything calls UpdateText or ScrollDown.
    /// </summary>
    protected void Awake()
    {
        LinePrefab = LinePrefabInstance;
        ContentTransform = GameObject.Find("Steps/Scroll View/Viewport/Content").GetComponent<Transform>();
        InspectorContentTransform = GameObject.Find("StepsInspect/Panel/Scroll View/Viewport/Content").GetComponent<Transform>();
        leftPanelFirstTime = GameObject.Find("LeftPanel/FirstTime");
        leftRecordingPanel = GameObject.Find("LeftPanel/RecordingPanel");
        startRecordingButton = GameObject.Find("RightPanel/RecorderStatusButtonsHolder/StartRecordingButton");
        startRecordingText = GameObject.Find("RightPanel/RecorderStatusButtonsHolder/StartRecordingButton/Text (TMP)").GetComponent<TMP_Text>();
        recordingInProgressButton = GameObject.Find("RightPanel/RecorderStatusButtonsHolder/RecordingButton");
        stopRecordingInspectorButton = GameObject.Find("StepsInspect/RecordingOn").GetComponent<Button>();
        clearStepsButton = GameObject.Find("ClearStepsButton");
        copyStepsButton = GameObject.Find("CopyStepsButton");
        copyOutputButton = GameObject.Find("CopyOutputButton");
        quickReplayButton = GameObject.Find("QuickReplayButton");
        openReportButton = GameObject.Find("OpenReportButton");
        quickReplayButtonText = quickReplayButton.GetComponent<Button>().GetComponentInChildren<TMP_Text>();
        quickReplayLoading = GameObject.Find("QuickReplayLoadingCircle");
        outputText = GameObject.Find("OutputText").GetComponent<TMP_Text>();
        sendFeedbackButton = GameObject.Find("RightPanel/FeedbackButton");
        languageDropdown = GameObject.Find("Language/LanguageDropdown").GetComponent<TMP_Dropdown>();
        NotificationTextField = GameObject.Find("LeftPanel/RecordingPanel/Header/Buttons/NotificationText").GetComponent<TMP_Text>();
        verticalScrollbar = GameObject.Find("Steps/Scroll View/Scrollbar Vertical").GetComponent<Scrollbar>();
        verticalScrollbarInspect = GameObject.Find("StepsInspect/Panel/Scroll View/Scrollbar Vertical").GetComponent<Scrollbar>();
        horizontalScrollbar = GameObject.Find("Steps/Scroll View/Scrollbar Horizontal").GetComponent<Scrollbar>();
        languageDropdown.onValueChanged.AddListener(ChangeSelectedLanguage);
        moveMouseDropdown = GameObject.Find("MoveMouseSettingsHolder/Options").GetComponent<TMP_Dropdown>();
        moveMouseDropdown.onValueChanged.AddListener(ChangeMoveMouseSetting);
        moveMouseDropdownArrow = GameObject.Find("MoveMouseSettingsHolder/Options/Arrow").GetComponent<Image>();
        clickOptionsDropdown = GameObject.Find("ClickOnObjectsSettingHolder/ClickOptions").GetComponent<TMP_Dropdown>();
        clickOptionsDropdown.onValueChanged.AddListener(ClickObjectTogglePressed);
        linkToDocsText = GameObject.Find("LinkToDoc").GetComponent<TMP_Text>();
        // Marks the phrase as a TMP link whose id is the docs address.
        linkToDocsText.text = "Check out the <b><u><link=\"" + linkToDocs + "\">AltTester® Recorder documentation</link></u></b> for more details. ";
        GameObject.Find("IncludeSetupHolder/Toggle/Button").GetComponent<Button>().onClick.AddListener(OnIncludeSetupLabelPressed);
        GameObject.Find("IncludeSetupHolder/Toggle/OverlayButton").GetComponent<Button>().onClick.AddListener(OnIncludeSetupLabelPressed);
        includeSetupOverlay = GameObject.Find("IncludeSetupOverlay").GetComponent<OverlayHelpController>();
        includeSetupOverlay.ChangeVisibilityOfOverlayPanel(false);
        Instance = this;
        // Brings the move-mouse dropdown in line with the current click option before any user
        // change.
        disableMoveMouseDropDown(clickOptionsDropdown.value);
    }
    /// <summary>
    /// Puts the panel in its pre-recording state: only the first-time panel and the start button
    /// are visible.
    /// </summary>
    protected void Start()
    {
        firstTime = true;
        languageDropdown.onValueChanged.AddListener(ChangeSelectedLanguage);
        leftPanelFirstTime.SetActive(true);
        leftRecordingPanel.SetActive(false);
        startRecordingButton.SetActive(true);
        recordingInProgressButton.SetActive(false);
        quickReplayButton.SetActive(false);
        openReportButton.SetActive(false);
        quickReplayLoading.SetActive(false);
        clearStepsButton.SetActive(false);
        copyStepsButton.SetActive(false);
        copyOutputButton.SetActive(false);
        // Also draws the current steps, because displayQuickReplayFunctionality calls showSteps.
        displayQuickReplayFunctionality(false);
        outputText.text = "";

        startRecordingButton.GetComponent<Button>().onClick.AddListener(startRecording);
        recordingInProgressButton.GetComponent<Button>().onClick.AddListener(stopRecording);
        stopRecordingInspectorButton.onClick.AddListener(stopRecordingAndMoveToRecorder);
        clearStepsButton.GetComponent<Button>().onClick.AddListener(clearSteps);
        copyStepsButton.GetComponent<Button>().onClick.AddListener(copySteps);
        copyOutputButton.GetComponent<Button>().onClick.AddListener(copyOutput);
        sendFeedbackButton.GetComponent<Button>().onClick.AddListener(sendFeedback);
        quickReplayButton.GetComponent<Button>().onClick.AddListener(quickReplay);
        openReportButton.GetComponent<Button>().onClick.AddListener(openReport);

        // Each ListOfCommandsUpdated redraws the lines through the static UpdateText.
        RecorderController.Instance.ListOfCommandsUpdated += UpdateText;
        RecorderController.Instance.IncludeSetupToggle.onValueChanged.AddListener(onIncludeSetupToggled);

        UpdateText();
        // Pushes the dropdown's starting choice into RecorderController so both agree from the
        // start.
        ChangeMoveMouseSetting(moveMouseDropdown.value);

        UiEvents.Instance.ShowHideIncludeSetupOverlay += onShowHideIncludeSetupOverlayEvent;
        UiEvents.Instance.StopRecording += stopRecording;
        UiEvents.Instance.ConnectionLost += onDisconnect;
        UiEvents.Instance.ThemeChanged += onThemeChanged;
    }

    private void showSteps()
    {
        UpdateText();
    }

    /// <summary>
    /// Shows the last run's output. The report button is offered only for ROBOT runs.
    /// </summary>
    private void showOutput()
    {
        outputText.text = outputResult;
        copyOutputButton.SetActive(true);
        if (languageSelected == Language.ROBOT)
        {
            openReportButton.SetActive(true);
        }
        setRunStatus();
    }

    /// <summary>
    /// While loading, the button label is blanked and the spinner shown; afterwards the label text
    /// is put back.
    /// </summary>
    private void activateLoading(bool startLoading)
    {
        if (startLoading)
        {
            quickReplayButtonText.text = string.Empty;
            quickReplayLoading.SetActive(true);
        }
        else
        {
            quickReplayButtonText.text = "\uF04B";
            quickReplayLoading.SetActive(false);
        }
    }
    /// <summary>
    /// Locks or unlocks every recorder control, plus the inspect and connection buttons found by
    /// name, so nothing changes the language, the steps or the connection during a replay.
    /// </summary>
    private void makeRecorderButtonsInteractable(bool interactable)
    {
        quickReplayButton.GetComponent<Button>().interactable = interactable;
        clearStepsButton.GetComponent<Button>().interactable = interactable;
        copyStepsButton.GetComponent<Button>().interactable = interactable;
        copyOutputButton.GetComponent<Button>().interactable = interactable;
        openReportButton.GetComponent<Button>().interactable = interactable;
        startRecordingButton.GetComponent<Button>().interactable = interactable;
        languageDropdown.interactable = interactable;
        moveMouseDropdown.interactable = interactable;
        clickOptionsDropdown.interactable = interactable;
        GameObject.Find("InspectButton").GetComponent<Button>().interactable = interactable;
        GameObject.Find("ConnectionStatusButton").GetComponent<Button>().interactable = interactable;
    }
    /// <summary>
    /// Order: lock the UI and show the spinner, create the installer if needed, and stop early when
    /// no steps exist. Then either configure Python and run the test, or only install Python and
    /// ask for a rerun. Each return, and the final lines, unlock the UI and hide the spinner.
    /// </summary>
    private async void quickReplay()
    {
        makeRecorderButtonsInteractable(false);
        activateLoading(true);

        if (pythonInstaller == null)
        {
            var config = await PythonConfig.GetConfiguration();
            pythonInstaller = new PythonInstaller(config);
        }
        
       if( !RecorderController.Instance.AreStepsRecorded())
        {
            quickReplayButton.GetComponent<Button>().interactable = true;
            // Schedules the notice to clear after NOTIFICATION_TIMEOUT seconds.
            Invoke(nameof(resetNotificationText), NOTIFICATION_TIMEOUT);
            setNotificationText("No steps recorded");
            activateLoading(false);
            makeRecorderButtonsInteractable(true);
            return;
        }

        // When Python is missing, this run only installs it and never executes the test.
        if (await PythonInstaller.IsPythonInstalled())
        {
            try
            {

                setNotificationText("Configure Python...");
                var pythonInstallResult = await PythonInstaller.ConfigurePythonPackageAsync();

                var output = pythonInstallResult.Item1;
                var err = pythonInstallResult.Item2;

                // Any text on the error stream counts as failure, even when output was also
                // produced.
                if (!string.IsNullOrEmpty(err))
                {
                    Debug.LogError(err + " Output was: " + output);
                    setNotificationText("An error occurred while configuring Python");
                    makeRecorderButtonsInteractable(true);
                    activateLoading(false);
                    Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=python_package_configuration_failed", "details=" + err));
                    return;
                }

                var quickReplayController = new QuickReplayController();
                var appId = AltTesterDesktopController.Instance.AltDriverController.AltDriverAppID;

                // The written file always gets includeSetup: true.
                string testContent = RecorderController.Instance.GetTestRecorded(languageSelected, includeSetup: true);

                string filePath;
                // filePath is the written test file. The app id is added to it before the run and
                // removed after.
                quickReplayController.CopyRecordedStepsInTestFile(languageSelected, testContent, out filePath);


                if (languageSelected == Language.PYTHON)
                {
                    // Python receives the id as a quoted literal and ROBOT as an app_id= argument;
                    // an id of abc gives "abc" or app_id=abc.
                    QuickReplayController.AddPythonAppId(filePath, "\"" + appId + "\"");
                }
                else
                {

                    QuickReplayController.AddRobotAppId(filePath, "app_id=" + appId);
                }

                setNotificationText("Running tests...");
                // Live update stays on only for the run; the catch turns it off again if the run
                // throws.
                UiEvents.Instance.OnLiveUpdateOn();
                string result = await quickReplayController.RunTest(languageSelected);
                outputResult = result;

                UiEvents.Instance.OnLiveUpdateOff();
                if (languageSelected == Language.PYTHON)
                {
                    QuickReplayController.RemovePythonAppId(filePath);
                }
                else
                {

                    QuickReplayController.RemoveRobotAppId(filePath);
                }

                showOutput();

                Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=quick_run", $"details={languageSelected}"));
            }
            catch (Exception ex)
            {
                Debug.LogError("An error occurred while running the recorded test: " + ex.Message);
                UiEvents.Instance.OnLiveUpdateOff();
                setNotificationText("An error occurred while running the recorded test");
            }


        }
        else
        {
            Debug.Log("Python is not installed.");
            // Install Python
            setNotificationText("Installing Python, this may take a few minutes...");
            // Item1 is the install output and Item2 the error text; an empty error means success.
            var pythonInstallResult = await PythonInstaller.InstallPython();
            var output = pythonInstallResult.Item1;
            var err = pythonInstallResult.Item2;
            // Check for success and log
            if (string.IsNullOrEmpty(err))
            {
                Debug.Log("Python installed successfully.");
                setNotificationText("Python installed successfully. Rerun the test");
                Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=python_succeded_to_install"));
            }
            else
            {
                setNotificationText("Error installing Python. See logs for details.");
                Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=python_failed_to_install", "details=" + err));
                Debug.LogError("An error occurred while installing Python: " + err + " Please manually install a version newer than 3.8, or if already installed, ensure it is added to the PATH.");
            }
        }

        makeRecorderButtonsInteractable(true);
        activateLoading(false);
    }
    /// <summary>
    /// Static lists and pools outlive this component. Clearing them keeps destroyed line objects
    /// from being reused if the panel is created again.
    /// </summary>
    protected void OnDestroy()
    {
        LineControllers.Clear();
        poolLineControllers.Clear();
        LineControllerInspect.Clear();
        poolLineControllersInspect.Clear();
        UiEvents.Instance.ShowHideIncludeSetupOverlay -= onShowHideIncludeSetupOverlayEvent;
        UiEvents.Instance.StopRecording -= stopRecording;
        UiEvents.Instance.ConnectionLost -= onDisconnect;
        UiEvents.Instance.ThemeChanged -= onThemeChanged;
    }

    /// <summary>
    /// Waits two frames so that newly activated lines are laid out before both vertical scrollbars
    /// are set to 0.
    /// </summary>
    public static IEnumerator ScrollDown()
    {
        yield return null;
        yield return null;

        verticalScrollbar.value = 0;
        verticalScrollbarInspect.value = 0;
    }
    /// <summary>
    /// Static entry point: fetches the steps in the current language, rebuilds the lines and
    /// scrolls. The coroutine runs on the desktop controller instead of this panel, whose own use
    /// of it in clearSteps is guarded by isActiveAndEnabled.
    /// </summary>
    public static void UpdateText()
    {
        recordedStepsAsText = RecorderController.Instance.GetTestRecorded(languageSelected);
        createLines(recordedStepsAsText);
        AltTesterDesktopController.Instance.StartCoroutine(ScrollDown());
    }
    private void resetNotificationText()
    {
        setNotificationText("");
    }
    public void ClickObjectTogglePressed(int value)
    {
        // Click option 0 selects clicking on objects; any other value clears it.
        RecorderController.Instance.IsClickOnObjectSelected = value == 0 ? true : false;
        disableMoveMouseDropDown(value);
    }
    private void onIncludeSetupToggled(bool includeSetup)
    {
        showSteps();
    }
    /// <summary>
    /// Option 0 forces the move-mouse choice to 0 and locks it. Option 1 unlocks it and keeps its
    /// value, and other values keep the value but lock it. Assigning a different value fires
    /// onValueChanged, so ChangeMoveMouseSetting(0) also sets POINTERMOVEALL.
    /// </summary>
    private void disableMoveMouseDropDown(int value)
    {
        moveMouseDropdown.value = value == 0 ? 0 : moveMouseDropdown.value;
        moveMouseDropdown.interactable = value == 1 ? true : false;
        moveMouseDropdownArrow.enabled = value == 1 ? true : false;
    }

    /// <summary>
    /// Indexes outside 0 to 3 leave the language unchanged. For example, switching from 0 to 2
    /// hides an active quick replay button, clears the output and the notice, and redraws the steps
    /// in CSHARP. PYTHON and ROBOT show quick replay again only while not recording.
    /// </summary>
    public void ChangeSelectedLanguage(int i)
    {
        Language oldLanguage = languageSelected;
        switch (i)
        {
            case 0:
                languageSelected = Language.PYTHON;
                break;
            case 1:
                languageSelected = Language.ROBOT;
                break;
            case 2:
                languageSelected = Language.CSHARP;
                break;
            case 3:
                languageSelected = Language.JAVA;
                break;
        }

        if (quickReplayButton.activeSelf)
        {
            if (languageSelected == Language.JAVA || languageSelected == Language.CSHARP)
            {
                displayQuickReplayFunctionality(false);
            }
        }

        if (!RecorderController.Instance.IsRecording)
        {
            if (languageSelected == Language.PYTHON || languageSelected == Language.ROBOT)
            {
                displayQuickReplayFunctionality(true);
            }
        }
        if (oldLanguage != languageSelected)
        {
            resetOutput();
            resetNotificationText();
            showSteps();
        }
        if (languageSelected != Language.ROBOT)
        {
            openReportButton.SetActive(false);
        }
    }
    /// <summary>
    /// Every visibility change also redraws the steps.
    /// </summary>
    private void displayQuickReplayFunctionality(bool isVisible)
    {
        quickReplayButton.SetActive(isVisible);
        showSteps();
    }

    private void resetOutput()
    {
        outputText.text = "";
        copyOutputButton.SetActive(false);
        openReportButton.SetActive(false);
    }
    public void ChangeMoveMouseSetting(int i)
    {
        // Index 0 maps to POINTERMOVEALL, and any other index to SINGLECLICK.
        RecorderController.Instance.MoveMouseSetting = i == 0 ? MoveMouseSetting.POINTERMOVEALL : MoveMouseSetting.SINGLECLICK;
    }
    /// <summary>
    /// A lost connection ends any recording and clears the notice and the output.
    /// </summary>
    private void onDisconnect(ConnectionLostReason reason)
    {
        stopRecording();
        resetNotificationText();
        showSteps();
        resetOutput();
    }
    /// <summary>
    /// A count entry of 0 is added to ListNumberOfCommandInRecordings only when no steps exist, so
    /// resuming with steps present adds no new entry.
    /// </summary>
    private void startRecording()
    {
        UiEvents.Instance.OnLiveUpdateOn();
        resetNotificationText();
        if (firstTime)
        {
            leftPanelFirstTime.SetActive(false);
            leftRecordingPanel.SetActive(true);
            firstTime = false;
        }
        if (!RecorderController.Instance.AreStepsRecorded())
        {
            RecorderController.Instance.ListNumberOfCommandInRecordings.Add(0);
            Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=recorder_started"));
        }
        startRecordingButton.SetActive(false);
        clearStepsButton.SetActive(false);
        copyStepsButton.SetActive(false);
        copyOutputButton.SetActive(false);
        openReportButton.SetActive(false);
        displayQuickReplayFunctionality(false);
        resetOutput();
        recordingInProgressButton.SetActive(true);
        RecorderController.Instance.IsRecording = true;
        UpdateText();
        // Clears the current selection and hierarchy and refreshes, then switches the header to
        // recording and the inspect view.
        AltTesterDesktopController.Instance.SelectedObject = null;
        ElementInfoController.Instance.currentElementSelected = null;
        UiEvents.Instance.OnClearHierarchy();
        AltTesterDesktopController.Instance.OnRefresh();

        MainHeaderController header = GameObject.Find("CanvasMainPanels/Header").GetComponent<MainHeaderController>();
        header.OnRecordingStarted(true);
        header.OnInspectButtonPressed();
    }
    /// <summary>
    /// Restores the idle buttons and offers quick replay only for PYTHON and ROBOT.
    /// </summary>
    private void stopRecording()
    {
        UiEvents.Instance.OnLiveUpdateOff();
        startRecordingButton.SetActive(true);
        clearStepsButton.SetActive(true);
        copyStepsButton.SetActive(true);
        if (languageSelected == Language.PYTHON || languageSelected == Language.ROBOT)
        {
            displayQuickReplayFunctionality(true);
        }
        else
        {
            displayQuickReplayFunctionality(false);
        }
        recordingInProgressButton.SetActive(false);
        RecorderController.Instance.IsRecording = false;
        if (RecorderController.Instance.AreStepsRecorded())
        {
            startRecordingText.text = "Resume Recording";
            // The last entry of ListNumberOfCommandInRecordings is the count for the current
            // recording.
            Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=recorder_stopped", "recorder_steps=" + RecorderController.Instance.ListNumberOfCommandInRecordings[RecorderController.Instance.ListNumberOfCommandInRecordings.Count - 1].ToString() + "steps"));
        }
        else
        {
            startRecordingText.text = "Start Recording";
            // With no steps, the entry added by startRecording is dropped so an empty session
            // leaves no count; the Count check avoids RemoveAt(-1).
            if (RecorderController.Instance.ListNumberOfCommandInRecordings.Count != 0)
            {
                RecorderController.Instance.ListNumberOfCommandInRecordings.RemoveAt(RecorderController.Instance.ListNumberOfCommandInRecordings.Count - 1);
            }
        }

        GameObject.Find("CanvasMainPanels/Header").GetComponent<MainHeaderController>().OnRecordingStarted(false);
    }
    /// <summary>
    /// Switches the header back to the recorder view, then ends the recording.
    /// </summary>
    private void stopRecordingAndMoveToRecorder()
    {
        GameObject.Find("CanvasMainPanels/Header").GetComponent<MainHeaderController>().OnRecordButtonPressed();
        stopRecording();
    }
    /// <summary>
    /// The local text and lines are cleared before RecorderController drops its steps; the final
    /// UpdateText redraws from the emptied controller.
    /// </summary>
    private void clearSteps()
    {
        Invoke(nameof(resetNotificationText), NOTIFICATION_TIMEOUT);
        setNotificationText("Recorded steps deleted");
        recordedStepsAsText = "";
        addBackToPoolLineController();
        // StartCoroutine cannot run on an inactive object, so the scroll is skipped while the
        // panel is hidden.
        if (RecorderPanelController.Instance.isActiveAndEnabled)
        {
            RecorderPanelController.Instance.StartCoroutine(ScrollDown());
        }
        startRecordingText.text = "Start Recording";
        RecorderController.Instance.ClearSteps();
        displayQuickReplayFunctionality(false);
        clearStepsButton.SetActive(false);
        copyStepsButton.SetActive(false);
        copyOutputButton.SetActive(false);
        openReportButton.SetActive(false);
        resetOutput();

        UpdateText();
    }
    private static void createLines(string text)
    {
        addBackToPoolLineController();
        string[] lines = text.Split(Environment.NewLine);
        foreach (var line in lines.Select((value, i) => new { i, value }))
        {
            LineController instantiatedLine;
            LineController instantiatedLineInspect;
            // Both pools are filled and drained in pairs, so one count decides for both.
            if (poolLineControllers.Count > 0)
            {
                instantiatedLine = poolLineControllers.Dequeue();
                instantiatedLineInspect = poolLineControllersInspect.Dequeue();
                instantiatedLine.gameObject.SetActive(true);
                instantiatedLineInspect.gameObject.SetActive(true);

                // Reused objects keep their old sibling position; moving each to last makes the
                // display order follow this loop.
                instantiatedLine.transform.SetAsLastSibling();
                instantiatedLineInspect.transform.SetAsLastSibling();
            }
            else
            {
                var go = GameObject.Instantiate(LinePrefab, ContentTransform);
                var goInspect = GameObject.Instantiate(LinePrefab, InspectorContentTransform);
                instantiatedLine = go.GetComponent<LineController>();
                instantiatedLineInspect = goInspect.GetComponent<LineController>();
            }
            // Invariant culture keeps the line numbers as plain digits whatever the system locale.
            instantiatedLine.LineNumber.text = (line.i + 1).ToString(CultureInfo.InvariantCulture);
            instantiatedLineInspect.LineNumber.text = (line.i + 1).ToString(CultureInfo.InvariantCulture);
            instantiatedLine.Command.text = line.value;
            instantiatedLineInspect.Command.text = line.value;

            LineControllers.Add(instantiatedLine);
            LineControllerInspect.Add(instantiatedLineInspect);
        }
    }
    /// <summary>
    /// Hides every active line and queues it for reuse; the lists are emptied only after iterating,
    /// because clearing inside foreach would throw.
    /// </summary>
    private static void addBackToPoolLineController()
    {
        foreach (var line in LineControllers)
        {
            line.gameObject.SetActive(false);
            poolLineControllers.Enqueue(line);
        }
        LineControllers.Clear();

        foreach (var line in LineControllerInspect)
        {
            line.gameObject.SetActive(false);
            poolLineControllersInspect.Enqueue(line);
        }
        LineControllerInspect.Clear();
    }

    private void copySteps()
    {
        Invoke(nameof(resetNotificationText), NOTIFICATION_TIMEOUT);
        setNotificationText("Recorded steps copied");
        Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=steps_copied"));
        // Copies the last drawn text, which matches what the steps view shows.
        GUIUtility.systemCopyBuffer = recordedStepsAsText;
    }
    private void copyOutput()
    {
        Invoke(nameof(resetNotificationText), NOTIFICATION_TIMEOUT);
        setNotificationText("Output copied");
        Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=output_copied"));
        GUIUtility.systemCopyBuffer = outputText.text;
    }
    private void sendFeedback()
    {
        // Reads the stored trial key, or an empty string if none is stored, and appends it to the
        // feedback form query.
        string trialKey = PlayerPrefs.GetString("TrialKey", "");
        Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=button_pressed", "details=recorder_feedback"));
        Application.OpenURL("https://docs.google.com/forms/d/e/FEEDBACK_FORM_ID/viewform?entry.FEEDBACK_ENTRY_ID=" + trialKey);
    }

    private void onShowHideIncludeSetupOverlayEvent()
    {
        includeSetupOverlay.ChangeVisibilityOfOverlayPanel(true);
    }

    public void OnIncludeSetupLabelPressed()
    {
        UiEvents.Instance.OnShowHideIncludeSetupOverlay();
    }

    /// <summary>
    /// Pass or fail is decided only by outputText containing "1 passed". Such output shows "Test
    /// passed!" in ButtonColor, and anything else "Test failed!" in ErrorColor. Passing true marks
    /// the notice as custom-colored.
    /// </summary>
    private void setRunStatus()
    {
        var themeData = AltTesterDesktopController.Instance.ThemeData;
        bool isSuccess = outputText.text.Contains("1 passed");
        string text = isSuccess ? "Test passed!" : "Test failed!";
        NotificationTextField.color = isSuccess ? themeData.ButtonColor : themeData.ErrorColor;
        setNotificationText(text, true);
    }

    /// <summary>
    /// Reapplies the result colors from the new theme; plain notices are left to the theme.
    /// </summary>
    private void onThemeChanged()
    {
        if (showingRunStatus)
        {
            setRunStatus();
        }
    }

    /// <summary>
    /// Any plain message clears showingRunStatus, so later theme changes no longer recolor it.
    /// </summary>
    private void setNotificationText(string text, bool hasCustomColor = false)
    {
        showingRunStatus = hasCustomColor;
        setNotificationCustomColor(hasCustomColor);
        NotificationTextField.text = text;
    }

    /// <summary>
    /// Without a custom color, the text is reset to the theme's TextColor. The flag and the
    /// ThemeChanged call hand the choice to the text's TextThemeController.
    /// </summary>
    private void setNotificationCustomColor(bool hasCustomColor)
    {
        if (!hasCustomColor)
        {
            NotificationTextField.color = AltTesterDesktopController.Instance.ThemeData.TextColor;
        }
        NotificationTextField.GetComponent<TextThemeController>().CustomFontColor = hasCustomColor;
        NotificationTextField.GetComponent<TextThemeController>().ThemeChanged();
    }
    /// <summary>
    /// Opens report.html in the tests folder under the main test folder as a file URL.
    /// </summary>
    private void openReport()
    {
        Debug.Log("Opening report from file://" + new QuickReplayController().GetMainTestFolderPath() + "/tests/report.html");
        Tracker.Instance.AddTracker(TrackerCategory.RECORDER, new Details("action=button_pressed", "details=recorder_open_report"));
        Application.OpenURL("file://" + new QuickReplayController().GetMainTestFolderPath() + "/tests/report.html");
    }

}
