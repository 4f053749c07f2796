/*
 * Maps a slider to the application's time scale at one tenth of its value, e.g. 10 gives 1x and 5
 * gives 0.5x. It also labels the value, opens the time-scale help overlay from the label, and
 * resets the slider on a freemium license.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TimeScaleSliderController : MonoBehaviour
{
    public Slider Slider;
    public TextMeshProUGUI Text;

    protected void Start()
    {
        UiEvents.Instance.SubscriptionStatusChanged += OnSubscriptionStatusChanged;
        // The label is found by its hierarchy path; if it or its Button is missing, this throws
        // and the rest of Start is skipped.
        GameObject.Find("TimeScale/TextMeshPro Text").GetComponent<Button>().onClick.AddListener(OnTimeScaleLabelClicked);
        Slider.value = 10f;
        Text.text = "Time scale: " + (Slider.value / 10f).ToString(CultureInfo.InvariantCulture) + "x";
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.SubscriptionStatusChanged -= OnSubscriptionStatusChanged;
    }

    public void TimeScaleChanged()
    {
        AltTesterDesktopController.Instance.OnSetTimeScale(Slider.value / 10f);
        Text.text = "Time scale: " + (Slider.value / 10f).ToString(CultureInfo.InvariantCulture) + "x";
    }

    public void OnTimeScaleLabelClicked()
    {
        UiEvents.Instance.OnShowHideTimeScaleOverlay();
    }
    public void OnSubscriptionStatusChanged(LicenseType licenseType)
    {
        if (licenseType == LicenseType.FREEMIUM)
        {
            Slider.value = 10f;
        }
    }
}
