/*
 * Turns live update of the game screen on and off and keeps the toggle images, refresh button and
 * image-quality dropdown matching that state. The LiveScreenShooting flag on
 * AltTesterDesktopController holds the state: a pointer press flips it, and StartLiveUpdate or
 * StopLiveUpdate then set up the live-update driver and the UI. Those two methods also run from
 * UiEvents, and a lost connection calls StopLiveUpdate. While live update runs, the quality
 * dropdown is locked at index 3, and the user's previous choice is kept in PreviewImageQuality so
 * it can be restored afterwards.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LiveUpdateSliderScript : MonoBehaviour, IPointerDownHandler
{
    private GameObject onButton;
    private GameObject offButton;
    public Button RefreshButton;
    private GameObject lockImageQuality;
    public TMP_Dropdown imageQualityDropDown;

    public int PreviewImageQuality;
    private Tracker tracker;
    /// <summary>
    /// Set when the "on" event is logged so that the "off" event is logged once per session, even
    /// if StopLiveUpdate runs again.
    /// </summary>
    private bool liveUpdateTracked;

    protected void Awake()
    {
        tracker = Tracker.Instance;
        onButton = GameObject.Find("ImageOn");
        offButton = GameObject.Find("ImageOff");
        GameObject.Find("Slider Label").GetComponent<Button>().onClick.AddListener(OnLiveUpdateLabelClicked);
        imageQualityDropDown = GameObject.Find("ImageQualityHolder/Dropdown").GetComponent<TMP_Dropdown>();
        // Starts by showing the off image; the on image appears only through StartLiveUpdate or a
        // pointer press.
        offButton.transform.gameObject.SetActive(true);
        onButton.transform.gameObject.SetActive(false);
        RefreshButton = GameObject.Find("Refresh").GetComponent<Button>();
        RefreshButton.onClick.AddListener(OnRefreshClicked);
        lockImageQuality = GameObject.Find("ImageQualityHolder/Dropdown/LockedGameObject");
        // The lock overlay on the quality dropdown stays hidden until live update starts.
        lockImageQuality.SetActive(false);
        UiEvents.Instance.ConnectionLost += new UiEvents.ConnectionLostEventHandler(onLiveDisconnect);
        UiEvents.Instance.LiveUpdateOn += new UiEvents.LiveUpdateOnEventHandler(StartLiveUpdate);
        UiEvents.Instance.LiveUpdateOff += new UiEvents.LiveUpdateOffEventHandler(StopLiveUpdate);
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.ConnectionLost -= new UiEvents.ConnectionLostEventHandler(onLiveDisconnect);
        UiEvents.Instance.LiveUpdateOn -= new UiEvents.LiveUpdateOnEventHandler(StartLiveUpdate);
        UiEvents.Instance.LiveUpdateOff -= new UiEvents.LiveUpdateOffEventHandler(StopLiveUpdate);
    }

    /// <summary>
    /// Swaps the images by the state before the toggle, so if live update was on the off image is
    /// shown; LiveUpdateButtonPressed then flips the flag and does the full start or stop.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        if (AltTesterDesktopController.Instance.LiveScreenShooting)
        {
            offButton.transform.gameObject.SetActive(true);
            onButton.transform.gameObject.SetActive(false);
        }
        else
        {
            offButton.transform.gameObject.SetActive(false);
            onButton.transform.gameObject.SetActive(true);
        }
        LiveUpdateButtonPressed();
    }

    public void LiveUpdateButtonPressed()
    {
        // The flag is flipped first, so the branch below reads the new state: a press while off
        // starts, a press while on stops.
        AltTesterDesktopController.Instance.LiveScreenShooting = !AltTesterDesktopController.Instance.LiveScreenShooting;
        if (AltTesterDesktopController.Instance.LiveScreenShooting)
        {
            StartLiveUpdate();
        }
        else
        {
            StopLiveUpdate();
        }
    }

    public void OnRefreshClicked()
    {
        AltTesterDesktopController.Instance.OnRefresh();
    }

    public void OnLiveUpdateLabelClicked()
    {
        UiEvents.Instance.OnShowHideLiveUpdateOverlay();
    }

    public void StartLiveUpdate()
    {
        Debug.Log("Live Update is ON.");
        AltTesterDesktopController.Instance.LiveScreenShooting = true;
        offButton.transform.gameObject.SetActive(false);
        onButton.transform.gameObject.SetActive(true);
        // Saves the user's quality choice before overwriting it; SetValueWithoutNotify keeps
        // onValueChanged listeners from firing for the forced index 3.
        PreviewImageQuality = imageQualityDropDown.value;
        imageQualityDropDown.SetValueWithoutNotify(3);
        lockImageQuality.SetActive(true);
        imageQualityDropDown.interactable = false;
        // Quality 25 and the frame rate from settings are given to the driver before Start.
        AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.UpdateQuality(25);
        AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.UpdateFrameRate(AltTesterDesktopController.Instance.SettingsData.LiveUpdateFrameRate);
        AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.Start();
        // The flag was just set to true, so the refresh button is disabled while streaming.
        RefreshButton.interactable = !AltTesterDesktopController.Instance.LiveScreenShooting;
        tracker.AddTracker(TrackerCategory.INSPECTOR, new Details(new string[] { "action=live_update_on" }));
        liveUpdateTracked = true;
    }

    public void StopLiveUpdate()
    {
        Debug.Log("Live Update is OFF.");
        RefreshButton.interactable = true;
        AltTesterDesktopController.Instance.LiveScreenShooting = false;
        // Only a running driver is stopped and followed by OnRefresh to fetch a still screenshot;
        // when nothing runs, this call only resets the UI.
        if (AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.IsAlive)
        {
            AltTesterDesktopController.Instance.AltDriverController.LiveUpdateDriver.Stop();
            AltTesterDesktopController.Instance.OnRefresh();
        }

        // The flag was set to false just above, so this block runs on every call.
        if (!AltTesterDesktopController.Instance.LiveScreenShooting)
        {
            offButton.transform.gameObject.SetActive(true);
            onButton.transform.gameObject.SetActive(false);
            lockImageQuality.SetActive(false);
            // Restores the quality index saved when live update started.
            imageQualityDropDown.SetValueWithoutNotify(PreviewImageQuality);
            imageQualityDropDown.interactable = true;
        }

        if (liveUpdateTracked)
        {
            tracker.AddTracker(TrackerCategory.INSPECTOR, new Details(new string[] { "action=live_update_off" }));
            liveUpdateTracked = false;
        }
    }

    private void onLiveDisconnect(ConnectionLostReason reason)
    {
        StopLiveUpdate();
    }
}
