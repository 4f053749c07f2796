/*
 * Why the inspector's connection to an app ended; AltDriverController.Stop and the panels act on it.
 */
public enum ConnectionLostReason
{
    UserDisconnect,
    AltServerAborted,
    GameInBackground,
    AltTesterDesktopDestroyed,
    Other
}
