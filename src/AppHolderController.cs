/*
 * Renders one connected app as a row of the apps list: its name and platform, a status line from
 * AppRowStatus, and Connect (inspect) / Disconnect buttons shown while the row is expanded. The
 * status follows the app's engine, background state, SDK age, a connect in progress, inspection
 * and the last connection error. The static Instance, shared by all rows, records the row whose
 * button was pressed last.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class AppHolderController : MonoBehaviour
{
    public static AppHolderController Instance;

    public TMP_Text AppNameText;
    public TMP_Text AppInfoText;
    public TMP_Text StatusText;
    public Button ExpandButton;
    public GameObject ButtonsHolder;
    public Button ConnectButton;
    public Button DisconnectButton;

    public string Name;
    public string AppId;
    public GameEngine GameEngine { get; set; }
    public bool IsExpanded { get; private set; }
    public bool IsInBackground { get; private set; }

    private const string CONNECT_TEXT = "Connect";

    private bool olderVersion;
    private bool hasOldSdkSlot;
    private bool isInspected;
    private bool isConnecting;
    private bool connectInProgress;
    private string connectionError;

    internal void Init(ConnectedAppTags appTags, UnityAction clickConnectButton, UnityAction clickDisconnectButton,
        bool hasOldSdkSlot, bool isInspected, bool isExpanded)
    {
        Name = appTags.Name;
        AppId = appTags.AppId;
        // The server sends the engine's name; anything unknown stays UNKNOWN.
        GameEngine = Enum.TryParse(appTags.GameEngine, true, out GameEngine gameEngine) ? gameEngine : GameEngine.UNKNOWN;
        IsInBackground = appTags.IsInBackground;
        olderVersion = appTags.OlderVersion;
        this.hasOldSdkSlot = hasOldSdkSlot;
        this.isInspected = isInspected;

        AppNameText.text = appTags.Name;
        AppInfoText.text = $"{appTags.Platform} {appTags.PlatformVersion} - {appTags.AppId}";
        ConnectButton.onClick.AddListener(SelectThisApp);
        ConnectButton.onClick.AddListener(clickConnectButton);
        DisconnectButton.onClick.AddListener(SelectThisApp);
        DisconnectButton.onClick.AddListener(clickDisconnectButton);
        ExpandButton.onClick.AddListener(() => setExpanded(!IsExpanded));
        ResetConnectionButtonText();
        setExpanded(isExpanded);
    }

    public void SelectThisApp()
    {
        Instance = this;
    }

    public void SetInspected(bool isInspected)
    {
        this.isInspected = isInspected;
        UpdateStatusText();
    }

    public void ShowConnectionError(string message)
    {
        connectionError = message;
        setExpanded(true);
    }

    public void ClearConnectionError()
    {
        connectionError = null;
        UpdateStatusText();
    }

    // While any app connects, no other row can start a connect; the focused row shows "Connecting".
    public void SetConnectInProgress(bool connectInProgress, bool isFocusedApp)
    {
        this.connectInProgress = connectInProgress;
        isConnecting = connectInProgress && isFocusedApp;
        UpdateStatusText();
    }

    public void ResetConnectionButtonText()
    {
        SetTextForConnectionButton(CONNECT_TEXT);
    }

    public void SetTextForConnectionButton(string text)
    {
        ConnectButton.GetComponentInChildren<TMP_Text>(true).text = text;
    }

    public void UpdateStatusText()
    {
        AppRowStatus status = AppRowStatus.ForApp(GameEngine, IsInBackground, olderVersion, hasOldSdkSlot,
            isConnecting, isInspected, connectionError);
        StatusText.text = status.Markup;
        ConnectButton.interactable = status.CanInspect && !connectInProgress && !isInspected;
        DisconnectButton.interactable = !connectInProgress;
    }

    private void setExpanded(bool isExpanded)
    {
        IsExpanded = isExpanded;
        ButtonsHolder.SetActive(isExpanded);
        UpdateStatusText();
    }
}
