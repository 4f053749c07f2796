/*
 * The start, connection page: the server settings laid out as ConnectionController's Find paths read
 * them (header, Start Server and Connect tabs, advanced certificate lines, status), the app and driver
 * lists with their row prefabs, the server download popup, and the listeners the scene holds for the
 * secure toggles and the popup's buttons.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Program
{
    /// <summary>
    /// The page, its app and driver lists and the download popup are all built here, and
    /// ConnectionController and ServerDownloadController end up holding references to each other.
    /// </summary>
    private static void buildConnectionPage()
    {
        GameObject page = new GameObject("CanvasConnectionPanel");
        CanvasPanelController panel = page.AddComponent<CanvasPanelController>();
        // The prefixes nest: local + "SettingsLineHolder/LeftSide/Port" expands to
        // "ContainHolder/ServerSettings/ServerSettingsOptions/StartServerTab/SettingsLineHolder/LeftSide/Port".
        const string settings = "ContainHolder/ServerSettings/", options = settings + "ServerSettingsOptions/",
            local = options + "StartServerTab/", remote = options + "ConnectToServerTab/", advanced = options + "AdvanceSettings/Body/";
        foreach (string path in new[]
                 {
                     settings + "Header/ServerIcon", settings + "Header/ServerStatus/ServerStatusDot",
                     settings + "Header/ServerStatus/ServerStatusText", settings + "Header/ServerActionButton",
                     settings + "Header/CollapseButton", settings + "InfoHolder/FirstRow/ServerType",
                     settings + "InfoHolder/SecondRow/URLText",
                     options + "Tabs/StartServerModeButton", options + "Tabs/ConnectToServerModeButton",
                     local + "SettingsLineHolder/LeftSide/Port", local + "SettingsLineHolder/SecureMode/SecureModeToggle",
                     local + "PortErrorMessageLine/PortErrorMessage", local + "LicenseKeyLine/LicenseKeyInputfield/ShowPassword",
                     local + "LicenseKeyErrorMessageLine/LicenseKeyErrorMessage",
                     remote + "SettingsLineHolder/IP", remote + "SettingsLineHolder/Port", remote + "SettingsLineHolder/SecureModeToggle",
                     remote + "ErrorLineHolder/ConnectToIPErrorText", remote + "ErrorLineHolder/ConnectToPortErrorText",
                     advanced + "CertificateLine/CertificateInputfield", advanced + "CertificateLine/BrowseCertificateButton",
                     advanced + "CertificateErrorMessageLine/CertificateErrorMessage",
                     advanced + "CertificatePasswordLine/CertificatePasswordInputfield/ShowPassword",
                     advanced + "CertificatePasswordErrorMessageLine/CertificatePasswordErrorMessage"
                 })
        {
            // The returned objects are not kept; these paths are only laid out under the page.
            child(page, path);
        }

        // The lists' controller shares the page object with ConnectionController and the page's
        // panel.
        ConnectedAppsController apps = page.AddComponent<ConnectedAppsController>();
        // AppHolderController's ConnectButton, DisconnectButton and ButtonsHolder are read as soon
        // as AddComponent returns, so they must already be set by then.
        apps.AppItemPrefab = GameObject.CreatePrefab("AppItemPrefab");
        AppHolderController row = apps.AppItemPrefab.AddComponent<AppHolderController>();
        // Both buttons are moved under ButtonsHolder, and only the disconnect button gets a text
        // label.
        row.ConnectButton.transform.SetParent(row.ButtonsHolder.transform);
        row.DisconnectButton.transform.SetParent(row.ButtonsHolder.transform);
        row.DisconnectButton.gameObject.AddComponent<TextMeshProUGUI>().text = "Disconnect";
        apps.DriverItemPrefab = GameObject.CreatePrefab("DriverItemPrefab");
        // Driver rows get just a disconnect button with its label.
        apps.DriverItemPrefab.AddComponent<DriverHolderController>().DisconnectButton.gameObject
            .AddComponent<TextMeshProUGUI>().text = "Disconnect";
        // Each list has its own content transform for rows and a Loading text beside it in the
        // same viewport.
        apps.AppListContent = child(page, "AppListHolder/ConnectedApps/Viewport/Content").transform;
        apps.AppLoading = child(page, "AppListHolder/ConnectedApps/Viewport/Loading").AddComponent<TextMeshProUGUI>();
        apps.DriverListContent = child(page, "DriverListHolder/ConnectedDrivers/Viewport/Content").transform;
        apps.DriverLoading = child(page, "DriverListHolder/ConnectedDrivers/Viewport/Loading").AddComponent<TextMeshProUGUI>();

        ConnectionController connection = page.AddComponent<ConnectionController>();
        connection.ConnectionCanvasPanelController = panel;
        // There are two separate message texts: one for desktop messages and one for server error
        // messages.
        connection.DesktopMessageText = child(page, "ContainHolder/DesktopMessageText").AddComponent<TextMeshProUGUI>();
        connection.AltServerErrorMessageText = child(page, "ContainHolder/AltServerErrorMessageText").AddComponent<TextMeshProUGUI>();
        // Each secure-mode toggle is a Button: the Start Server one calls SwitchSecureModeStatus
        // and the Connect one calls SwitchConnectToServerSecureMode.
        child(page, local + "SettingsLineHolder/SecureMode/SecureModeToggle").AddComponent<Button>().onClick
            .AddPersistentListener(connection.SwitchSecureModeStatus);
        child(page, remote + "SettingsLineHolder/SecureModeToggle").AddComponent<Button>().onClick
            .AddPersistentListener(connection.SwitchConnectToServerSecureMode);

        // The popup that offers to download or update the server; Settings finds it by name.
        GameObject popup = new GameObject("CanvasConfigureServerPanel");
        // The popup is a root object of its own, not a child of the page.
        ServerDownloadController download = popup.AddComponent<ServerDownloadController>();
        GameObject body = child(popup, "ServerDownloadPanel");
        // The panel component sits on the ServerDownloadPanel body, while the download controller
        // sits on the popup root.
        download.ServerDownloadPanel = body.AddComponent<CanvasPanelController>();
        // The popup is linked back to the connection controller here, and the connection
        // controller is linked forward to it once the popup is complete.
        download.ConnectionController = connection;
        download.PopupDescription = child(body, "PopupDescription").AddComponent<TextMeshProUGUI>();
        // DontShowAgainToggle gets no listener here.
        download.DontShowAgainToggle = child(body, "DontShowAgainToggle").AddComponent<Toggle>();
        download.DownloadButton = child(body, "DownloadButton").AddComponent<Button>();
        // The download and cancel buttons each call their own handler on the download controller.
        download.DownloadButton.onClick.AddPersistentListener(download.DownloadButtonPressed);
        download.CancelButton = child(body, "CancelButton").AddComponent<Button>();
        download.CancelButton.onClick.AddPersistentListener(download.CancelButtonPressed);
        connection.ServerDownloadController = download;
    }
}
