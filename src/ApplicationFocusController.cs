/*
 * Sets the app's target frame rate from the shared settings and lowers it to a fixed idle rate
 * while the window is unfocused. It stops or restarts the live screenshot driver on focus changes,
 * unless background live update is enabled. The rate is reapplied whenever the maximum frame rate
 * setting changes.
 */
using UnityEngine;

public class ApplicationFocusController : MonoBehaviour
{
    /// <summary>
    /// Frames per second used while unfocused and background live update is off.
    /// </summary>
    int targetFrameRateWhileIdle = 5;

    protected void Awake()
    {
        UiEvents.Instance.MaxFramerateChanged += setFrameRate;
        // Unity ignores targetFrameRate while vSync is on, so vSync is turned off for the rates
        // set here to take effect.
        QualitySettings.vSyncCount = 0;
    }

    protected void Start()
    {
        setFrameRate();
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.MaxFramerateChanged -= setFrameRate;
    }

    protected void OnApplicationFocus(bool focusStatus)
    {
        if (focusStatus)
        {
            Application.targetFrameRate = AltTesterDesktopController.Instance.SettingsData.MaxFrameRate;
        }
        else
        {
            if (!AltTesterDesktopController.Instance.SettingsData.BackgroundLiveUpdate)
            {
                Application.targetFrameRate = targetFrameRateWhileIdle;
            }
        }

        // With background live update enabled, the driver keeps running whatever the focus; only
        // otherwise is it paused and resumed here.
        if (!AltTesterDesktopController.Instance.SettingsData.BackgroundLiveUpdate)
        {
            if(AltTesterDesktopController.IsConnected && AltTesterDesktopController.Instance.LiveScreenShooting)
            {
                if (focusStatus)
                {
                    AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.UpdateFrameRate(AltTesterDesktopController.Instance.SettingsData.LiveUpdateFrameRate);
                    AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.Start();
                    return;
                }
                AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.Stop();
            }
        }
    }

    private void setFrameRate()
    {
        Application.targetFrameRate = AltTesterDesktopController.Instance.SettingsData.MaxFrameRate;
    }
}
