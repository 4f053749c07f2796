/// Pure decision helper that hides the Desktop driver's own tile from the Inspected Apps
/// panel unless that driver is also the one being inspected.
public static class DesktopDriverListFilter
{
    /// <summary>
    /// Compared case-insensitively against the tag's DriverType by IsDesktopDriver, so "desktop" or
    /// "DESKTOP" also count as Desktop drivers.
    /// </summary>
    public const string DESKTOP_DRIVER_TYPE = "Desktop";

    /// <summary>
    /// Returns true when a connected driver's tag should render in the Inspected Apps
    /// panel. A driver is hidden only when it is a Desktop driver, its appId matches
    /// <paramref name="ownSessionAppId"/>, and that appId does not match the app
    /// currently being inspected.
    /// </summary>
    /// <param name="driverTag">Parsed driver-tag JSON, or null when parsing failed.</param>
    /// <param name="ownSessionAppId">
    /// AppId of a Desktop-started driver this session, or null when none is set.
    /// </param>
    /// <param name="inspectedAppId">
    /// AppId of the inspected app, or null/empty when not inspecting.
    /// </param>
    public static bool ShouldShowDriver(ConnectedAppTags driverTag, string ownSessionAppId, string inspectedAppId)
    {
        // A null tag or any non-Desktop driver is always shown; only Desktop drivers go on to the
        // appId checks.
        if (driverTag == null || !IsDesktopDriver(driverTag))
        {
            return true;
        }

        // With no own-session appId, or a Desktop driver whose AppId differs, the tile stays
        // visible; the AppId comparison is ordinal and case-sensitive.
        if (ownSessionAppId == null || !string.Equals(driverTag.AppId, ownSessionAppId))
        {
            return true;
        }

        // Reached only for this session's own Desktop driver: shown while that same app is
        // inspected and hidden otherwise, e.g. own "a1" with inspected null gives false.
        return string.Equals(inspectedAppId, ownSessionAppId);
    }

    /// <summary>
    /// True for drivers whose tag identifies them as the Desktop app's own driver
    /// connection.
    /// </summary>
    public static bool IsDesktopDriver(ConnectedAppTags driverTag)
    {
        return driverTag != null
            && string.Equals(driverTag.DriverType, DESKTOP_DRIVER_TYPE, System.StringComparison.OrdinalIgnoreCase);
    }
}
