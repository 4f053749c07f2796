/*
 * Provides a debug-only shortcuts menu that is removed outside the editor and debug builds. Its
 * first child panel toggles on demand and offers triggers for tracker sending and a news refresh.
 */
using Assets.Scripts;
using UnityEngine;

/// <summary>
/// Temporary script used for making it easier to debug in Editor and production
/// </summary>
public class TestingShortcutsMenu : MonoBehaviour
{
    public void Awake()
    {
        if (!Application.isEditor && !Debug.isDebugBuild)
        {
            // Destroy takes effect at the end of the frame, so Hide still runs here.
            Destroy(gameObject);
        }
        Hide();
    }

    internal void ChangedVisibility()
    {
        // The menu panel must be the first child of this object.
        var menu = transform.GetChild(0).gameObject;
        menu.SetActive(!menu.activeSelf);
    }

    internal void Hide()
    {
        transform.GetChild(0).gameObject.SetActive(false);
    }

        public void TriggerTrackerSending()
        {
        LogsUtils.Log(LogType.Log, "sendTrackerPeriodically is called");
        // SendMessage calls the method by name on components of the controller's GameObject.
        AltTesterDesktopController.Instance.SendMessage("sendTrackerPeriodically");
        }

    public void GetLatestNews()
    {
        LogsUtils.Log(LogType.Log, "GetLatestNews is called");
        // The banner text is cleared first, so the refresh starts from an empty banner.
        NewsBannerController.Instance.BannerNewsText.text = "";
        NewsBannerController.Instance.GetLatestNews();
    }



}
