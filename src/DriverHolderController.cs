/*
 * Renders one connected driver as a tile whose Disconnect button depends on the licence. Init
 * copies the driver's ids and texts from its tags, wires the button and styles it for the current
 * licence; while the tile is enabled, UiEvents licence changes restyle it through
 * OnSubscriptionStatusChanged. The static Instance, shared by all tiles, records the tile whose
 * button was pressed last.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class DriverHolderController : MonoBehaviour
{
    public static DriverHolderController Instance;

    public TMP_Text DriverNameText;
    public TMP_Text DriverInfoText;
    public TMP_Text StatusText;
    public Button DisconnectButton;
    public GameObject LockedFeatureDisconnected;

    public string Name;
    public string AppId;
    public string DriverId;

    public void OnEnable()
    {
        UiEvents.Instance.SubscriptionStatusChanged += OnSubscriptionStatusChanged;
    }

    public void OnDisable()
    {
        UiEvents.Instance.SubscriptionStatusChanged -= OnSubscriptionStatusChanged;
    }

    internal void Init(ConnectedAppTags driverTags, UnityAction clickDisconnectButton)
    {
        AppId = driverTags.AppId;
        DriverId = driverTags.DriverId;
        DriverNameText.text = driverTags.DriverType;
        DriverInfoText.text = "Connected to " + driverTags.AppId;
        // SelectThisDriver is added first so Instance already points at this tile when the
        // caller's handler runs; calling Init twice would stack duplicate listeners.
        DisconnectButton.onClick.AddListener(SelectThisDriver);
        DisconnectButton.onClick.AddListener(clickDisconnectButton);

        // Applies the current licence once, since the event only reports later changes.
        OnSubscriptionStatusChanged(SubscriptionController.GetCapabilities().LicenseType);
        StatusText.color = AltTesterDesktopController.Instance.ThemeData.ButtonColor;
    }

    public void SelectThisDriver()
    {
        Instance = this;
    }

    public void OnSubscriptionStatusChanged(LicenseType licenseType)
    {
        // Freemium gets the moderate colour, themed text, the lock overlay and a disabled button;
        // any other licence gets the pop colour, white text, no overlay and a clickable button.
        DisconnectButton.GetComponent<ImageThemeColorController>().ImageColorOption =
            licenseType == LicenseType.FREEMIUM
                ? ImageColorOptions.LIGHT_MODERATE_2
                : ImageColorOptions.LIGHT_POP_2;
        DisconnectButton.GetComponent<ImageThemeColorController>().ThemeChanged();

        var buttonText = DisconnectButton.GetComponentInChildren<TMP_Text>();
        buttonText.GetComponent<TextThemeController>().CustomFontColor = licenseType != LicenseType.FREEMIUM;
        if (buttonText.GetComponent<TextThemeController>().CustomFontColor)
        {
            buttonText.color = Color.white;
        }
        else
        {
            buttonText.GetComponent<TextThemeController>().ThemeChanged();
        }

        LockedFeatureDisconnected.SetActive(licenseType == LicenseType.FREEMIUM);

        DisconnectButton.interactable = licenseType != LicenseType.FREEMIUM;
    }
}
