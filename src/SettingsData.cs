/*
 * Holds the app's preferences in three parallel sets. The Pro properties write through to
 * PlayerPrefs on every set. The Free properties live only in memory with their field defaults. The
 * unsuffixed active properties are filled from the Pro set. Until InitSettingsData runs, every
 * property returns its field initialiser. Because InitSettingsData assigns through the Pro
 * setters, loading also writes each value back to PlayerPrefs. The tests folder, the certificate
 * settings, the auto-start flag, the theme and the image quality persist through their own
 * setters. Highlight colours always take their alpha from the matching opacity field, not from the
 * value assigned.
 */
using AltTester.AltTesterSDK.Driver;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

[CreateAssetMenu(fileName = "SettingsData.asset", menuName = "AltTester Desktop/CreateSettingsData", order = 1)]
public class SettingsData : ScriptableObject
{
    /// <summary>
    /// These are frame-rate bounds for callers to apply; no setter in this class checks values
    /// against them, so a value such as 0 or 60 is stored unchanged.
    /// </summary>
    public const int MAXLIVEUPDATEFRAMERATE = 30;
    public const int MINLIVEUPDATEFRAMERATE = 1;
    /// <summary>
    /// Active values read at runtime. InitSettingsData copies them from the Pro set, and their
    /// setters never touch PlayerPrefs, except UITheme and ImageQuality, which persist.
    /// </summary>
    AltColor highlightColor = new AltColor(1, 0, 0, 1);
    float highlightWidth = 1.05f;
    int maxFrameRate = 60;
    bool backgroundLiveUpdate;
    bool showDisabledObjects;
    bool collapseHierarchyAtRefresh;
    UITheme uITheme;
    int imageQuality = 100;
    bool zoomInWhenLiveUpdate;
    float highlightColorOpacity = 0.7f;
    int liveUpdateFrameRate = 24;
    bool liveUpdateFrameRateAutoAdjust;

    /// <summary>
    /// Persisted set: each setter writes its value to PlayerPrefs at once, under the key
    /// InitSettingsData reads. The opacity is the exception and is never stored.
    /// </summary>
    AltColor highlightColorPro = new AltColor(1, 0, 0, 1);
    float highlightWidthPro = 1.05f;
    int maxFrameRatePro = 60;
    bool backgroundLiveUpdatePro;
    bool showDisabledObjectsPro;
    bool collapseHierarchyAtRefreshPro;
    bool zoomInWhenLiveUpdatePro;
    float highlightColorOpacityPro = 0.7f;
    int liveUpdateFrameRatePro = 24;
    bool liveUpdateFrameRateAutoAdjustPro;

    /// <summary>
    /// In-memory set: never loaded from or saved to PlayerPrefs, so it starts from these
    /// initialisers on every launch.
    /// </summary>
    AltColor highlightColorFree = new AltColor(1, 0, 0, 1);
    float highlightWidthFree = 1.05f;
    int maxFrameRateFree = 60;
    bool backgroundLiveUpdateFree;
    bool showDisabledObjectsFree;
    bool collapseHierarchyAtRefreshFree;
    bool zoomInWhenLiveUpdateFree;
    float highlightColorOpacityFree = 0.7f;
    int liveUpdateFrameRateFree = 24;
    bool liveUpdateFrameRateAutoAdjustFree;

    // settings path and variables
    string testsPath;
    string serverCertificatePath;
    string serverCertificatePassword;
    bool autoStartServerOnLaunch = true;

    /// <summary>
    /// These key constants are shared by reads and writes. The other settings use string literals
    /// repeated in InitSettingsData and in the setters, such as LiveUpdateFramerate. Those must
    /// match character for character, or the stored value is never found again.
    /// </summary>
    private const string TESTPATHKEY = "TestsPath";
    private const string SERVERCERTIFICATEPATHKEY = "ServerCertificatePath";
    private const string SERVERCERTIFICATEPASSWORDKEY = "ServerCertificatePassword";
    private const string AUTOSTARTSERVERONLAUNCHKEY = "AutoStartServerOnLaunch";

    /// <summary>
    /// UiEvents.Instance must be set before this runs, because assigning TestsPath raises its
    /// files-path event. A stored string that bool.Parse or Enum.Parse cannot read throws, and
    /// every setting after it keeps its previous value.
    /// </summary>
    public void InitSettingsData()
    {
        // Desktop settings
        HighlightColorPro = JsonConvert.DeserializeObject<AltColor>(PlayerPrefs.GetString("HighlightColor", "{\"r\":1.0,\"g\":0.0,\"b\":0.0,\"a\":1.0}"));
        HighlightWidthPro = PlayerPrefs.GetFloat("HighlightWidth", 1.05f);
        MaxFrameRatePro = PlayerPrefs.GetInt("MaxFrameRate", 60);
        // Booleans are stored as True or False strings; bool.Parse accepts either case but throws
        // on anything else.
        BackgroundLiveUpdatePro = bool.Parse(PlayerPrefs.GetString("BackgroundLiveUpdate", false.ToString(CultureInfo.InvariantCulture)));
        ShowDisabledObjectsPro = bool.Parse(PlayerPrefs.GetString("ShowDisabledObjects", false.ToString(CultureInfo.InvariantCulture)));
        CollapseHierarchyAtRefreshPro = bool.Parse(PlayerPrefs.GetString("CollapseHierarchyAtRefresh", false.ToString(CultureInfo.InvariantCulture)));
        // Enum.Parse here is case-sensitive and throws on a name that UITheme does not define; the
        // setter saves the parsed name back.
        UITheme = (UITheme)Enum.Parse(typeof(UITheme), PlayerPrefs.GetString("UITheme", UITheme.Dark.ToString()));
        ImageQuality = PlayerPrefs.GetInt("ImageQuality", 100);
        ZoomInWhenLiveUpdatePro = bool.Parse(PlayerPrefs.GetString("ZoomInWhenLiveUpdate", false.ToString(CultureInfo.InvariantCulture)));
        LiveUpdateFrameRatePro = PlayerPrefs.GetInt("LiveUpdateFramerate", 24);
        LiveUpdateFrameRateAutoAdjustPro = bool.Parse(PlayerPrefs.GetString("LiveUpdateFrameRateAutoAdjust", false.ToString(CultureInfo.InvariantCulture)));

        // If the key exists, the stored path is used as it is and its folder is not created; only
        // a first run creates the .alttester folder under Documents.
        if (PlayerPrefs.HasKey(TESTPATHKEY))
        {
            TestsPath = PlayerPrefs.GetString(TESTPATHKEY, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".alttester"));
        }
        else
        {
            TestsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".alttester");
            PlayerPrefs.SetString(TESTPATHKEY, TestsPath);
            if (!Directory.Exists(TestsPath))
                Directory.CreateDirectory(TestsPath);
        }

        // The active values start as copies of the persisted ones. HighlightColor goes through its
        // own setter, so its alpha becomes highlightColorOpacity, not the Pro opacity.
        HighlightColor = HighlightColorPro;
        HighlightWidth = HighlightWidthPro;
        MaxFrameRate = MaxFrameRatePro;
        BackgroundLiveUpdate = BackgroundLiveUpdatePro;
        ShowDisabledObjects = ShowDisabledObjectsPro;
        CollapseHierarchyAtRefresh = CollapseHierarchyAtRefreshPro;
        ZoomInWhenLiveUpdate = ZoomInWhenLiveUpdatePro;
        LiveUpdateFrameRate = LiveUpdateFrameRatePro;
        LiveUpdateFrameRateAutoAdjust = LiveUpdateFrameRateAutoAdjustPro;

        ServerCertificatePath = PlayerPrefs.GetString(SERVERCERTIFICATEPATHKEY, "");
        ServerCertificatePassword = PlayerPrefs.GetString(SERVERCERTIFICATEPASSWORDKEY, "");
        // This assigns the field, not the property, so loading the flag does not write it back; it
        // defaults to true when the key is absent.
        autoStartServerOnLaunch = bool.Parse(PlayerPrefs.GetString(AUTOSTARTSERVERONLAUNCHKEY, true.ToString(CultureInfo.InvariantCulture)));
    }

    public AltColor HighlightColor
    {
        get { return highlightColor; }
        // Example: assigning (0, 0, 1, 1) while the opacity is 0.7 stores (0, 0, 1, 0.7). A later
        // change to HighlightColorOpacity leaves the stored colour alone until the next
        // assignment.
        set { highlightColor = value; highlightColor.a = highlightColorOpacity; }
    }

    public float HighlightWidth
    {
        get { return highlightWidth; }
        set { highlightWidth = value; }
    }

    public int MaxFrameRate
    {
        get { return maxFrameRate; }
        set { maxFrameRate = value; }
    }

    public bool BackgroundLiveUpdate
    {
        get { return backgroundLiveUpdate; }
        set { backgroundLiveUpdate = value; }
    }

    public bool ShowDisabledObjects
    {
        get { return showDisabledObjects; }
        set { showDisabledObjects = value; }
    }

    public bool CollapseHierarchyAtRefresh
    {
        get { return collapseHierarchyAtRefresh; }
        set { collapseHierarchyAtRefresh = value; }
    }

    public UITheme UITheme
    {
        get { return uITheme; }
        // Persists the enum name, which InitSettingsData parses back with Enum.Parse.
        set { uITheme = value; PlayerPrefs.SetString("UITheme", UITheme.ToString()); }
    }

    public int ImageQuality
    {
        get { return imageQuality; }
        set { imageQuality = value; PlayerPrefs.SetInt("ImageQuality", value); }
    }

    public bool ZoomInWhenLiveUpdate
    {
        get { return zoomInWhenLiveUpdate; }
        set { zoomInWhenLiveUpdate = value; }
    }

    public float HighlightColorOpacity
    {
        get { return highlightColorOpacity; }
        set { highlightColorOpacity = value; }
    }

    public int LiveUpdateFrameRate
    {
        get { return liveUpdateFrameRate; }
        set { liveUpdateFrameRate = value; }
    }

    public bool LiveUpdateFrameRateAutoAdjust
    {
        get { return liveUpdateFrameRateAutoAdjust; }
        set { liveUpdateFrameRateAutoAdjust = value; }
    }

    public AltColor HighlightColorPro
    {
        get { return highlightColorPro; }
        // Newtonsoft.Json serialises the colour after the alpha is replaced, so the stored JSON
        // always carries the Pro opacity, not the caller's alpha.
        set { highlightColorPro = value; highlightColorPro.a = highlightColorOpacityPro; PlayerPrefs.SetString("HighlightColor", JsonConvert.SerializeObject(highlightColorPro)); }
    }

    public float HighlightWidthPro
    {
        get { return highlightWidthPro; }
        set { highlightWidthPro = value; PlayerPrefs.SetFloat("HighlightWidth", highlightWidthPro); }
    }

    public int MaxFrameRatePro
    {
        get { return maxFrameRatePro; }
        set { maxFrameRatePro = value; PlayerPrefs.SetInt("MaxFrameRate", value); }
    }

    public bool BackgroundLiveUpdatePro
    {
        get { return backgroundLiveUpdatePro; }
        set { backgroundLiveUpdatePro = value; PlayerPrefs.SetString("BackgroundLiveUpdate", BackgroundLiveUpdatePro.ToString(CultureInfo.InvariantCulture)); }
    }

    public bool ShowDisabledObjectsPro
    {
        get { return showDisabledObjectsPro; }
        set { showDisabledObjectsPro = value; PlayerPrefs.SetString("ShowDisabledObjects", ShowDisabledObjectsPro.ToString(CultureInfo.InvariantCulture)); }
    }

    public bool CollapseHierarchyAtRefreshPro
    {
        get { return collapseHierarchyAtRefreshPro; }
        set { collapseHierarchyAtRefreshPro = value; PlayerPrefs.SetString("CollapseHierarchyAtRefresh", CollapseHierarchyAtRefreshPro.ToString(CultureInfo.InvariantCulture)); }
    }

    public bool ZoomInWhenLiveUpdatePro
    {
        get { return zoomInWhenLiveUpdatePro; }
        set { zoomInWhenLiveUpdatePro = value; PlayerPrefs.SetString("ZoomInWhenLiveUpdate", value.ToString(CultureInfo.InvariantCulture)); }
    }

    public float HighlightColorOpacityPro
    {
        get { return highlightColorOpacityPro; }
        set { highlightColorOpacityPro = value; }
    }

    public int LiveUpdateFrameRatePro
    {
        get { return liveUpdateFrameRatePro; }
        set { liveUpdateFrameRatePro = value; PlayerPrefs.SetInt("LiveUpdateFramerate", value); }
    }

    public bool LiveUpdateFrameRateAutoAdjustPro
    {
        get { return liveUpdateFrameRateAutoAdjustPro; }
        set { liveUpdateFrameRateAutoAdjustPro = value; PlayerPrefs.SetString("LiveUpdateFrameRateAutoAdjust", (value.ToString(CultureInfo.InvariantCulture))); }
    }

    public AltColor HighlightColorFree
    {
        get { return highlightColorFree; }
        set { highlightColorFree = value; highlightColorFree.a = highlightColorOpacityFree; }
    }

    public float HighlightWidthFree
    {
        get { return highlightWidthFree; }
        set { highlightWidthFree = value; }
    }

    public int MaxFrameRateFree
    {
        get { return maxFrameRateFree; }
        set { maxFrameRateFree = value; }
    }

    public bool BackgroundLiveUpdateFree
    {
        get { return backgroundLiveUpdateFree; }
        set { backgroundLiveUpdateFree = value; }
    }

    public bool ShowDisabledObjectsFree
    {
        get { return showDisabledObjectsFree; }
        set { showDisabledObjectsFree = value; }
    }

    public bool CollapseHierarchyAtRefreshFree
    {
        get { return collapseHierarchyAtRefreshFree; }
        set { collapseHierarchyAtRefreshFree = value; }
    }

    public bool ZoomInWhenLiveUpdateFree
    {
        get { return zoomInWhenLiveUpdateFree; }
        set { zoomInWhenLiveUpdateFree = value; }
    }

    public float HighlightColorOpacityFree
    {
        get { return highlightColorOpacityFree; }
        set { highlightColorOpacityFree = value; }
    }

    public int LiveUpdateFrameRateFree
    {
        get { return liveUpdateFrameRateFree; }
        set { liveUpdateFrameRateFree = value; }
    }

    public bool LiveUpdateFrameRateAutoAdjustFree
    {
        get { return liveUpdateFrameRateAutoAdjustFree; }
        set { liveUpdateFrameRateAutoAdjustFree = value; }
    }

    public string TestsPath
    {
        get { return testsPath; }
        // The value must be non-null, since ToString is called on it. Every assignment, including
        // the one in InitSettingsData, raises OnAltTesterFilesPathChanged.
        set { testsPath = value; PlayerPrefs.SetString(TESTPATHKEY, value.ToString(CultureInfo.InvariantCulture)); UiEvents.Instance.OnAltTesterFilesPathChanged(); }
    }

    public string ServerCertificatePath
    {
        get { return serverCertificatePath; }
        set { serverCertificatePath = value; PlayerPrefs.SetString(SERVERCERTIFICATEPATHKEY, value); }
    }

    public string ServerCertificatePassword
    {
        get { return serverCertificatePassword; }
        set { serverCertificatePassword = value; PlayerPrefs.SetString(SERVERCERTIFICATEPASSWORDKEY, value); }
    }

    public bool AutoStartServerOnLaunch
    {
        get { return autoStartServerOnLaunch; }
        set { autoStartServerOnLaunch = value; PlayerPrefs.SetString(AUTOSTARTSERVERONLAUNCHKEY, value.ToString(CultureInfo.InvariantCulture)); }
    }

}
