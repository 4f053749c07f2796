/*
 * Inspecting an app through the start (jobs 13, 16 and 65): with the vendor site, server and app stand-ins
 * running, connecting from the app row makes the central controller ask the app for its SDK version and
 * raise UiEvents.ServerVersionReceived, which the running versions view shows; the header's connection
 * button makes it raise ConnectionLost, which clears the version and brings the connection page back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

public class InspectAppTests : IDisposable
{
    private readonly List<Process> standIns = new List<Process>();
    private readonly string home = Path.Combine(Path.GetTempPath(), "desktop-test-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void InspectingAnAppShowsItsSdkVersionAndStoppingBringsTheConnectionPageBack()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Desktop.sln")))
        {
            root = Path.GetDirectoryName(root);
        }
        string site = freePort(), port = freePort();
        start(Path.Combine(root, "stubs/VendorSite/bin/Debug/net48/VendorSite.exe"), "--port " + site);
        start(Path.Combine(root, "stubs/Server/bin/Debug/net48/AltTesterServer.exe"), "--port " + port);
        start(Path.Combine(root, "stubs/App/bin/Debug/net48/AltTesterApp.exe"), "--port " + port + " --name GameOne --app-id one");
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("ALTTESTERDOTCOM", "http://127.0.0.1:" + site);
        Application.Reset();

        Program.BuildScene();
        Application.RunFrames(3);
        ConnectedAppsController apps = GameObject.Find("CanvasConnectionPanel").GetComponent<ConnectedAppsController>();
        MainHeaderController header = GameObject.Find("CanvasMainPanels/Header").GetComponent<MainHeaderController>();
        VersionsController versions = GameObject.Find("CanvasMainPanels/Header/Versions").GetComponent<VersionsController>();
        Application.Execute("click ConnectToServerModeButton");
        Application.Execute("wait 1");
        Application.Execute("type ConnectToServerTab/SettingsLineHolder/IP 127.0.0.1");
        Application.Execute("type ConnectToServerTab/SettingsLineHolder/Port " + port);
        Application.Execute("click ServerSettings/Header/ServerActionButton");
        Assert.True(waitFor(() => apps.AppItems.Count == 1));
        AppHolderController row = apps.AppItems[0];
        Application.Execute("click AppItemPrefab(Clone)/ExpandButton");
        Application.Execute("click AppItemPrefab(Clone)/ButtonsHolder/ConnectButton");

        Assert.True(waitFor(() => versions.ServerVersionInputFieldText.text == "App SDK v.2.2.0"));
        GameObject connectionButton = header.ConnectionStatusButton.gameObject;
        Assert.True(connectionButton.activeSelf);
        Assert.False(row.gameObject.activeInHierarchy);

        Application.Execute("click CanvasMainPanels/Header/ConnectionStatusButton");
        Application.Execute("wait 0.5");
        Assert.Equal("", versions.ServerVersionInputFieldText.text);
        Assert.False(connectionButton.activeSelf);
        Assert.True(row.gameObject.activeInHierarchy);
        Application.Execute("quit");
    }

    private static bool waitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Application.Execute("wait 0.1");
        }
        return condition();
    }

    private static string freePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port.ToString();
    }

    private void start(string exe, string arguments)
    {
        Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        standIns.Add(process);
        process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        foreach (Process process in standIns)
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }
        Directory.Delete(home, true);
    }
}
