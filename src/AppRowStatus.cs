/*
 * Turns an app's connection state into the text, severity and inspect flag shown in its row.
 * ForApp checks conditions in a fixed priority order and returns the first match. Markup and
 * DotColor take their colour from the severity, looking up the theme each time they are read.
 */
using UnityEngine;

/// <summary>
/// Severity buckets for the status column of an app row.
/// </summary>
public enum AppRowSeverity { None, Ok, Warning, Error }

/// <summary>
/// Life-cycle/health of an app row.
/// </summary>
public class AppRowStatus
{
    public const string AVAILABLE = "Available";
    public const string CONNECTING = "Connecting";
    public const string INSPECTING = "Inspecting";
    public const string UNKNOWN_GAME_ENGINE = "Waiting for the game engine";
    public const string IN_BACKGROUND = "Not running in the foreground";
    public const string OLDER_SDK = "Uses an older SDK";
    public const string OLDER_SDK_BLOCKED = "Only one app with an SDK below 2.1.0 can be inspected";

    /// <summary>
    /// Read through the controller singleton on every access, so colours follow the current theme;
    /// the controller instance must exist whenever Markup or DotColor is read.
    /// </summary>
    private static ThemeData themeData => AltTesterDesktopController.Instance.ThemeData;

    /// <summary>
    /// Plain text of the status, without color markup.
    /// </summary>
    public string Text { get; }
    public AppRowSeverity Severity { get; }
    public bool CanInspect { get; }

    public AppRowStatus(string text, AppRowSeverity severity, bool canInspect)
    {
        Text = text;
        Severity = severity;
        CanInspect = canInspect;
    }

    /// <summary>
    /// ToHtmlStringRGB gives six hex digits without alpha, so a Warning row becomes
    /// "&lt;#RRGGBB&gt;text&lt;/color&gt;" in the theme's warning colour; None leaves the text
    /// uncoloured.
    /// </summary>
    public string Markup => Severity == AppRowSeverity.None
        ? Text
        : "<#" + ColorUtility.ToHtmlStringRGB(SeverityColor) + ">" + Text + "</color>";

    public Color DotColor => SeverityColor;

    /// <summary>
    /// Ok and None both fall through to ButtonColor, although Markup never colours None.
    /// </summary>
    private Color SeverityColor => Severity switch
    {
        AppRowSeverity.Warning => themeData.WarningColor,
        AppRowSeverity.Error => themeData.ErrorColor,
        _ => themeData.ButtonColor
    };

    /// <summary>
    /// Decides the row's status text, severity and inspectability from an app's connection state.
    /// </summary>
    public static AppRowStatus ForApp(GameEngine gameEngine, bool isInBackground, bool olderVersion,
        bool hasOldSdkSlot, bool isConnecting, bool isInspected, string connectionError)
    {
        // Computed once for the first three branches. An unknown engine or a background app is
        // never inspectable, but a connection error on a known foreground engine keeps it true.
        bool canInspect = gameEngine != GameEngine.UNKNOWN && !isInBackground && (!olderVersion || hasOldSdkSlot);
        // Order sets priority: background beats a connection error, which beats an unknown engine,
        // then SDK checks, then Inspecting over Connecting.
        if (isInBackground) return new AppRowStatus(IN_BACKGROUND, AppRowSeverity.Error, canInspect);
        if (!string.IsNullOrEmpty(connectionError)) return new AppRowStatus(connectionError, AppRowSeverity.Error, canInspect);
        if (gameEngine == GameEngine.UNKNOWN) return new AppRowStatus(UNKNOWN_GAME_ENGINE, AppRowSeverity.Error, canInspect);
        if (olderVersion && !hasOldSdkSlot) return new AppRowStatus(OLDER_SDK_BLOCKED, AppRowSeverity.Error, false);
        if (olderVersion) return new AppRowStatus(OLDER_SDK, AppRowSeverity.Warning, true);
        if (isInspected) return new AppRowStatus(INSPECTING, AppRowSeverity.Ok, true);
        if (isConnecting) return new AppRowStatus(CONNECTING, AppRowSeverity.Ok, true);
        return new AppRowStatus(AVAILABLE, AppRowSeverity.Ok, true);
    }
}
