/*
 * Runs the header bar of the desktop UI. Awake finds its buttons and panels by scene name,
 * attaches the click handlers and subscribes to UiEvents for connection page display, connect and
 * disconnect. Those events switch which header controls are visible, and Start then hides the help
 * overlay, the connection status button and the recording indicator. Inspect and Record presses
 * tell the panels controller which mode to show and recolor the two buttons so that only the
 * chosen one looks selected. A disconnect falls back to inspect mode, and OnDestroy removes the
 * three UiEvents handlers that Awake added.
 */
using AltTester.AltTesterUnitySDK.Driver;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class MainHeaderController : MonoBehaviour
{
    /// <summary>
    /// Set to true when help is opened; the profile methods read it to decide whether to close the
    /// overlay.
    /// </summary>
    private bool isHelpPanelOpen = false;

    public Button ConnectionStatusButton;
    public Button InspectButton;
    public Button RecordButton;
    public GameObject RecordingInProgress;
    public GameObject ConnectionTitle;
    public Button SettingsButton;
    public Button HelpButton;
    public ImageThemeColorController ImageThemeColorInspectButton;
    public ImageThemeColorController ImageThemeColorRecordButton;
    public ImageThemeColorController ImageThemeColorRunButton;
    private AltTesterDesktopPanelsController altTesterDesktopPanelsController;
    public OverlayHelpController OverlayHelpController;
    public CanvasPanelController CanvasPanelController;

    public void Awake()
    {
        // Each lookup needs the named object to exist and be active when Awake runs:
        // GameObject.Find skips inactive objects, and a null result makes the chained GetComponent
        // throw.
        this.ConnectionStatusButton = GameObject.Find("ConnectionStatusButton").GetComponent<Button>();
        this.InspectButton = GameObject.Find("InspectButton").GetComponent<Button>();
        this.RecordButton = GameObject.Find("RecordButton").GetComponent<Button>();
        this.RecordingInProgress = GameObject.Find("RecordingInProgress");
        this.ConnectionTitle = GameObject.Find("ConnectionTitle");
        this.SettingsButton = GameObject.Find("SettingsButton").GetComponent<Button>();
        // A path form, so this finds ShowHelpPanelButton only under an object named RightButtons.
        this.HelpButton = GameObject.Find("RightButtons/ShowHelpPanelButton").GetComponent<Button>();
        this.OverlayHelpController = GameObject.Find("Help").GetComponent<OverlayHelpController>();

        // The CanvasPanelController is on the CanvasSettingsPanel GameObject that is initially set inactive.
        // To find the CanvasPanelController Component use GetComponentInChildren instead of just GetComponent.
        // GetComponentInChildren has the additional argument "includeInactive". Since the Component might be
        // on a child of the CanvasSettingsPanel GameObject we have to search on all children.
        this.CanvasPanelController = GameObject.Find("CanvasSettingsPanel").GetComponentInChildren<CanvasPanelController>(true);

        // The handlers are attached in code, so they also run for buttons that have no listener
        // set in the scene.
        this.ConnectionStatusButton.onClick.AddListener(OnConnectionStatusButtonPressed);
        this.InspectButton.onClick.AddListener(OnInspectButtonPressed);
        this.RecordButton.onClick.AddListener(OnRecordButtonPressed);
        this.SettingsButton.onClick.AddListener(OnSettingsButtonPressed);
        this.HelpButton.onClick.AddListener(OnHelpButtonPressed);

        // The three subscriptions are matched one for one by the removals in OnDestroy.
        UiEvents.Instance.ConnectionPageDisplayed += OnConnectionPageDisplayed;
        UiEvents.Instance.ConnectionLost += onDisconnect;
        UiEvents.Instance.Connected += onConnect;
        // The color controllers are taken from the buttons themselves so that onSelectButton can
        // recolor each button.
        this.ImageThemeColorInspectButton = InspectButton.GetComponent<ImageThemeColorController>();
        this.ImageThemeColorRecordButton = RecordButton.GetComponent<ImageThemeColorController>();
        this.altTesterDesktopPanelsController = GameObject.Find("AltTesterDesktopPanels").GetComponent<AltTesterDesktopPanelsController>();

        // When the ConnectionPage is initially displayed the ConnectionPageDisplayedEvent is raised in Awake().
        // But at that moment the MainHeaderController is not existing and is not able to receive the event.
        // So we have to check here if the ConnectionPage is displayed and raise UiEvents.Instance.ConnectionPageDisplayed by ourselves.
        GameObject canvasConnectionPanel = GameObject.Find("CanvasConnectionPanel");
        // Unity's bool conversion is false for a missing object, so without a connection panel the
        // event is simply not raised.
        if (canvasConnectionPanel && canvasConnectionPanel.gameObject.activeInHierarchy)
        {
            // The subscription above is already in place, so this also reaches
            // OnConnectionPageDisplayed here with true: Inspect, Record and the status button are
            // hidden and the connection title is shown.
            UiEvents.Instance.OnConnectionPageDisplayed(true);
        }
    }

    protected void OnDestroy()
    {
        // Stops the shared UiEvents instance from calling into this component after it is
        // destroyed.
        UiEvents.Instance.ConnectionLost -= onDisconnect;
        UiEvents.Instance.Connected -= onConnect;
        UiEvents.Instance.ConnectionPageDisplayed -= OnConnectionPageDisplayed;
    }

    public void Start()
    {
        this.OverlayHelpController.ChangeVisibilityOfOverlayPanel(false);
        // The status button stays hidden until onConnect shows it.
        this.ConnectionStatusButton.gameObject.SetActive(false);
        // AltTesterDesktop is not recording at this moment
        this.RecordingInProgress.SetActive(false);
    }

    // Called from a Button
    public void OnProfileButtonPressed()
    {
        // Closes the overlay only if help was opened before; the flag itself is left unchanged.
        if (this.isHelpPanelOpen == true)
        {
            this.OverlayHelpController.ChangeVisibilityOfOverlayPanel(false);
        }
    }

    public void ShowProfile()
    {
        if (this.isHelpPanelOpen == true)
        {
            this.OverlayHelpController.ChangeVisibilityOfOverlayPanel(false);
        }
    

}

    public void HideProfile()
    {
        if (this.isHelpPanelOpen == true)
        {
            this.OverlayHelpController.ChangeVisibilityOfOverlayPanel(false);
        }
    }

    /// <summary>
    /// The reason is not used. Going through OnInspectButtonPressed both selects the Inspect button
    /// and switches the panels back to inspect mode.
    /// </summary>
    private void onDisconnect(ConnectionLostReason reason)
    {
        this.OnInspectButtonPressed();
        this.ConnectionStatusButton.gameObject.SetActive(false);
    }

    private void onConnect()
    {
        this.ConnectionStatusButton.gameObject.SetActive(true);
    }

    /// <summary>
    /// For example, true hides Inspect, Record and the status button and shows the connection
    /// title; false does the reverse.
    /// </summary>
    public void OnConnectionPageDisplayed(bool isDisplayed)
    {
        this.InspectButton.gameObject.SetActive(!isDisplayed);
        this.RecordButton.gameObject.SetActive(!isDisplayed);
        this.ConnectionTitle.SetActive(isDisplayed);
        this.ConnectionStatusButton.gameObject.SetActive(!isDisplayed);
    }

    // Called from a Button
    public void OnHelpButtonPressed()
    {
        this.OverlayHelpController.ChangeVisibilityOfOverlayPanel(true);
        this.isHelpPanelOpen = true;
    }

    // Called from a Button
    public void OnConnectionStatusButtonPressed()
    {
        Debug.Log("ConnectionStatusButton successfully pressed!");
        AltTesterDesktopController.Instance.OnDisconnect(ConnectionLostReason.UserDisconnect);
    }

    // Called from a Button
    public void OnSettingsButtonPressed()
    {
        this.CanvasPanelController.Show();
    }

    /// <summary>
    /// Sends the same disconnect request as OnConnectionStatusButtonPressed, without the log line.
    /// </summary>
    public void OnDisconnectButtonPressed()
    {
        AltTesterDesktopController.Instance.OnDisconnect(ConnectionLostReason.UserDisconnect);
    }

    // Called from a Button
    public void OnInspectButtonPressed()
    {
        // Recolors the buttons before switching the panel; OnRecordButtonPressed does these two
        // steps in the opposite order.
        this.onSelectButton(this.InspectButton);
        this.altTesterDesktopPanelsController.AltTesterDesktopChosen();
    }

    // Called from a Button
    public void OnRecordButtonPressed()
    {
        this.altTesterDesktopPanelsController.RecorderChosen();
        this.onSelectButton(this.RecordButton);
    }

    private void onSelectButton(Button selectedButton)
    {
        // Example: with RecordButton passed in, Inspect gets Normal and Record gets Selected; a
        // button that is neither of them leaves both Normal.
        ImageThemeColorInspectButton.ImageColorOption = (selectedButton == this.InspectButton ? ImageColorOptions.Selected : ImageColorOptions.Normal);
        ImageThemeColorRecordButton.ImageColorOption = (selectedButton == this.RecordButton ? ImageColorOptions.Selected : ImageColorOptions.Normal);
        // Both options are assigned before ThemeChanged is called on either controller.
        this.ImageThemeColorInspectButton.ThemeChanged();
        this.ImageThemeColorRecordButton.ThemeChanged();
    }

    public void OnRecordingStarted(bool isRecording)
    {
        // Start hides this at launch, and it stays shown only while the caller passes true.
        this.RecordingInProgress.SetActive(isRecording);
    }
}
