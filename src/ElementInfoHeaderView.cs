/*
 * Handles the header buttons: one opens the settings panel and the other ends the connection as a
 * user disconnect.
 */
using UnityEngine;
using UnityEngine.UI;

public class ElementInfoHeaderView : MonoBehaviour
{
    public void OnSettingsButtonPressed()
    {
        // Looks up the panel by its object name and searches inactive children too, because a
        // hidden panel's controller is not yet active.
        CanvasPanelController settingsCanvasController = GameObject.Find("CanvasSettingsPanel").GetComponentInChildren<CanvasPanelController>(true);
        settingsCanvasController.Show();
    }
    public void OnDisconnectButtonPressed()
    {
        AltTesterDesktopController.Instance.OnDisconnect(ConnectionLostReason.UserDisconnect);
    }
}
