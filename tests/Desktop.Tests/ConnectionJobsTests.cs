/*
 * Jobs 1-16 through the start: the local server's Start tab (its checks, the download, the start that the
 * server stand-in refuses for want of a licence, auto-start, tabs), the Connect tab against the server
 * stand-in started by hand (lists, counters, handshake caps, diagnosed failures) and the app rows and
 * driver tiles. The local server's stop, port move, secure restart and health watch only follow a licensed
 * start, which nothing here can give: those tests begin where startAltServerInner leaves a started server
 * (runLocally), with the stand-in started by hand as that server. Then the rules these jobs rest on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using AltTesterDesktop.Server;
using Mono.Security.X509;
using TMPro;
using UnityEngine;
using Xunit;

public class ConnectionJobsTests
{
    /// <summary>
    /// Path of the header's one action button. Its label follows the state: Start Server, Cancel,
    /// Stop Server, Restart Server, Connect or Disconnect, as the assertions below show.
    /// </summary>
    private const string ACTION = "ServerSettings/Header/ServerActionButton";
    /// <summary>
    /// Only the opening of the refusal status. The status carries more text after it, so the tests
    /// match it with StartsWith.
    /// </summary>
    private const string REFUSED = "AltTester® Server couldn't be started. The licence key was refused";

    /// <summary>
    /// A property rather than a field, so each read looks the label up again and sees the current
    /// frame's text.
    /// </summary>
    private static string status => Desktop.Text("ServerStatus/ServerStatusText");

    private static string action => Desktop.Text(ACTION);

    /// <summary>
    /// Looked up on each use. A test that keeps one instance (as at 154) reads its row lists as
    /// they change.
    /// </summary>
    private static ConnectedAppsController list => Desktop.Find<ConnectedAppsController>("CanvasConnectionPanel");

    [Fact]
    public void StartServerInstallsTheServerChecksTheKeyAndShowsTheRefusedLicence()
    {
        using Desktop desktop = new Desktop();
        // The terms check has to finish before the download popup can be looked at. In a fresh
        // home no server is installed, so install finds the popup already open.
        startChecked(desktop);
        install(desktop);
        // With the key field empty the click only shows the key error and starts nothing, so the
        // key is typed before the next click.
        desktop.Run("click " + ACTION);
        Assert.Equal("License key is required", Desktop.Text("LicenseKeyErrorMessageLine/LicenseKeyErrorMessage"));

        desktop.Run("type LicenseKeyInputfield KEY-1", "click " + ACTION);
        // Both labels change in the same frame as the click, before any answer from the server, so
        // no wait is needed here.
        Assert.Equal(("Starting...", "Cancel"), (status, action));
        // WaitFor polls in 0.1 second frames for up to 10 seconds by default and returns the final
        // check.
        Assert.True(desktop.WaitFor(() => status.StartsWith(REFUSED)));
        Assert.Equal("Start Server", action);
        Assert.True(Desktop.Find<TMP_InputField>("LicenseKeyInputfield").interactable);
        // The server's refusal code reaches the program's console output, which the harness
        // captures in Printed.
        Assert.Contains("\"code\":\"LICENSE_FAILED\"", desktop.Printed);

        // A server file that can't be run fails its start, and the next start runs it once it can.
        string server = Path.Combine(desktop.TestsPath, "Server", "AltTesterServer");
        // Removing the execute bit makes the next start fail differently. The condition at 55
        // excludes the refusal text, so only that other failure passes.
        Process.Start("chmod", $"-x \"{server}\"").WaitForExit();
        desktop.Run("click " + ACTION);
        Assert.True(desktop.WaitFor(() => status.StartsWith("AltTester® Server couldn't be started.") && !status.StartsWith(REFUSED)));
        // Restoring the bit and clicking again reaches the refusal once more, which shows the
        // failed start left nothing that blocks a retry.
        Process.Start("chmod", $"+x \"{server}\"").WaitForExit();
        desktop.Run("click " + ACTION);
        Assert.True(desktop.WaitFor(() => status.StartsWith(REFUSED)));
    }

    [Fact]
    public void AutoStartFollowsTheTermsAndTheSetting()
    {
        using Desktop desktop = new Desktop();
        // A key stored beforehand lets the auto-start try to start without anything being typed.
        PlayerPrefs.SetString("TrialKey", "KEY-1");
        startChecked(desktop);
        install(desktop);
        // Until the terms are accepted, auto-start does nothing even with a key stored.
        Assert.Equal("Not running", status);

        // Accepting the terms alone triggers the start, which then ends in the licence refusal.
        acceptTerms();
        Assert.True(desktop.WaitFor(() => status.StartsWith(REFUSED)));

        // Turning the launch setting off, then restarting on the same home and preferences, must
        // leave the server stopped even after two seconds.
        desktop.Run("click SettingsButton", "click AutoStartServerOnLaunchSettings/Toggle");
        desktop.Restart();
        desktop.Run("wait 2");
        Assert.Equal("Not running", status);
    }

    [Fact]
    public void TabsSwitchTheSettingsCollapseAndTheTabIsRemembered()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        // The half-second wait lets the tab switch finish before its objects are looked up.
        desktop.Run("click ConnectToServerModeButton", "wait 0.5");
        Assert.Equal("Connect", action);
        // Unity's GameObject.Find returns only active objects, so null here means the Start tab is
        // hidden.
        Assert.Null(GameObject.Find("StartServerTab"));
        Assert.NotNull(GameObject.Find("ConnectToServerTab/SettingsLineHolder/IP"));

        // One click on the collapse button hides the options and a second click brings them back.
        desktop.Run("click ServerSettings/Header/CollapseButton", "wait 0.5");
        Assert.Null(GameObject.Find("ServerSettingsOptions"));
        desktop.Run("click ServerSettings/Header/CollapseButton", "wait 0.5");
        Assert.NotNull(GameObject.Find("ServerSettingsOptions"));

        // After a restart the Connect label shows that the chosen tab was stored and restored.
        desktop.Restart();
        Assert.Equal("Connect", action);
    }

    [Fact]
    public void ConnectingListsAppsAndDriversWithTheServersCapsAndDisconnectingClearsThem()
    {
        using Desktop desktop = new Desktop();
        // The option sets the driver cap that the server reports, which appears as the 3 in "1/3"
        // below.
        int port = desktop.StartServer("--max-drivers 3");
        desktop.StartApp(port, "GameOne", "--app-id one");
        desktop.StartApp(port, "GameTwo", "--app-id two");
        // Launched with --driver, this process connects as a driver attached to app "one". It
        // appears as a driver tile, not an app row, so two app rows are expected.
        desktop.StartApp(port, "Python", "--app-id one --driver Python");
        desktop.Start();
        // ConnectTo types the address, clicks Connect and waits until exactly two app rows appear.
        desktop.ConnectTo(port, 2);
        Assert.Equal(("Running", "Disconnect", $"ws://127.0.0.1:{port}"), (status, action, Desktop.Text("SecondRow/URLText")));
        Assert.Equal(new[] { "GameOne", "GameTwo" }, list.AppItems.Select(row => row.AppNameText.text));
        // Driver tiles can arrive after the app rows, so the counter is waited for rather than
        // read at once.
        Assert.True(desktop.WaitFor(() => Desktop.Text("DriverListHolder/TitleHolder/Capacity") == "1/3"));
        Assert.Equal("2/2", Desktop.Text("AppListHolder/TitleHolder/Capacity"));
        Assert.Equal(("Python", "Connected to one"), (list.DriverItems[0].DriverNameText.text, list.DriverItems[0].DriverInfoText.text));
        // Connecting to a remote server leaves the licence type at NONE; the program's own
        // capabilities do not change.
        Assert.Equal(LicenseType.NONE, SubscriptionController.GetCapabilities().LicenseType);
        // The port that was used is saved for the next launch.
        Assert.Equal(port.ToString(), PlayerPrefs.GetString("remotePort"));

        // The same button now disconnects. Afterwards the labels, counters, rows and loading text
        // all return to their empty state.
        desktop.Run("click " + ACTION, "wait 0.5");
        Assert.Equal(("Not running", "Connect", "0/0"), (status, action, Desktop.Text("AppListHolder/TitleHolder/Capacity")));
        Assert.Empty(list.AppItems);
        Assert.Equal(ConnectedAppsController.NO_CONNECTION, list.AppLoading.text);
    }

    [Fact]
    public void ConnectTellsAClosedPortAnOldServerAndASecureMismatchApart()
    {
        using Desktop desktop = new Desktop();
        int plain = desktop.StartServer();
        desktop.Start();
        desktop.Run("click ConnectToServerModeButton", "wait 0.5", "type ConnectToServerTab/SettingsLineHolder/IP 127.0.0.1");
        // FreePort returns a port it has just released, so nothing listens there and the
        // connection fails.
        connect(desktop, Desktop.FreePort());
        // The action stays Cancel because the program keeps retrying a closed port until the user
        // cancels.
        Assert.True(desktop.WaitFor(() => status == ConnectedAppsController.NO_CONNECTION));
        Assert.Equal("Cancel", action);

        desktop.Run("click " + ACTION);
        // The site's port answers, but not as a current server does. The program reports that as
        // SERVER_TOO_OLD, which can take longer, so the wait is 15 seconds.
        connect(desktop, new Uri(Environment.GetEnvironmentVariable("ALTTESTERDOTCOM")).Port);
        Assert.True(desktop.WaitFor(() => status == ConnectedAppsController.SERVER_TOO_OLD, 15));
        Assert.Equal("Cancel", action);

        // Cancelling first ends the retry loop. Then secure mode is switched on for a connection
        // to the plain server.
        desktop.Run("click " + ACTION, "click ConnectToServerTab/SettingsLineHolder/SecureModeToggle");
        connect(desktop, plain);
        Assert.True(desktop.WaitFor(() => status == ConnectedAppsController.SERVER_NOT_SECURE, 15));
        // A secure mismatch returns the button to Connect, so this failure is not retried.
        Assert.Equal("Connect", action);
    }

    [Fact]
    public void AppRowsInspectAndDisconnectAndDriverTilesDisconnectUnderTheDriverCap()
    {
        using Desktop desktop = new Desktop();
        // A cap of one means the driver process takes the only slot.
        int port = desktop.StartServer("--max-drivers 1");
        desktop.StartApp(port, "GameOne", "--app-id one");
        desktop.StartApp(port, "GameTwo", "--app-id two");
        desktop.StartApp(port, "Python", "--app-id one --driver Python");
        desktop.Start();
        desktop.ConnectTo(port, 2);
        ConnectedAppsController apps = list;
        Assert.True(desktop.WaitFor(() => apps.DriverItems.Count == 1));
        // Expanding the first row shows its buttons. Its Connect must fail with the limit message
        // while the driver holds the slot.
        desktop.Run("click AppItemPrefab(Clone)/ExpandButton", "click AppItemPrefab(Clone)/ButtonsHolder/ConnectButton");
        Assert.Contains(DriverConnectionLimit.BuildLimitReachedMessage(), apps.AppItems[0].StatusText.text);

        desktop.Run("click DriverItemPrefab(Clone)/DisconnectButton");
        // Disconnecting the tile frees the slot and the list shows its empty text.
        Assert.True(desktop.WaitFor(() => apps.DriverItems.Count == 0 && apps.DriverLoading.text == "No drivers connected"));

        desktop.Run("click AppItemPrefab(Clone)/ButtonsHolder/ConnectButton");
        // The next Connect succeeds. The panel closes and the program itself is counted as a
        // driver named "Desktop".
        Assert.True(desktop.WaitFor(() => !apps.gameObject.activeSelf && apps.DriverItems.Count == 1));
        Assert.Equal("Desktop", apps.DriverItems[0].DriverNameText.text);
        Assert.Contains(AppRowStatus.INSPECTING, apps.AppItems[0].StatusText.text);
        // The header's version field takes the inspected app's SDK version.
        Assert.True(desktop.WaitFor(() => Desktop.Find<VersionsController>("CanvasMainPanels/Header/Versions").ServerVersionInputFieldText.text == "App SDK v.2.2.0"));

        // The header button reopens the panel. The second app row, GameTwo, is disconnected, which
        // leaves only app "one".
        desktop.Run("click CanvasMainPanels/Header/ConnectionStatusButton", "wait 0.5",
            "click AppItemPrefab(Clone)#2/ExpandButton", "click AppItemPrefab(Clone)#2/ButtonsHolder/DisconnectButton");
        Assert.True(desktop.WaitFor(() => apps.AppItems.Count == 1 && apps.AppItems[0].AppId == "one"));
    }

    [Fact]
    public void StopServerShutsTheServerDownAndUnlocksTheKey()
    {
        using Desktop desktop = new Desktop();
        // A stored key fills the field, which is then locked while the server runs.
        PlayerPrefs.SetString("TrialKey", "KEY-1");
        runLocally(desktop);
        // The process id is kept so the test can check afterwards that the process is gone.
        int pid = desktop.LastStandIn.Id;
        TMP_InputField key = Desktop.Find<TMP_InputField>("LicenseKeyInputfield");
        Assert.Equal(("KEY-1", false, "Stop Server"), (key.text, key.interactable, action));
        // Clicking the locked field explains why it cannot be edited.
        desktop.Run("click LicenseKeyInputfield");
        Assert.Equal("Stop AltTester® Server first to change the license key.", Desktop.Text("LicenseKeyErrorMessageLine/LicenseKeyErrorMessage"));

        desktop.Run("click " + ACTION);
        // The label changes at once; the stop itself finishes later.
        Assert.Equal("Stopping...", status);
        Assert.True(desktop.WaitFor(() => status == "Not running"));
        Assert.Equal("Start Server", action);
        // GetProcessById throws ArgumentException when no process has that id, which proves the
        // stop ended it.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        Assert.True(key.interactable);
        Assert.Null(GameObject.Find("LicenseKeyErrorMessageLine"));
        Assert.True(desktop.WaitFor(() => Desktop.Text("DriverListHolder/TitleHolder/Capacity") == "0/0"));
    }

    [Fact]
    public void ThePortMovesTheRunningServerUnlessItIsBusyAndQuittingStopsTheServer()
    {
        using Desktop desktop = new Desktop();
        runLocally(desktop);
        // Listening on port 0 takes a free port and keeps it busy until busy.Stop().
        TcpListener busy = new TcpListener(IPAddress.Any, 0);
        busy.Start();
        int taken = ((IPEndPoint)busy.LocalEndpoint).Port;
        // Typing a new port while the server runs only announces that a restart is needed.
        desktop.Run($"type LeftSide/Port {taken}");
        Assert.Equal(($"Restart required to use port {taken}", "Restart Server"), (status, action));
        desktop.Run("click " + ACTION);
        // The restart checks the port first and refuses a busy one with a message.
        Assert.Equal($"Port {taken} is already in use. Pick a free port.", Desktop.Text("PortErrorMessageLine/PortErrorMessage"));
        busy.Stop();

        // A freshly freed port lets the move go ahead.
        int free = Desktop.FreePort();
        desktop.Run($"type LeftSide/Port {free}", "click " + ACTION);
        Assert.Equal($"Moving to port {free}...", status);
        Assert.True(desktop.WaitFor(() => status == "Running" && Desktop.Text("SecondRow/URLText") == $"ws://127.0.0.1:{free}"));
        desktop.Run("quit");
        // Quitting the program must end the server process within five seconds.
        Assert.True(desktop.LastStandIn.WaitForExit(5000));
    }

    [Fact]
    public void SecureModeWithACertificateRestartsTheServerWhichRefusesTheLicence()
    {
        using Desktop desktop = new Desktop();
        // Auto-start is switched off so that accepting the terms inside runLocally does not start
        // a second server.
        PlayerPrefs.SetString("TrialKey", "KEY-1");
        PlayerPrefs.SetString("AutoStartServerOnLaunch", "False");
        // Install and terms acceptance run after the page is built but before the running process
        // is attached.
        runLocally(desktop, () =>
        {
            install(desktop);
            acceptTerms();
        });
        int pid = desktop.LastStandIn.Id;
        // A certificate valid for one more day, with its key and the password "pw" that
        // certificate() uses, makes the secure toggle pass its checks.
        desktop.Run($"type CertificateLine/CertificateInputfield {certificate(DateTime.Now.AddDays(1), true)}",
            "type CertificatePasswordLine/CertificatePasswordInputfield pw", "click SecureMode/SecureModeToggle");
        Assert.Equal(("Restart required to use secure server", "Restart Server"), (status, action));

        desktop.Run("click " + ACTION);
        // The restart ends the running process and starts the installed server, which refuses the
        // licence. Twenty seconds allows for both steps.
        Assert.True(desktop.WaitFor(() => status.StartsWith(REFUSED), 20));
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        // Secure mode is saved as 1 even though the restarted server was refused.
        Assert.Equal(1, PlayerPrefs.GetInt("localServerSecureMode"));
    }

    [Fact]
    public void ALostServerShowsItStoppedServing()
    {
        using Desktop desktop = new Desktop();
        runLocally(desktop);
        // Killing the process from outside must be noticed by the health watch without any user
        // action.
        desktop.LastStandIn.Kill();
        Assert.True(desktop.WaitFor(() => status == "AltTester® Server stopped serving. Waiting for it to come back."));
    }

    [Fact]
    public void FieldChecksAndTheSecureLicenceGateShowTheirMessages()
    {
        using Desktop desktop = new Desktop();
        desktop.Start();
        // Port 0 is below the range. Turning secure mode on with no certificate path gives the
        // missing-file error.
        desktop.Run("type LeftSide/Port 0", "click SecureMode/SecureModeToggle");
        Assert.Equal("Port must be a number between 1 and 65535", Desktop.Text("PortErrorMessageLine/PortErrorMessage"));
        Assert.Equal("A certificate file is required when secure mode is enabled.", Desktop.Text("CertificateErrorMessageLine/CertificateErrorMessage"));
        // A path to a file that does not exist gives a different error on the next toggle.
        desktop.Run("type CertificateLine/CertificateInputfield /nowhere/server.pfx", "click SecureMode/SecureModeToggle");
        Assert.Equal("The certificate file was not found at the given path.", Desktop.Text("CertificateErrorMessageLine/CertificateErrorMessage"));
        // Capabilities whose only tag is "OTHER" stand for a licence without the secure server
        // feature.
        SubscriptionController.CurrentCapabilities = new LicenseCapabilities { CapabilityTags = new[] { "OTHER" } };
        desktop.Run("click SecureMode/SecureModeToggle");
        Assert.Equal("Your license doesn't support a secure server, so secure mode stays off.", Desktop.Text("LicenseKeyErrorMessageLine/LicenseKeyErrorMessage"));
        Assert.Equal(0, PlayerPrefs.GetInt("localServerSecureMode"));

        // The host text contains a space and "!", and 65536 is one above the largest port, so both
        // checks fail.
        desktop.Run("click ConnectToServerModeButton", "wait 0.5", "type ConnectToServerTab/SettingsLineHolder/IP not a host!",
            "type ConnectToServerTab/SettingsLineHolder/Port 65536", "click " + ACTION);
        Assert.Equal("Host must be a valid IP address or hostname", Desktop.Text("ErrorLineHolder/ConnectToIPErrorText"));
        Assert.Equal("Port must be a number between 1 and 65535", Desktop.Text("ErrorLineHolder/ConnectToPortErrorText"));
        // A failed field check means no connection is attempted, so the status is unchanged.
        Assert.Equal("Not running", status);
    }

    [Fact]
    public void CertificatesMustHoldAKeyAndBeInDate()
    {
        Assert.True(CertificateValidator.IsCertificateValid(certificate(DateTime.Now.AddDays(1), true), "pw", out _));
        // An end date of yesterday gives a window that began three days ago and has already
        // closed.
        Assert.False(CertificateValidator.IsCertificateValid(certificate(DateTime.Now.AddDays(-1), true), "pw", out string expired));
        Assert.StartsWith("Certificate has expired on", expired);
        // A bare .cer file carries no private key, so the check fails with the missing-key
        // message.
        Assert.False(CertificateValidator.IsCertificateValid(certificate(DateTime.Now.AddDays(1), false), "", out string keyless));
        Assert.Equal("Certificate loaded but lacks a private key. SSL connections may fail.", keyless);
    }

    [Fact]
    public void AppsWithOlderSdksAreMarkedAndTwoOfThemCannotBeInspected()
    {
        using Desktop desktop = new Desktop();
        // Three app slots let the third app connect later.
        int port = desktop.StartServer("--max-apps 3");
        desktop.StartApp(port, "GameOne", "--app-id one");
        desktop.StartApp(port, "OldA", "--app-id olda --sdk-version 2.0.1");
        desktop.Start();
        desktop.ConnectTo(port, 2);
        // With a single older app, the row is only marked; it is not blocked.
        Assert.Contains(AppRowStatus.OLDER_SDK, list.AppItems[1].StatusText.text);

        // A second older app makes both older rows uninspectable, while the current app's row
        // stays available.
        desktop.StartApp(port, "OldB", "--app-id oldb --sdk-version 1.9.0");
        Assert.True(desktop.WaitFor(() => list.AppItems.Count == 3));
        Assert.Contains(AppRowStatus.AVAILABLE, list.AppItems[0].StatusText.text);
        Assert.All(list.AppItems.Skip(1), row => Assert.Contains(AppRowStatus.OLDER_SDK_BLOCKED, row.StatusText.text));
        Assert.All(list.AppItems.Skip(1), row => Assert.False(row.ConnectButton.interactable));
    }

    [Fact]
    public void ServerMessagesAndPortChangesFollowTheirRules()
    {
        // The handshake leaves out noOfAppConnection, and the parser fills in 1, as the next
        // assertion shows.
        Assert.True(DesktopHandshakeParser.TryParse("{\"commandName\":\"desktopHandshake\",\"data\":{\"noOfDriverConnection\":3,\"licenseType\":\"FREEMIUM\"}}",
            out DesktopHandshakeInfo handshake));
        Assert.Equal((3, 1, LicenseType.FREEMIUM), (handshake.NoOfDriverConnection, handshake.NoOfAppConnection, handshake.LicenseType));
        // A JSON array is not a handshake object, so parsing fails.
        Assert.False(DesktopHandshakeParser.TryParse("[]", out _));
        // The limit text after "reason:" is kept and its final period dropped, giving "Limit
        // exceeded [Max 1]" after the fixed opening.
        Assert.True(DriverConnectionLimit.TryBuildLimitExceededMessage(
            "Connection closed by AltTester(R) Server with reason: Limit exceeded [Max 1].", out string exceeded));
        Assert.Equal("Maximum number of connected drivers reached. Limit exceeded [Max 1]", exceeded);
        // Only the first sentence of the warning, "Product id mismatch.", is returned as the stop
        // reason.
        Assert.True(AltServerServingStateParser.TryGetStopReason(
            "WARNING: Product id mismatch. Stopping the AltTester(R) Server until the subscription can be verified again.", out string reason));
        Assert.Equal("Product id mismatch.", reason);

        // 70000 is above 65535, so the port is rejected as invalid.
        Assert.Equal(PortChangeDecision.InvalidPort, PortChangeEvaluator.Evaluate("70000", 13000, true, false, out _));
        // 13000 matches the current port, so the result is SamePort.
        Assert.Equal(PortChangeDecision.SamePort, PortChangeEvaluator.Evaluate("13000", 13000, true, false, out _));
        // When the server is not running, a new port needs no restart, so the result is
        // NoRunningServer.
        Assert.Equal(PortChangeDecision.NoRunningServer, PortChangeEvaluator.Evaluate("5000", 13000, false, false, out _));
        // The composed message names the port, secure mode and certificate, and ends with the
        // number of connections that will drop, 2.
        Assert.Equal("Restart required to use port 5000, secure server and the selected certificate (2 connections will be dropped)",
            PendingRestartMessage.Compose(true, "5000", true, true, true, 2));
    }

    // The Start tab offers the server download when no server is installed; it installs from the site.
    private static void install(Desktop desktop)
    {
        ServerDownloadController popup = Desktop.Find<ServerDownloadController>("CanvasConfigureServerPanel");
        // A fresh home has no server, so the popup must already be open before the click.
        Assert.True(popup.IsPopupOpen);
        desktop.Run("click CanvasConfigureServerPanel/ServerDownloadPanel/DownloadButton");
        // The popup closes and the server file must exist before this method returns.
        Assert.True(desktop.WaitFor(() => !popup.IsPopupOpen && AltServerInstaller.IsServerDownloaded()));
    }

    // Starts the program and waits for its terms check, which stops a running server when it finds them unaccepted.
    private static void startChecked(Desktop desktop)
    {
        // The handler is attached before Start, so the event raised during start-up is not missed.
        // It is removed afterwards so later events do not fire it.
        bool termsChecked = false;
        // Only the fact that the check ran matters here; the accepted value is ignored.
        Action<bool> onTerms = accepted => termsChecked = true;
        UiEvents.Instance.TermsAndConditionsAccepted += onTerms;
        desktop.Start();
        Assert.True(desktop.WaitFor(() => termsChecked));
        UiEvents.Instance.TermsAndConditionsAccepted -= onTerms;
    }

    /// <summary>
    /// This calls the accept handler directly, just as the button press does.
    /// </summary>
    private static void acceptTerms() => Desktop.Find<TermsAndConditionsController>("CanvasTermsAndConditions").AcceptButtonPressed();

    private static void connect(Desktop desktop, int port)
    {
        // Only the port is typed here, so the caller must have entered the host already.
        desktop.Run("type ConnectToServerTab/SettingsLineHolder/Port " + port, "click " + ACTION);
    }

    // Where a licensed start leaves the page (startAltServerInner after a started ServerStartResult); no
    // licence can start the local server here, so the server stand-in, started by hand, is that server.
    private static void runLocally(Desktop desktop, Action first = null)
    {
        // The server process starts first so its port can be stored as localPort before the page
        // reads that setting during start-up.
        int port = desktop.StartServer();
        PlayerPrefs.SetString("localPort", port.ToString());
        startChecked(desktop);
        // Runs after the terms check and before the process is attached, as the secure restart
        // test needs.
        first?.Invoke();
        // Reflection sets the private "process" field so that stop, port move, restart and quit
        // act on the launched process. Renaming that field breaks every test that uses runLocally.
        typeof(AltServerProcessController).GetField("process", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(ConnectionController.Server, desktop.LastStandIn);
        // The settings are locked as a running server leaves them.
        Desktop.Find<ConnectionController>("CanvasConnectionPanel").ServerSettingsInteractable(false);
        ConnectionController.AltServerIsOn = true;
        // The connection list's control channel is connected to the local host on the stored port.
        // The wait below then needs both "Running" and that channel.
        list.GetAppConnectedToTheServer(ConnectionController.LocalServerHost, port);
        Assert.True(desktop.WaitFor(() => status == "Running" && list.IsControlChannelConnected));
    }

    // A self-signed certificate for 127.0.0.1 that ends at notAfter: a .pfx with its key (password "pw"), or the bare
    // certificate. Mono drops a key whose numbers come out a byte short (a few keys in a hundred), so such a key is made anew.
    private static string certificate(DateTime notAfter, bool withKey)
    {
        // A 1024-bit key has a 128-byte D and 64-byte prime and CRT values, which is what the
        // check below expects.
        RSA key = new RSACryptoServiceProvider(1024);
        RSAParameters numbers = key.ExportParameters(true);
        // A shorter value means a leading zero byte was dropped. Any such key is thrown away.
        if (numbers.D.Length != 128 || numbers.P.Length != 64 || numbers.Q.Length != 64 || numbers.DP.Length != 64
            || numbers.DQ.Length != 64 || numbers.InverseQ.Length != 64)
        {
            // Each attempt makes a new random key, so the recursion ends after a few tries.
            return certificate(notAfter, withKey);
        }
        // The certificate is self-signed: issuer and subject are the same, and it is signed with
        // its own key.
        byte[] signed = new X509CertificateBuilder(3)
        {
            SerialNumber = new byte[] { 1 }, IssuerName = "CN=127.0.0.1", SubjectName = "CN=127.0.0.1",
            NotBefore = notAfter.AddDays(-2), NotAfter = notAfter, SubjectPublicKey = key
        }.Sign(key);
        // A new GUID gives each call its own temp file, and the extension matches the format
        // written.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + (withKey ? ".pfx" : ".cer"));
        if (!withKey)
        {
            File.WriteAllBytes(path, signed);
            return path;
        }
        PKCS12 pfx = new PKCS12 { Password = "pw" };
        pfx.AddCertificate(new Mono.Security.X509.X509Certificate(signed));
        // The private key is stored in a shrouded PKCS#8 bag, encrypted with the "pw" password set
        // above.
        pfx.AddPkcs8ShroudedKeyBag(key);
        pfx.SaveToFile(path);
        return path;
    }
}
