/*
 * Binds the settings panel's controls to the shared SettingsData object and passes changes on to
 * the rest of the app. Start finds each control by scene path, fills it from SettingsData and
 * attaches a listener, then hides the panel and subscribes to license and frame-rate events. For
 * most settings a Listener method forwards user input to a handler that takes isFree. User edits
 * pass false and write both the working value and its Pro copy. For free licenses,
 * SetValuesDependingOnLicense passes true and writes fixed defaults to the working values only, so
 * the Pro copies survive and can be restored later.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using AdvancedColorPicker;
using AltTester.AltTesterSDK.Driver;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

public class SettingsView : MonoBehaviour
{
    private Slider highlightWidthSlider;
    private TMP_InputField highlightWidthInputField;

    private Toggle zoomInWhenLiveUpdateToggle;

    private ColorPicker colorPicker;
    private Toggle colorPanelToggle;

    private TMP_Dropdown maxFrameRateDropDown;
    /// <summary>
    /// The dropdown index selects an entry here, so the dropdown's item order must match this
    /// array; index 2 (60) is the value forced for free licenses.
    /// </summary>
    private readonly int[] MAX_FRAMERATE_OPTIONS = { 15, 30, 60, 120, -1 };

    private Toggle backgroundLiveUpdateToggle;

    private Toggle showDisabledObjectsToggle;

    private Toggle collapseHierarchyAtRefreshToggle;

    private Toggle autoStartServerOnLaunchToggle;

    private TMP_Dropdown uIThemeDropdown;
    /// <summary>
    /// Dropdown index order must match this array; OnThemeChanged uses the dropdown value directly
    /// as an index.
    /// </summary>
    private readonly UITheme[] THEME_OPTIONS = { UITheme.Dark, UITheme.Light };

    public TMP_Dropdown ImageQualityDropDown;
    /// <summary>
    /// Index 0 is 100, 1 is 75 and so on, in the same order as the dropdown items.
    /// </summary>
    private readonly int[] IMAGE_QUALITY_OPTIONS = { 100, 75, 50, 25 };

    public SettingsData SettingsData;
    public ThemeData ThemeData;

    public CanvasPanelController SettingsPanelCanvas;

    private Tracker tracker;

    public Image HighlightColorPreviewImage;

    // Live update framerate
    private Slider liveUpdateFrameRateSlider;
    private Toggle liveUpdateFramerateAutoAdjustToggle;
    private TMP_InputField liveUpdateFrameRateInputField;

    private Image pathInputFieldImage;
    private ImageThemeColorController pathInputFieldThemeController;
    private Button altTesterBrowseButton;
    private TMP_InputField pathTextField;

    private Button downloadCLIButton;
    private Button checkServerUpdatesButton;


    /// <summary>
    /// The tracker is fetched before the init calls because OnImageQualityChanged uses it. Every
    /// init runs before the event subscriptions, so the license and frame-rate handlers always find
    /// their controls already assigned.
    /// </summary>
    protected void Start()
    {
        this.tracker = Tracker.Instance;
        initUITheme();
        initColorPicker();
        initHighlightWidth();
        initMaxFrameRate();
        initBackgroundLiveUpdate();
        initShowDisabledObjects();
        initCollapseHierarchyAtRefresh();
        initImageQuality();
        initZoomInWhenLiveUpdate();
        initAutoStartServerOnLaunch();
        initBackButton();
        initLiveUpdateFrameRate();
        initLiveUpdateFramerateAutoAdjust();
        initTestsPath();
        initCLIDownloadAndConfiguration();
        initServerDownloadAndUpdate();
        SettingsPanelCanvas = GetComponentInChildren<CanvasPanelController>();
        SettingsPanelCanvas.Hide();

        // OnDestroy removes both handlers, so the event singleton does not keep calling into a
        // destroyed view.
        UiEvents.Instance.SubscriptionStatusChanged += SetValuesDependingOnLicense;
        UiEvents.Instance.LiveUpdateFrameRateChanged += UpdateLiveUpdateFramerate;
    }



    /// <summary>
    /// Wires the tests folder field and its Browse button, checks the stored path at startup and
    /// validates each edit.
    /// </summary>
    private void initTestsPath()
    {
        this.altTesterBrowseButton = GameObject.Find("TestsAreSavedAt/Browse").GetComponent<Button>();
        this.altTesterBrowseButton.onClick.AddListener(() =>
        {
            StartCoroutine(ShowLoadDialogCoroutine());
        });

        this.pathTextField = GameObject.Find("TestsAreSavedAt/Path").GetComponent<TMP_InputField>();
        this.pathInputFieldImage = pathTextField.GetComponent<Image>();
        this.pathInputFieldThemeController = pathTextField.GetComponent<ImageThemeColorController>();
        this.pathTextField.text = SettingsData.TestsPath;
        MoveTextToEndInInputField(this.pathTextField);

        // A path counts as usable only if it exists and a probe file can be written there;
        // otherwise the field is tinted and Browse is disabled.
        bool isInvalid = !Directory.Exists(SettingsData.TestsPath) || !IsPathWritable(SettingsData.TestsPath);

        if (isInvalid)
        {
            HandleInvalidDirectory();

            UnityEngine.Debug.LogError($"Access to the path \"{SettingsData.TestsPath}\" is denied. This will affect logs, CLI download, and other file operations. Grant write permissions to the folder or change the path in Settings.");
        }
        // On each edit the text is trimmed of whitespace and then of surrounding quotes, so a
        // pasted value such as "C:\Tests" ends up as C:\Tests before it is checked.
        this.pathTextField.onEndEdit.AddListener((string text) =>
        {
            if (!string.IsNullOrEmpty(text))
            {
                text = text.Trim().Trim('"').Trim('\'');
                pathTextField.text = text;
            }

            // SettingsData.TestsPath changes only on this branch; a rejected entry leaves the last
            // accepted path stored while the field shows the rejected text.
            if (Directory.Exists(text) && IsPathWritable(text))
            {
                altTesterBrowseButton.interactable = true;
                // Clearing the custom-color flag and calling ThemeChanged hands the field's color
                // back to the theme, undoing the tint from HandleInvalidDirectory.
                pathInputFieldThemeController.CustomImageColor = false;
                pathInputFieldThemeController.ThemeChanged();
                pathTextField.text = text;
                SettingsData.TestsPath = text;
                MoveTextToEndInInputField(pathTextField);
                return;
            }

            // An empty entry skips trimming, fails Directory.Exists and ends here with the "does
            // not exist" message.
            HandleInvalidDirectory();
            if (!Directory.Exists(text))
            {
                UnityEngine.Debug.LogError($"The path \"{text}\" does not exist.");
                return;
            }

            UnityEngine.Debug.LogError($"Access to the path \"{text}\" is denied. This will affect logs, CLI download, and other file operations. Grant write permissions to the folder or change the path in Settings.");
        });
    }

    /// <summary>
    /// Forces a canvas layout pass before and after moving the caret, so the field scrolls to show
    /// the end of a long path rather than its start.
    /// </summary>
    void MoveTextToEndInInputField(TMP_InputField inputField)
    {
        Canvas.ForceUpdateCanvases();
        inputField.MoveTextEnd(false);
        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Waits one frame, then opens the stored tests folder in the system file browser on Windows or
    /// macOS; nothing is launched on other platforms.
    /// </summary>
    IEnumerator ShowLoadDialogCoroutine()
    {
        yield return null;
        // The check uses the field text, but the folder opened is SettingsData.TestsPath, the last
        // accepted path.
        if (!Directory.Exists(this.pathTextField.text))
        {
            HandleInvalidDirectory();
        }
        if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = SettingsData.TestsPath,
                UseShellExecute = true,
                Verb = "open"
            });
        }
        else if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
        {
            // Embedded double quotes are backslash-escaped so the whole path reaches open as a
            // single quoted argument.
            Process.Start("open", "\"" + SettingsData.TestsPath.Replace("\"", "\\\"") + "\"");
        }
    }

    /// <summary>
    /// Tests writability by creating and deleting a probe file in the folder, overwriting any file
    /// already using that name.
    /// </summary>
    static bool IsPathWritable(string path)
    {
        try
        {
            string testFile = Path.Combine(path, ".alttester_write_test");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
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

    /// <summary>
    /// Setting CustomImageColor stops the theme controller from recoloring the field, so the fixed
    /// tint stays until a valid path clears it.
    /// </summary>
    private void HandleInvalidDirectory()
    {
        altTesterBrowseButton.interactable = false;
        pathInputFieldThemeController.CustomImageColor = true;
        pathInputFieldImage.color = new Color32(128, 89, 89, 255);
    }

    private void initCLIDownloadAndConfiguration()
    {
        this.downloadCLIButton = GameObject.Find("DownloadCLIButton").GetComponent<Button>();
        this.downloadCLIButton.onClick.AddListener(() =>
        {
            StartCoroutine(ShowCanvasConfigureAIExtensionPanel());
        });
    }



    private void initServerDownloadAndUpdate()
    {
        this.checkServerUpdatesButton = GameObject.Find("CheckServerUpdatesButton").GetComponent<Button>();
        this.checkServerUpdatesButton.onClick.AddListener(() =>
        {
            ShowCanvasConfigureServerPanel();
        });
    }

    /// <summary>
    /// GameObject.Find only returns active objects, so the panel must be active in the scene for
    /// the check to run.
    /// </summary>
    private void ShowCanvasConfigureServerPanel()
    {
        var panel = GameObject.Find("CanvasConfigureServerPanel");
        if (panel == null)
        {
            UnityEngine.Debug.LogError("CanvasConfigureServerPanel not found");
            return;
        }

        var controller = panel.GetComponent<ServerDownloadController>();
        controller?.CheckAndShow();
    }

    /// <summary>
    /// Acts at once and then yields one frame, so the coroutine ends on the next frame.
    /// </summary>
    IEnumerator ShowCanvasConfigureAIExtensionPanel()
    {
        var panel = GameObject.Find("CanvasConfigureAIExtensionPanel");
        if (panel != null)
        {
            UnityEngine.Debug.Log("Showing CanvasConfigureAIExtensionPanel");
            var controller = panel.GetComponent<ConfigureAIExtensionController>();
            controller?.Show();
        }
        else
        {
            UnityEngine.Debug.LogError("CanvasConfigureAIExtensionPanel not found");
        }
        yield return null;
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.SubscriptionStatusChanged -= SetValuesDependingOnLicense;
        UiEvents.Instance.LiveUpdateFrameRateChanged -= UpdateLiveUpdateFramerate;
    }

    /// <summary>
    /// The range is set after the value, and the Invoke below sends the stored rate back through
    /// the handler, so the slider shows it within the final range. Because the handler runs with
    /// isFree false, this also copies the stored rate into LiveUpdateFrameRatePro.
    /// </summary>
    private void initLiveUpdateFrameRate()
    {
        liveUpdateFrameRateSlider = GameObject.Find("LiveUpdateFrameRateSettings/Slider").GetComponent<Slider>();
        liveUpdateFrameRateInputField = GameObject.Find("LiveUpdateFrameRateSettings/InputField (TMP)").GetComponent<TMP_InputField>();

        liveUpdateFrameRateSlider.value = SettingsData.LiveUpdateFrameRate;
        liveUpdateFrameRateSlider.minValue = SettingsData.MINLIVEUPDATEFRAMERATE;
        liveUpdateFrameRateSlider.maxValue = SettingsData.MAXLIVEUPDATEFRAMERATE;
        liveUpdateFrameRateInputField.text = SettingsData.LiveUpdateFrameRate.ToString(CultureInfo.InvariantCulture);
        liveUpdateFrameRateSlider.onValueChanged.AddListener(OnLiveUpdateFramerateValueChangedListener);
        liveUpdateFrameRateSlider.onValueChanged.Invoke(SettingsData.LiveUpdateFrameRate);
    }

    public void OnLiveUpdateFramerateValueChangedListener(float value)
    {
        OnLiveUpdateFramerateValueChanged(value, false);
    }
    /// <summary>
    /// Clamps to the allowed range and truncates to an int, so a slider value of 12.7 is stored and
    /// shown as 12 when that lies within the range. The running live-update driver receives the new
    /// rate at once.
    /// </summary>
    public void OnLiveUpdateFramerateValueChanged(float value, bool isFree)
    {
        int liveUpdateFrameRate = (int)Math.Clamp(value, SettingsData.MINLIVEUPDATEFRAMERATE, SettingsData.MAXLIVEUPDATEFRAMERATE);

        liveUpdateFrameRateSlider.SetValueWithoutNotify(value);
        liveUpdateFrameRateInputField.text = liveUpdateFrameRate.ToString(CultureInfo.InvariantCulture);

        if (!isFree)
        {
            SettingsData.LiveUpdateFrameRatePro = liveUpdateFrameRate;
        }
        SettingsData.LiveUpdateFrameRate = liveUpdateFrameRate;

        if (AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.IsAlive)
        {
            AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.UpdateFrameRate(liveUpdateFrameRate);
        }
    }

    /// <summary>
    /// Handles LiveUpdateFrameRateChanged by showing the current stored rate without notifying the
    /// slider, so the Pro copy is not overwritten.
    /// </summary>
    public void UpdateLiveUpdateFramerate()
    {
        liveUpdateFrameRateSlider.SetValueWithoutNotify(SettingsData.LiveUpdateFrameRate);
        liveUpdateFrameRateInputField.text = SettingsData.LiveUpdateFrameRate.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For FREEMIUM every handler gets a fixed default and isFree true: Dark theme, frame-rate
    /// index 2, red highlight, width 1.05, live-update rate 5 and every toggle off. Any other
    /// license replays the saved Pro values with isFree false, which restores the controls as well.
    /// </summary>
    public void SetValuesDependingOnLicense(LicenseType licenseType)
    {
        bool isFree = (licenseType == LicenseType.FREEMIUM);
        OnThemeChanged((int)(isFree ? UITheme.Dark : SettingsData.UITheme), isFree);
        OnMaxFrameRateChanged(isFree ? 2 : Array.IndexOf(MAX_FRAMERATE_OPTIONS, SettingsData.MaxFrameRatePro), isFree);
        OnBackgroundLiveUpdateChanged(isFree ? false : SettingsData.BackgroundLiveUpdatePro, isFree);
        OnColorPickerColorChangedFromLicenseModification(
            isFree ? Color.red : new Color(SettingsData.HighlightColorPro.r, SettingsData.HighlightColorPro.g, SettingsData.HighlightColorPro.b), isFree);
        OnShowDisabledObjectsChanged(isFree ? false : SettingsData.ShowDisabledObjectsPro, isFree);
        OnZoomInWhenLiveUpdateChanged(isFree ? false : SettingsData.ZoomInWhenLiveUpdatePro, isFree);
        OnHighlightWidthValueChanged(isFree ? 1.05f : SettingsData.HighlightWidthPro, isFree);
        OnCollapseHierarchyAtRefreshChanged(isFree ? false : SettingsData.CollapseHierarchyAtRefreshPro, isFree);
        OnLiveUpdateFramerateValueChanged(isFree ? 5 : SettingsData.LiveUpdateFrameRatePro, isFree);
        OnLiveUpdateFrameRateAutoAdjust(isFree ? false : SettingsData.LiveUpdateFrameRateAutoAdjustPro, isFree);
    }

    private void initBackButton()
    {
        GameObject.Find("SettingsPanel/Header/BackButton").GetComponent<Button>().onClick.AddListener(OnBackButtonPressed);
    }

    /// <summary>
    /// The dropdown is a public field assigned elsewhere, unlike the controls the other init
    /// methods look up by scene path.
    /// </summary>
    private void initImageQuality()
    {
        // The stored quality is converted to a dropdown index; for example, 50 becomes index 2.
        ImageQualityDropDown.value = Array.IndexOf(IMAGE_QUALITY_OPTIONS, SettingsData.ImageQuality);
        ImageQualityDropDown.onValueChanged.AddListener(OnImageQualityChanged);
    }

    private void initUITheme()
    {
        uIThemeDropdown = GameObject.Find("ThemeSettings/Dropdown").GetComponent<TMP_Dropdown>();
        uIThemeDropdown.value = Array.IndexOf(THEME_OPTIONS, SettingsData.UITheme);
        uIThemeDropdown.onValueChanged.AddListener(OnThemeChangedListener);
    }

    private void initCollapseHierarchyAtRefresh()
    {
        collapseHierarchyAtRefreshToggle = GameObject.Find("CollapseHierarchyAtRefreshSettings/Toggle").GetComponent<Toggle>();
        collapseHierarchyAtRefreshToggle.isOn = SettingsData.CollapseHierarchyAtRefresh;
        collapseHierarchyAtRefreshToggle.onValueChanged.AddListener(OnCollapseHierarchyAtRefreshChangedListener);
    }

    private void initLiveUpdateFramerateAutoAdjust()
    {
        liveUpdateFramerateAutoAdjustToggle = GameObject.Find("LiveUpdateFramerateAutoAdjustSettings/Toggle").GetComponent<Toggle>();
        liveUpdateFramerateAutoAdjustToggle.isOn = SettingsData.LiveUpdateFrameRateAutoAdjust;
        liveUpdateFramerateAutoAdjustToggle.onValueChanged.AddListener(OnLiveUpdateFrameRateAutoAdjustListener);
    }

    private void initShowDisabledObjects()
    {
        showDisabledObjectsToggle = GameObject.Find("ShowDisabledObjectsAtSettings/Toggle").GetComponent<Toggle>();
        showDisabledObjectsToggle.isOn = SettingsData.ShowDisabledObjects;
        showDisabledObjectsToggle.onValueChanged.AddListener(OnShowDisabledObjectsChangedListener);
    }

    private void initBackgroundLiveUpdate()
    {
        backgroundLiveUpdateToggle = GameObject.Find("RunLiveUpdateInBackgroundSettings/Toggle").GetComponent<Toggle>();
        backgroundLiveUpdateToggle.isOn = SettingsData.BackgroundLiveUpdate;
        backgroundLiveUpdateToggle.onValueChanged.AddListener(OnBackgroundLiveUpdateChangedListener);
    }

    private void initMaxFrameRate()
    {
        maxFrameRateDropDown = GameObject.Find("MaxFramerateSettings/Dropdown").GetComponent<TMP_Dropdown>();

        maxFrameRateDropDown.value = Array.IndexOf(MAX_FRAMERATE_OPTIONS, SettingsData.MaxFrameRate);
        maxFrameRateDropDown.onValueChanged.AddListener(OnMaxFrameRateChangedListener);
    }

    private void initHighlightWidth()
    {
        highlightWidthSlider = GameObject.Find("HighlightWidthSettings/Slider").GetComponent<Slider>();
        highlightWidthInputField = GameObject.Find("HighlightWidthSettings/InputField (TMP)").GetComponent<TMP_InputField>();

        highlightWidthSlider.value = SettingsData.HighlightWidth;
        highlightWidthInputField.text = SettingsData.HighlightWidth.ToString(CultureInfo.InvariantCulture);
        highlightWidthSlider.onValueChanged.AddListener(OnHighlightWidthValueChangedListener);
        highlightWidthSlider.onValueChanged.Invoke(SettingsData.HighlightWidth);
    }

    /// <summary>
    /// Alpha is dropped when the stored color is rebuilt, so the preview and picker always start
    /// fully opaque.
    /// </summary>
    private void initColorPicker()
    {
        colorPicker = GameObject.Find("HighlightColorSettings/ColorPicker").GetComponent<ColorPicker>();
        colorPanelToggle = GameObject.Find("HighlightColorSettings/ColorPicker/Header").GetComponent<Toggle>();
        HighlightColorPreviewImage = GameObject.Find("HighlightColorSettings/ColorPicker/Header/PreviewImage").GetComponent<Image>();

        Color highlightColor = new Color(SettingsData.HighlightColor.r,
                                        SettingsData.HighlightColor.g,
                                        SettingsData.HighlightColor.b);
        HighlightColorPreviewImage.color = highlightColor;
        colorPicker.CurrentColor = highlightColor;
        colorPicker.OnColorChanged.AddListener(OnColorPickerColorChangedListener);
        // Invoking the event runs OnColorPickerColorChanged once, which writes the stored color
        // back to both HighlightColor and HighlightColorPro.
        colorPicker.OnColorChanged.Invoke(highlightColor);
    }

    private void initZoomInWhenLiveUpdate()
    {
        zoomInWhenLiveUpdateToggle = GameObject.Find("ZoomInWhenLiveUpdateSettings/Toggle").GetComponent<Toggle>();
        // The listener is attached before isOn is set, so if the stored value differs from the
        // toggle's initial state the handler runs and writes both the working and Pro fields.
        zoomInWhenLiveUpdateToggle.onValueChanged.AddListener(OnZoomInWhenLiveUpdateChangedListener);
        zoomInWhenLiveUpdateToggle.isOn = SettingsData.ZoomInWhenLiveUpdate;
    }

    private void initAutoStartServerOnLaunch()
    {
        autoStartServerOnLaunchToggle = GameObject.Find("AutoStartServerOnLaunchSettings/Toggle").GetComponent<Toggle>();
        autoStartServerOnLaunchToggle.isOn = SettingsData.AutoStartServerOnLaunch;
        autoStartServerOnLaunchToggle.onValueChanged.AddListener(OnAutoStartServerOnLaunchChanged);
    }

    /// <summary>
    /// Has no Pro copy and no license override; the value is written directly.
    /// </summary>
    public void OnAutoStartServerOnLaunchChanged(bool value)
    {
        SettingsData.AutoStartServerOnLaunch = value;
    }

    protected void OnZoomInWhenLiveUpdateChangedListener(bool value)
    {
        OnZoomInWhenLiveUpdateChanged(value, false);
    }

    /// <summary>
    /// Uses SetIsOnWithoutNotify so that a license-driven change does not trigger the listener,
    /// which would record it as a user (Pro) choice.
    /// </summary>
    public void OnZoomInWhenLiveUpdateChanged(bool value, bool isFree)
    {
        zoomInWhenLiveUpdateToggle.SetIsOnWithoutNotify(value);

        if (!isFree)
        {
            SettingsData.ZoomInWhenLiveUpdatePro = value;
        }
        SettingsData.ZoomInWhenLiveUpdate = value;
    }

    protected void OnColorPickerColorChangedListener(Color color)
    {
        OnColorPickerColorChanged(color, false);
    }

    /// <summary>
    /// Detaches the runtime listeners while setting CurrentColor, so the picker's change event
    /// cannot call the handler with isFree false and overwrite HighlightColorPro with the free
    /// default. The color is then applied once with the caller's isFree.
    /// </summary>
    protected void OnColorPickerColorChangedFromLicenseModification(Color color, bool isFree)
    {
        colorPicker.OnColorChanged.RemoveAllListeners();
        colorPicker.CurrentColor = color;
        colorPicker.OnColorChanged.AddListener(OnColorPickerColorChangedListener);
        OnColorPickerColorChanged(color, isFree);
    }

    public void OnColorPickerColorChanged(Color color, bool isFree)
    {
        HighlightColorPreviewImage.color = color;

        AltColor altColor = new AltColor(color.r, color.g, color.b);
        if (!isFree)
        {
            SettingsData.HighlightColorPro = altColor;
        }
        SettingsData.HighlightColor = altColor;
    }

    protected void OnHighlightWidthValueChangedListener(float value)
    {
        OnHighlightWidthValueChanged(value, false);
    }

    public void OnHighlightWidthValueChanged(float value, bool isFree)
    {
        highlightWidthSlider.SetValueWithoutNotify(value);
        // The "#.##" format drops trailing zeros and a leading zero, so 1.05 shows as 1.05, 1.0 as
        // 1 and 0.5 as .5.
        highlightWidthInputField.text = value.ToString("#.##");

        if (!isFree)
        {
            SettingsData.HighlightWidthPro = value;
        }
        SettingsData.HighlightWidth = value;
    }

    protected void OnMaxFrameRateChangedListener(int value)
    {
        OnMaxFrameRateChanged(value, false);
    }

    /// <summary>
    /// In free mode the dropdown is left on the user's choice and only the working value changes;
    /// for example, index 2 sets MaxFrameRate to 60 while MaxFrameRatePro keeps its value. The
    /// event is raised in both cases so subscribers apply the new rate.
    /// </summary>
    public void OnMaxFrameRateChanged(int value, bool isFree)
    {
        if (!isFree)
        {
            maxFrameRateDropDown.SetValueWithoutNotify(value);
            SettingsData.MaxFrameRatePro = MAX_FRAMERATE_OPTIONS[value];
        }
        SettingsData.MaxFrameRate = MAX_FRAMERATE_OPTIONS[value];

        UiEvents.Instance.OnMaxFramerateChanged();
    }

    protected void OnBackgroundLiveUpdateChangedListener(bool value)
    {
        OnBackgroundLiveUpdateChanged(value, false);
    }

    public void OnBackgroundLiveUpdateChanged(bool value, bool isFree)
    {
        backgroundLiveUpdateToggle.SetIsOnWithoutNotify(value);

        if (!isFree)
        {
            SettingsData.BackgroundLiveUpdatePro = value;
        }
        SettingsData.BackgroundLiveUpdate = value;
    }

    public void OnShowDisabledObjectsChangedListener(bool value)
    {
        OnShowDisabledObjectsChanged(value, false);
    }

    /// <summary>
    /// When connected, a change triggers a hierarchy refresh, and this includes license-driven
    /// changes.
    /// </summary>
    public void OnShowDisabledObjectsChanged(bool value, bool isFree)
    {
        showDisabledObjectsToggle.SetIsOnWithoutNotify(value);

        if (!isFree)
        {
            SettingsData.ShowDisabledObjectsPro = value;
        }
        SettingsData.ShowDisabledObjects = value;

        if (AltTesterDesktopController.IsConnected)
        {
            AltTesterDesktopController.Instance.OnRefresh();
        }
    }

    protected void OnCollapseHierarchyAtRefreshChangedListener(bool value)
    {
        OnCollapseHierarchyAtRefreshChanged(value, false);
    }

    public void OnCollapseHierarchyAtRefreshChanged(bool value, bool isFree)
    {
        collapseHierarchyAtRefreshToggle.SetIsOnWithoutNotify(value);

        if (!isFree)
        {
            SettingsData.CollapseHierarchyAtRefreshPro = value;
        }
        SettingsData.CollapseHierarchyAtRefresh = value;

        if (AltTesterDesktopController.IsConnected)
        {
            AltTesterDesktopController.Instance.OnRefresh();
        }
    }

    protected void OnLiveUpdateFrameRateAutoAdjustListener(bool value)
    {
        OnLiveUpdateFrameRateAutoAdjust(value, false);
    }
    /// <summary>
    /// Turning auto-adjust on locks the frame-rate slider, so the rate can then only change through
    /// code.
    /// </summary>
    public void OnLiveUpdateFrameRateAutoAdjust(bool value, bool isFree)
    {
        liveUpdateFramerateAutoAdjustToggle.SetIsOnWithoutNotify(value);
        liveUpdateFrameRateSlider.interactable = !value;

        if (!isFree)
        {
            SettingsData.LiveUpdateFrameRateAutoAdjustPro = value;
        }
        SettingsData.LiveUpdateFrameRateAutoAdjust = value;
    }

    public void OnThemeChangedListener(int value)
    {
        OnThemeChanged(value, false);
    }

    /// <summary>
    /// Theme colors are applied and broadcast in both modes. Only a non-free call moves the
    /// dropdown and saves UITheme, so a free session shows Dark without losing the stored choice.
    /// </summary>
    protected void OnThemeChanged(int value, bool isFree)
    {
        ThemeData.SetThemeColors(THEME_OPTIONS[value]);
        UiEvents.Instance.OnThemeChanged();

        if (!isFree)
        {
            uIThemeDropdown.SetValueWithoutNotify(value);
            SettingsData.UITheme = THEME_OPTIONS[value];
        }
    }

    /// <summary>
    /// While connected and not live-capturing, the change is logged, for example "details=75%" for
    /// index 1. A fresh screenshot is then requested for the selected object, or without an id when
    /// nothing is selected.
    /// </summary>
    public void OnImageQualityChanged(int value)
    {
        SettingsData.ImageQuality = IMAGE_QUALITY_OPTIONS[value];
        if (AltTesterDesktopController.IsConnected && !AltTesterDesktopController.Instance.LiveScreenShooting)
        {
            this.tracker.AddTracker(TrackerCategory.INSPECTOR, new Details("action=image_quality_changed", String.Format("details={0}%", IMAGE_QUALITY_OPTIONS[value])));
            if (AltTesterDesktopController.Instance.SelectedObject != null)
            {
                AltTesterDesktopController.Instance.OnGetScreenshot(AltTesterDesktopController.Instance.SelectedObject.id);
            }
            else
            {
                AltTesterDesktopController.Instance.OnGetScreenshot();
            }
        }
    }

    /// <summary>
    /// Collapses the color picker panel, hides the settings, then raises the highlight-color event
    /// so listeners pick up the color chosen while the panel was open.
    /// </summary>
    public void OnBackButtonPressed()
    {
        colorPanelToggle.isOn = false;
        SettingsPanelCanvas.Hide();
        UiEvents.Instance.OnHighlightColorChanged();
    }
}
