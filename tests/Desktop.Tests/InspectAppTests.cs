/*
 * Inspecting an app through the start (jobs 13, 16 and 65): with the vendor site, server and app stand-ins
 * running, connecting from the app row makes the central controller ask the app for its SDK version and
 * raise UiEvents.ServerVersionReceived, which the running versions view shows; the header's connection
 * button makes it raise ConnectionLost, which clears the version and brings the connection page back.
 */
using UnityEngine;
using Xunit;

public class InspectAppTests
{
    [Fact]
    public void InspectingAnAppShowsItsSdkVersionAndStoppingBringsTheConnectionPageBack()
    {
        using Desktop desktop = new Desktop();
        int port = desktop.StartServer();
        desktop.StartApp(port, "GameOne", "--app-id one");
        desktop.Start();
        MainHeaderController header = Desktop.Find<MainHeaderController>("CanvasMainPanels/Header");
        VersionsController versions = Desktop.Find<VersionsController>("CanvasMainPanels/Header/Versions");
        desktop.ConnectTo(port, 1);
        AppHolderController row = Desktop.Find<ConnectedAppsController>("CanvasConnectionPanel").AppItems[0];
        desktop.Run("click AppItemPrefab(Clone)/ExpandButton", "click AppItemPrefab(Clone)/ButtonsHolder/ConnectButton");

        Assert.True(desktop.WaitFor(() => versions.ServerVersionInputFieldText.text == "App SDK v.2.2.0"));
        GameObject connectionButton = header.ConnectionStatusButton.gameObject;
        Assert.True(connectionButton.activeSelf);
        Assert.False(row.gameObject.activeInHierarchy);

        desktop.Run("click CanvasMainPanels/Header/ConnectionStatusButton", "wait 0.5");
        Assert.Equal("", versions.ServerVersionInputFieldText.text);
        Assert.False(connectionButton.activeSelf);
        Assert.True(row.gameObject.activeInHierarchy);
    }
}
