/*
 * The start, connection page: the server settings, the app and driver lists with their row prefabs.
 */
using UnityEngine;

public static partial class Program
{
    private static void buildConnectionPage()
    {
        GameObject page = new GameObject("CanvasConnectionPanel");
        CanvasPanelController panel = page.AddComponent<CanvasPanelController>();
        ConnectedAppsController apps = page.AddComponent<ConnectedAppsController>();
        apps.AppItemPrefab = GameObject.CreatePrefab("AppItemPrefab");
        AppHolderController row = apps.AppItemPrefab.AddComponent<AppHolderController>();
        row.ConnectButton.transform.SetParent(row.ButtonsHolder.transform);
        row.DisconnectButton.transform.SetParent(row.ButtonsHolder.transform);
        apps.DriverItemPrefab = GameObject.CreatePrefab("DriverItemPrefab");
        apps.DriverItemPrefab.AddComponent<DriverHolderController>();
        apps.AppListContent = child(page, "AppListHolder/ConnectedApps/Viewport/Content").transform;
        apps.DriverListContent = child(page, "DriverListHolder/ConnectedDrivers/Viewport/Content").transform;
        child(page, "ContainHolder/ServerSettings/ServerSettingsOptions");
        page.AddComponent<ConnectionController>().ConnectionCanvasPanelController = panel;
    }
}
