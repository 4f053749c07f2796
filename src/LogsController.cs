/*
 * Captures Unity log messages from any thread into a locked queue, then drains it on the main
 * thread in Update. Each entry is filtered by the type toggles and formatted with a timestamp. It
 * is appended to the shared log text, split into colored rows for the scrollable list, and, when
 * Log To File is on, buffered for the file. Buffered entries are written by a chain of background
 * tasks with a timeout. A failure only raises a flag, which Update turns into disabling file
 * logging on the main thread. The toggles and the recycle count persist in PlayerPrefs.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Assets.Scripts;
using UnityEngine.Rendering;
using System.Timers;
using System.Text;
using System.Text.RegularExpressions;
using AltTester.AltTesterSDK.Driver;
using System.IO;
using System;
using System.Threading.Tasks;

public class LogsController: MonoBehaviour, IScrollableElements
{
    /// <summary>
    /// Snapshot of one message, taken on whichever thread logged it.
    /// </summary>
    class LogData
    {
        public string Message;
        public string StackTrace;
        public LogType LogType;
        public DateTime Timestamp;
    }

    public CanvasPanelController LogsPanelController;
    public ScrollRect            ScrollView;
    public GameObject            LogEntry;
    public TMP_Text              NotificationTextField;
    public Toggle                ToggleLogToFile;
    public Toggle                ToggleLogInfo;
    public Toggle                ToggleLogWarn;
    public Toggle                ToggleLogError;
    public Toggle                ToggleLogException;
    public Toggle                ToggleAutoScroll;
    public Slider                LogRecycleSlider;
    public TMP_Text              LogRecycleCounter;
    public IScrollableElements   ScrollableElements;
    public LogsData              LogsData;

    private Canvas canvasComponent;
    private float  lastNotificationTime;
    private readonly float NOTIFICATION_TIMEOUT = 2f;

    /// <summary>
    /// Counts handled entries, not rows, since the last Clear; reaching the recycle slider value
    /// clears everything.
    /// </summary>
    private int logLineCounter;
    private string logFileName;
    private string logFolderPath;

    private readonly int ELEMENT_HEIGHT = 20;

    private ElementsChanged elementsChanged;
    private float fontSize;
    /// <summary>
    /// Character length of the longest visible row, color tags included, used to estimate the list
    /// width.
    /// </summary>
    private int currentMaxLogLength;

    /// <summary>
    /// Formatted entries waiting to be appended to the log file.
    /// </summary>
    private Queue<string> fileBuffer;
    /// <summary>
    /// Filled by handleLog on any thread and drained in Update, so every access to it locks the
    /// queue.
    /// </summary>
    private Queue<LogData> logsQueue;
    /// <summary>
    /// One colored string per displayed row, served to the scroll list through GetElements.
    /// </summary>
    private Queue<string> visibleLogs;

    /// <summary>
    /// True while saved settings are restored, so the save handlers return early instead of writing
    /// back half-restored values.
    /// </summary>
    private bool starting;
    /// <summary>
    /// volatile because a background write task sets it while the main thread reads it.
    /// </summary>
    private volatile bool fileLoggingFailed;
    private const int FILE_WRITE_TIMEOUT_MS = 3000;
    /// <summary>
    /// Tail of the write chain; it starts completed, so the first flush runs at once.
    /// </summary>
    private Task pendingFileWrite = Task.CompletedTask;

    /// <summary>
    /// The queues are created before the log handler is attached, because handleLog drops messages
    /// while logsQueue is null.
    /// </summary>
    protected void Awake()
	{
        logsQueue = new Queue<LogData>();
        fileBuffer = new Queue<string>();
        visibleLogs = new Queue<string>();
        LogsData.LogText.Clear();
        ScrollableElements = this;
		elementsChanged = new ElementsChanged();
		Application.logMessageReceivedThreaded += handleLog;
        UiEvents.Instance.AltTesterFilesPathChanged += OnLogsPathChanged;
	}

	// Start is called before the first frame update
	protected void Start()
	{
        fontSize = LogEntry.GetComponent<TMP_Text>().fontSize;
        UiEvents.Instance.LogsActivated += Show;
		canvasComponent = GetComponent<Canvas>();
        LogsPanelController.MoveAway();

        logFolderPath = ensureLogFolderExists();
        // One file per session, named by the start time, inside the log folder.
        logFileName = Path.Combine(logFolderPath, System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");

        starting = true;

        if (PlayerPrefs.HasKey("DEBUG_LOG_AUTO_SCROLL"))
        {
            // Values are stored as bool.ToString text, so only "True" turns a toggle on.
            ToggleAutoScroll.isOn = PlayerPrefs.GetString("DEBUG_LOG_AUTO_SCROLL") == "True";
        }
        if (PlayerPrefs.HasKey("DEBUG_LOG_TO_FILE"))
        {
            ToggleLogToFile.isOn = PlayerPrefs.GetString("DEBUG_LOG_TO_FILE") == "True";
        }
        if (PlayerPrefs.HasKey("DEBUG_LOG_INFO"))
        {
            ToggleLogInfo.isOn = PlayerPrefs.GetString("DEBUG_LOG_INFO") == "True";
        }
        if (PlayerPrefs.HasKey("DEBUG_LOG_WARN"))
        {
            ToggleLogWarn.isOn = PlayerPrefs.GetString("DEBUG_LOG_WARN") == "True";
        }
        if (PlayerPrefs.HasKey("DEBUG_LOG_ERROR"))
        {
            ToggleLogError.isOn = PlayerPrefs.GetString("DEBUG_LOG_ERROR") == "True";
        }
        if (PlayerPrefs.HasKey("DEBUG_LOG_EXCEPTION"))
        {
            ToggleLogException.isOn = PlayerPrefs.GetString("DEBUG_LOG_EXCEPTION") == "True";
        }
        if (PlayerPrefs.HasKey("DEBUG_LOG_RECYCLE_COUNT"))
        {
            int value = PlayerPrefs.GetInt("DEBUG_LOG_RECYCLE_COUNT");
            LogRecycleSlider.value = value;
            LogRecycleCounter.text = value.ToString();
        }
        else
        {
            // With nothing saved, the log clears after 1000 entries.
            LogRecycleSlider.value = 1000;
            LogRecycleCounter.text = "1000";
        }

        starting = false;
        // The listener is attached after the restore so that setting the toggle above doesn't
        // probe the folder; validateFileLogging then checks once.
        ToggleLogToFile.onValueChanged.AddListener(onLogToFileToggled);
        validateFileLogging();
    }

    /// <summary>
    /// Resolves the folder where the log files are written (DesktopLogs inside the tests
    /// path) and makes sure it exists.
    /// </summary>
    private string ensureLogFolderExists()
    {
        // On failure the path is still returned, and the raised flag makes the next Update disable
        // file logging.
        string folderPath = Path.Combine(AltTesterDesktopController.Instance.SettingsData.TestsPath, "DesktopLogs");
        try
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Could not create log folder at {folderPath}: {exception.Message}. File logging will be disabled.");
            fileLoggingFailed = true;
        }

        return folderPath;
    }

    protected void OnDestroy()
    {
		UiEvents.Instance.LogsActivated -= Show;
		UiEvents.Instance.AltTesterFilesPathChanged -= OnLogsPathChanged;
		Application.logMessageReceivedThreaded -= handleLog;
        // Queues the last buffered entries for writing; the write runs in the background and is
        // not awaited here.
        flushFileBuffer();
        Clear();
    }

    // Update is called once per frame
    protected void Update()
    {
        // The flag can be raised on a background thread, but changing toggles and text has to
        // happen here on the main thread.
        if (fileLoggingFailed)
        {
            disableFileLogging();
        }

        if (logsQueue.Count > 0)
        {
            // Each dequeue takes the lock separately, so other threads can keep enqueuing while
            // earlier entries are processed.
            while (logsQueue.Count > 0)
            {
                LogData logData;
                lock (logsQueue)
                {
                    logData = logsQueue.Dequeue();
                }
                if (logData != null)
                {
                    doHandleLog(logData);
                }
            }
            // One change notification per frame covers the whole batch.
            onElementsChanged();
            // The file is written in batches: the flush happens once more than 20 entries are
            // buffered, for example at the 21st.
            if (fileBuffer.Count > 20)
            {
                flushFileBuffer();
            }
        }
    }

    public ElementsChanged ElementsChanged => elementsChanged;

    public int GetElementHeight()
    {
        return ELEMENT_HEIGHT;
    }

    public GameObject GetElementPrefab(object element)
    {
        return LogEntry;
    }

	/// <summary>
	/// Returns the live queue, so the list always reflects the current rows.
	/// </summary>
	public IEnumerable<object> GetElements() => visibleLogs;

    public void Setup(object element, GameObject gameObject)
    {
        // Elements are the formatted row strings, so the cast holds.
        gameObject.GetComponent<TMP_Text>().text = (string)element;
    }

    public void DebugOptionsChanged()
    {
        if (starting)
        {
            return;
        }
        PlayerPrefs.SetString("DEBUG_LOG_AUTO_SCROLL", ToggleAutoScroll.isOn.ToString());
        PlayerPrefs.SetString("DEBUG_LOG_TO_FILE", ToggleLogToFile.isOn.ToString());
        PlayerPrefs.SetString("DEBUG_LOG_INFO", ToggleLogInfo.isOn.ToString());
        PlayerPrefs.SetString("DEBUG_LOG_WARN", ToggleLogWarn.isOn.ToString());
        PlayerPrefs.SetString("DEBUG_LOG_ERROR", ToggleLogError.isOn.ToString());
        PlayerPrefs.SetString("DEBUG_LOG_EXCEPTION", ToggleLogException.isOn.ToString());
        PlayerPrefs.Save();
    }

    public void CounterSliderChanged()
    {
        if (starting)
        {
            return;
        }
        LogRecycleCounter.text = LogRecycleSlider.value.ToString();
        // The slider value is stored truncated to an int.
        PlayerPrefs.SetInt("DEBUG_LOG_RECYCLE_COUNT", (int)LogRecycleSlider.value);
        PlayerPrefs.Save();
    }

    public void ScrollToTop()
    {
        // Normalized position 1 is the top and 0 the bottom.
        ScrollView.verticalNormalizedPosition = 1f;
    }

    public void ScrollToBottom()
    {
        ScrollView.verticalNormalizedPosition = 0f;
    }

    public void Hide()
    {
        LogsPanelController.MoveAway();
    }

    public void Show()
    {
        LogsPanelController.Show();
        canvasComponent.gameObject.SetActive(true);
    }

    public void Copy()
    {
        // The copied text is the plain log, without the color tags used in the list.
        GUIUtility.systemCopyBuffer = LogsData.LogText.ToString();
        lastNotificationTime = Time.time;
        Invoke(nameof(resetNotificationText), NOTIFICATION_TIMEOUT);
        NotificationTextField.text = "Logs copied";
    }

    public void OpenLogsLocation()
    {
        // The buffer is flushed before the path is copied, so recent entries are on their way to
        // the file; the path is copied to the clipboard, not opened.
        if (ToggleLogToFile.isOn)
        {
            flushFileBuffer();
            GUIUtility.systemCopyBuffer = logFileName;
            Invoke(nameof(resetNotificationText), NOTIFICATION_TIMEOUT);
            NotificationTextField.text = "Path to logs copied";
        }
        else
        {
            NotificationTextField.text = "Select Log To File";
        }
    }

    /// <summary>
    /// Only the on-screen data is reset; buffered file entries and the file itself are left
    /// untouched.
    /// </summary>
    public void Clear()
    {
        visibleLogs.Clear();
        LogsData.LogText.Clear();
        logLineCounter = 0;
        onElementsChanged();
        currentMaxLogLength = 0;
    }

    public float GetElementMaxWidth()
    {
        // Rough width: for example, a 100-character row at font size 14 gives 100 × 0.46 × 14 =
        // 644. Color tags add 17 characters per row to that count.
        return currentMaxLogLength * 0.46f  * fontSize;
    }

    private void onElementsChanged()
    {
        ElementsChanged.Invoke();
        if (ToggleAutoScroll.isOn)
        {
            ScrollView.verticalNormalizedPosition = 0f;
        }
    }

    private void handleLog(string message, string stackTrace, LogType type)
    {
        if (logsQueue != null)
        {
            // Runs on the logging thread; the message is cut to 300 characters before queuing.
            LogData logData = new LogData
            {
                Message = message.Substring(0, System.Math.Min(message.Length, 300)),
                StackTrace = stackTrace,
                LogType = type,
                Timestamp = DateTime.Now
            };
            lock (logsQueue)
            {
                logsQueue.Enqueue(logData);
            }

            if (logData.LogType == LogType.Exception || logData.LogType == LogType.Error)
            {
                // Everything from "] in" to the end is stripped before the error is reported, so
                // "Foo [x] in bar" becomes "Foo [x".
                string parsedMessage = Regex.Replace(logData.Message, "\\] in.*", string.Empty);
                Tracker.Instance.AddTracker(TrackerCategory.EXCEPTION, new Details(new string[] { "details=" + parsedMessage }));
            }
        }
    }

    private void doHandleLog(LogData logData)
    {
        // Only Log, Warning, Error and Exception entries can pass; any other type leaves
        // shouldHandle false and is dropped.
        bool shouldHandle = false;
        var colorTag = "";
        switch (logData.LogType)
        {
            case LogType.Log:
                colorTag = markup(themeData.ButtonColor);
                if (ToggleLogInfo.isOn)
                    shouldHandle = true;
                break;

            case LogType.Warning:
                colorTag = markup(themeData.WarningColor);
                if (ToggleLogWarn.isOn)
                    shouldHandle = true;
                break;

            case LogType.Error:
                colorTag = markup(themeData.ErrorColor);
                if (ToggleLogError.isOn)
                    shouldHandle = true;
                break;

            case LogType.Exception:
                colorTag = markup(themeData.ErrorColor);
                if (ToggleLogException.isOn)
                    shouldHandle = true;
                break;
        }

        if (shouldHandle)
        {
            string formatedLog = formatLog(logData);
            if (ToggleLogToFile.isOn)
            {
                fileBuffer.Enqueue(formatedLog);
            }
            LogsData.LogText.Append(formatedLog);
            // Each line of a multi-line entry becomes its own row with its own color tags, so no
            // tag spans two rows; empty lines are removed.
            string[] logLines = formatedLog.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string logLine in logLines)
            {
                string line = formatTMPText(logLine, colorTag);
                visibleLogs.Enqueue(line);
                currentMaxLogLength = Mathf.Max(currentMaxLogLength, line.Length);
            }
            logLineCounter++;
            // The entry that reaches the limit is cleared along with the rest; with the slider at
            // 1000, the 1000th entry empties the view.
            if (logLineCounter >= LogRecycleSlider.value)
            {
                Clear();
            }
        }
    }

    private string formatLog(LogData logData)
    {
        var builder = new StringBuilder();
        builder.Append(logData.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
        builder.Append(": ");
        builder.Append(logData.Message);
        builder.Append("\n");
        if (logData.LogType == LogType.Exception || logData.LogType == LogType.Error)
        {
            if (!string.IsNullOrEmpty(logData.StackTrace))
                builder.Append("    " + logData.StackTrace.Trim('\n').Replace("\n", "\n    ") + "\n");
        }
        return builder.ToString();
    }

    private static ThemeData themeData => AltTesterDesktopController.Instance.ThemeData;

    private static string markup(Color color)
    {
        // Builds a TextMeshPro color tag from the RGB hex of the color, without alpha.
        return "<#" + ColorUtility.ToHtmlStringRGB(color) + ">";
    }

    private string formatTMPText(string line, string color)
    {
        if (string.IsNullOrEmpty(color))
        {
            return line;
        }
        return string.Join(string.Empty, new[] { color, line, "</color>" });
    }

    /// <summary>
    /// Runs when the Log To File toggle is switched on, at which point we can detect
    /// denied access to the log folder right away.
    /// </summary>
    private void onLogToFileToggled(bool isOn)
    {
        // Turning the toggle off needs no check.
        if (!isOn)
        {
            return;
        }
        if (!isLogFolderWritable())
        {
            disableFileLogging();
        }
    }

    private void disableFileLogging()
    {
        // The flag is reset first, so Update doesn't call this again on the next frame.
        fileLoggingFailed = false;
        if (ToggleLogToFile.isOn)
        {
            // Turning the toggle off fires onLogToFileToggled(false), which returns at once, and
            // DebugOptionsChanged then saves the off state.
            ToggleLogToFile.isOn = false;
            DebugOptionsChanged();
        }

        NotificationTextField.text = "Log folder access denied.";
        Invoke(nameof(resetNotificationText), 5f);

        // This error passes through handleLog like any other message and shows up in the log view.
        Debug.LogError($"Access to the path \"{logFolderPath}\" is denied. File logging has been disabled. Grant write permissions to the folder or change the path in Settings.");
    }

    private bool validateFileLogging()
    {
        // True only when Log To File is on and the folder accepts a test write; switching off
        // clears any pending failure.
        if (!ToggleLogToFile.isOn)
        {
            fileLoggingFailed = false;
            return false;
        }
        if (fileLoggingFailed || !isLogFolderWritable())
        {
            disableFileLogging();
            return false;
        }
        return true;
    }

    private bool isLogFolderWritable()
    {
        try
        {
            if (!Directory.Exists(logFolderPath))
            {
                return false;
            }
            // Writes and deletes a probe file, since a folder can exist but refuse writes. Only
            // access and IO exceptions count as not writable; other exception types propagate.
            string probeFile = Path.Combine(logFolderPath, ".alttester_write_test");
            File.WriteAllText(probeFile, "test");
            File.Delete(probeFile);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private void flushFileBuffer()
    {
        // While Log To File is off, the buffer is left as it is.
        if (!ToggleLogToFile.isOn || fileBuffer.Count == 0)
        {
            return;
        }

        // The entries move into a list owned by the write task, so the main thread can keep
        // filling fileBuffer.
        List<string> linesToWrite = new List<string>();
        while (fileBuffer.Count > 0)
        {
            linesToWrite.Add(fileBuffer.Dequeue());
        }

        // The file name is captured now, so a later path change doesn't redirect a write that is
        // already queued.
        string fileName = logFileName;
        // Each write waits for the one before, so no two append to the file at once and the lines keep their order.
        pendingFileWrite = pendingFileWrite.ContinueWith(previousWrite =>
        {
            // The write has no timeout of its own, so it is wrapped to make sure
            // a hung write (e.g. an unreachable network drive) is detected.
            Task writeTask = Task.Run(() =>
            {
                // Opens in append mode, which creates the file if it doesn't exist yet.
                using (StreamWriter writer = new StreamWriter(fileName, true))
                {
                    foreach (string line in linesToWrite)
                    {
                        writer.Write(line);
                    }
                }
            });

            bool completed;
            try
            {
                // Wait throws if the write failed, which is treated like a timeout; a timed-out
                // write keeps running in the background.
                completed = writeTask.Wait(FILE_WRITE_TIMEOUT_MS);
            }
            catch (Exception)
            {
                completed = false;
            }

            if (!completed)
            {
                // Picked up by the next Update, which disables file logging.
                fileLoggingFailed = true;
            }
        });
    }

    private void resetNotificationText()
    {
        NotificationTextField.text = "";
    }
    public void OnLogsPathChanged()
    {
        flushFileBuffer();
        // Wait for any queued write to finish so it lands in the old folder, instead
        // of re-creating the old folder and writing there afterwards.
        // The wait is bounded so a write stuck on an unreachable network path can
        // not freeze the UI thread here.
        pendingFileWrite.Wait(FILE_WRITE_TIMEOUT_MS);

        string oldLogFileName = logFileName;
        logFolderPath = ensureLogFolderExists();
        // Only the folder changes; the session's file name stays the same.
        logFileName = Path.Combine(logFolderPath, Path.GetFileName(oldLogFileName));

        if (!validateFileLogging())
        {
            return;
        }

        // No move is needed when the path is unchanged or the old file was never written.
        if (oldLogFileName == logFileName || !File.Exists(oldLogFileName))
        {
            return;
        }

        try
        {
            // If the move fails, for instance because the destination already exists, later writes
            // go to the new path all the same.
            File.Move(oldLogFileName, logFileName);
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Could not move the log file to the new location: {exception.Message}. Logging will continue in a new file there.");
        }
    }
}
