/*
 * The tests' harness: starts the program through its start on a fresh home of its own under the temp folder
 * (Mono fixes the process's home as it starts, so the run starts on it: test.runsettings), starts the stand-ins
 * it talks to, and drives it through the console as a user does.
 * The vendor site stand-in is started once for the whole run: the program reads its address once, in the
 * first of its statics to run (Mono may run one as soon as a test method naming such a type is compiled),
 * so the address is set as this assembly loads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    // C# 9's module initializer attribute, which net48 lacks.
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

public sealed class Desktop : IDisposable
{
    public static readonly string Root = findRoot();
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "desktop-tests-home");
    /// <summary>Where the site stand-in appends the tracking POSTs: in the home, so each test starts without any.</summary>
    public static readonly string TrackingFile = Path.Combine(Home, "tracking.log");
    private static Process site;
    private readonly List<Process> standIns = new List<Process>();
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private bool started;

    // The runner may load this assembly in more than one application domain; the first one picks the address.
    [ModuleInitializer]
    internal static void PointAtTheSite()
    {
        string address = Environment.GetEnvironmentVariable("DESKTOP_TESTS_SITE") ?? "http://127.0.0.1:" + FreePort();
        Environment.SetEnvironmentVariable("DESKTOP_TESTS_SITE", address);
        Environment.SetEnvironmentVariable("ALTTESTERDOTCOM", address);
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    public Desktop()
    {
        if (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) != Home)
        {
            throw new InvalidOperationException("The tests run on their own home: start them with HOME=" + Home + " (dotnet test does, through test.runsettings).");
        }
        if (site == null)
        {
            site = launch("stubs/VendorSite/bin/Debug/net48/VendorSite.exe",
                $"--port {new Uri(Environment.GetEnvironmentVariable("ALTTESTERDOTCOM")).Port} --tracking-file {TrackingFile}");
            AppDomain.CurrentDomain.DomainUnload += (sender, args) => kill(site);
        }
        // The Python environment that quick replay runs in, prepared in this home as README says (.ci/run does), stays.
        string venv = Path.Combine(Home, ".alttester", "tests", ".venv"), aside = Home + ".venv";
        if (Directory.Exists(venv))
        {
            Directory.Move(venv, aside);
        }
        if (Directory.Exists(Home))
        {
            Directory.Delete(Home, true);
        }
        Directory.CreateDirectory(Home);
        if (Directory.Exists(aside))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(venv));
            Directory.Move(aside, venv);
        }
        Application.Reset();
        // The licence and local server a new process starts without (statics of the program's).
        SubscriptionController.CurrentCapabilities = null;
        ConnectionController.AltServerIsOn = false;
    }

    /// <summary>Stops the site stand-in, as if this machine were offline; the next test starts it again.</summary>
    public static void StopSite()
    {
        kill(site);
        site.WaitForExit();
        site = null;
    }

    /// <summary>What the program printed since it started: log lines, opened links, the clipboard.</summary>
    public string Printed => output.ToString();

    public string TestsPath => Path.Combine(Home, ".alttester");

    /// <summary>Builds the scene through the program's start and runs its first frames.</summary>
    public Desktop Start()
    {
        Console.SetOut(TextWriter.Synchronized(output));
        started = true;
        Program.BuildScene();
        Application.RunFrames(3);
        return this;
    }

    /// <summary>Quits and starts the program again on the same home and settings.</summary>
    public void Restart()
    {
        Application.Execute("quit");
        Application.Reset();
        SubscriptionController.CurrentCapabilities = null;
        Program.BuildScene();
        Application.RunFrames(3);
    }

    public void Run(params string[] commands)
    {
        foreach (string command in commands)
        {
            Application.Execute(command);
        }
    }

    public bool WaitFor(Func<bool> condition, double seconds = 10)
    {
        for (double waited = 0; waited < seconds && !condition(); waited += 0.1)
        {
            Application.Execute("wait 0.1");
        }
        return condition();
    }

    public static T Find<T>(string path) where T : Component
    {
        return GameObject.Find(path).GetComponent<T>();
    }

    public static string Text(string path) => Find<TMP_Text>(path).text;

    /// <summary>The console position over the shown screenshot of an app point (origin bottom left, 1920x1080).</summary>
    public static string Over(float x, float y)
    {
        Vector3[] corners = new Vector3[4];
        Find<ScreenshotViewController>("ScreenshotArea").Screenshot.rectTransform.GetWorldCorners(corners);
        return FormattableString.Invariant($"{corners[0].x + (corners[2].x - corners[0].x) * x / 1920} {corners[0].y + (corners[2].y - corners[0].y) * y / 1080}");
    }

    /// <summary>How many active children of that name the parent shows.</summary>
    public static int Shown(GameObject parent, string child)
    {
        Transform t = parent.transform;
        return Enumerable.Range(0, t.childCount).Count(i => t.GetChild(i).name == child && t.GetChild(i).gameObject.activeSelf);
    }

    /// <summary>Selects the object's hierarchy row once it shows (rows cleared meanwhile go at the frame's end) and
    /// waits for the app's answer.</summary>
    public void Select(int id)
    {
        Run("wait 0.05");
        Assert.True(WaitFor(() => Shown(Find<HierarchyController>("ElementsList").Content, id.ToString()) == 1));
        Run($"click Content/{id}/ObjectSelectionButton");
        Assert.True(WaitFor(() => AltTesterDesktopController.Instance.SelectedObject?.id == id), "object " + id + " was not selected");
    }

    /// <summary>Starts the server stand-in by hand (unlicensed) and returns its port.</summary>
    public int StartServer(string options = "")
    {
        int port = FreePort();
        standIns.Add(launch("stubs/Server/bin/Debug/net48/AltTesterServer.exe", $"--port {port} {options}"));
        return port;
    }

    /// <summary>The stand-in started last.</summary>
    public Process LastStandIn => standIns[standIns.Count - 1];

    public void StartApp(int serverPort, string name, string options = "")
    {
        standIns.Add(launch("stubs/App/bin/Debug/net48/AltTesterApp.exe", $"--port {serverPort} --name {name} {options}"));
    }

    /// <summary>Connects the Connect-to-server tab to a server stand-in and waits for its app rows.</summary>
    public void ConnectTo(int serverPort, int apps)
    {
        Run("click ConnectToServerModeButton", "wait 0.5",
            "type ConnectToServerTab/SettingsLineHolder/IP 127.0.0.1",
            "type ConnectToServerTab/SettingsLineHolder/Port " + serverPort,
            "click ServerSettings/Header/ServerActionButton");
        ConnectedAppsController list = Find<ConnectedAppsController>("CanvasConnectionPanel");
        Assert.True(WaitFor(() => list.AppItems.Count == apps), "the app rows did not appear");
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static Process launch(string exe, string arguments)
    {
        Process process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Root, exe)}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        // Each stand-in prints one line once it listens or is connected.
        process.StandardOutput.ReadLine();
        System.Threading.Tasks.Task.Run(() => process.StandardOutput.ReadToEnd());
        return process;
    }

    private static void kill(Process process)
    {
        try
        {
            process.Kill();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static string findRoot()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Desktop.sln")))
        {
            root = Path.GetDirectoryName(root);
        }
        return root;
    }

    public void Dispose()
    {
        if (started)
        {
            Application.Execute("quit");
        }
        Console.SetOut(console);
        standIns.ForEach(kill);
    }
}
