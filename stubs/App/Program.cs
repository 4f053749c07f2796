/*
 * Stand-in for an app under test (a game built with the vendor's SDK): connects to the server
 * like an instrumented game and answers its drivers from a scene file; or, with --driver, one more driver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AltTester.AltTesterSDK.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

public static class Program
{
    private static readonly Dictionary<string, string> options = new Dictionary<string, string>
    {
        ["host"] = "127.0.0.1", ["port"] = "13000", ["name"] = "SampleGame", ["app-id"] = null, ["platform"] = "Linux",
        ["platform-version"] = Environment.OSVersion.VersionString, ["sdk-version"] = AltDriver.VERSION,
        ["scene"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scene.json"), ["driver"] = null, ["secure"] = null
    };
    private static Scene scene;
    private static WebSocket socket;
    /// <summary>Live-update streams by id: running, frames per second, quality, next frame time.</summary>
    private static readonly Dictionary<string, JObject> streams = new Dictionary<string, JObject>();

    public static int Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string key = args[i].TrimStart('-');
            if (!options.ContainsKey(key))
            {
                Console.Error.WriteLine("Options: --host h --port p --secure --name n --app-id id --platform p --platform-version v "
                    + "--sdk-version v --scene file.json | --driver <type, e.g. Python> (connects one driver to the app --name/--app-id)");
                return 2;
            }
            options[key] = key == "secure" ? "true" : args[++i];
        }
        string host = options["host"], appId = options["app-id"];
        int port = int.Parse(options["port"]);
        bool secure = options["secure"] != null;
        if (options["driver"] != null)
        {
            return runDriver(host, port, secure, appId);
        }

        appId = appId ?? options["name"] + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        scene = new Scene(File.ReadAllText(options["scene"])) { SdkVersion = options["sdk-version"] };
        string url = string.Format("{0}://{1}:{2}/altws/app?appName={3}&platform={4}&platformVersion={5}&deviceInstanceId={6}&appId={7}&engine=UNITY&sdkVersion={8}",
            secure ? "wss" : "ws", host, port, Uri.EscapeDataString(options["name"]), Uri.EscapeDataString(options["platform"]),
            Uri.EscapeDataString(options["platform-version"]), Uri.EscapeDataString(Environment.MachineName), Uri.EscapeDataString(appId),
            Uri.EscapeDataString(options["sdk-version"]));
        new Thread(() => stream()) { IsBackground = true }.Start();
        while (true)
        {
            // Like an instrumented game: keep trying to reach the server until it sends the app away.
            var closed = new ManualResetEventSlim();
            CloseEventArgs reason = null;
            var ws = socket = new WebSocket(url);
            ws.Log.Output = (data, file) => { };
            if (secure)
            {
                ws.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
            ws.OnMessage += (sender, e) => onMessage(ws, e.Data);
            ws.OnClose += (sender, e) =>
            {
                reason = e;
                closed.Set();
            };
            scene.Notify = (name, data) => ws.Send(new JObject { ["isNotification"] = true, ["commandName"] = name, ["data"] = data }.ToString(Formatting.None));
            ws.Connect();
            if (ws.ReadyState == WebSocketState.Open)
            {
                Console.WriteLine("[Info] " + options["name"] + " (" + appId + ") connected to " + host + ":" + port);
                closed.Wait();
                lock (streams)
                {
                    streams.Clear();
                }
                if (reason.Code == 4000 || reason.Code == 4001)
                {
                    Console.WriteLine("[Info] The server closed the connection: " + reason.Reason);
                    return 1;
                }
                Console.WriteLine("[Info] Lost the server (" + reason.Code + " " + reason.Reason + "), retrying.");
            }
            Thread.Sleep(2000);
        }
    }

    private static void onMessage(WebSocket ws, string data)
    {
        var command = JObject.Parse(data);
        string name = (string)command["commandName"];
        if (name == "liveUpdate")
        {
            lock (streams)
            {
                command["next"] = DateTime.UtcNow;
                streams[(string)command["driverId"]] = command;
            }
            return;
        }
        var reply = new JObject { ["messageId"] = command["messageId"], ["driverId"] = command["driverId"], ["commandName"] = name };
        try
        {
            if ((bool?)command["wait"] == true)
            {
                // Sleeps for the command's duration capped at five seconds before running it, so
                // longer waits are cut short. The real SDK waits out the whole duration of the
                // action.
                Thread.Sleep((int)(Math.Min((float?)command["duration"] ?? 0, 5) * 1000));
            }
            lock (scene)
            {
                reply["data"] = scene.Run(name, command);
            }
            reply["error"] = null;
        }
        catch (AltError e)
        {
            reply["error"] = new JObject { ["type"] = e.Type, ["message"] = e.Message };
        }
        catch (Exception e)
        {
            reply["error"] = new JObject { ["type"] = "AltException", ["message"] = e.Message };
        }
        ws.Send(reply.ToString(Formatting.None));
    }

    /// <summary>Sends each running stream its frames: binary "streamId\n" + PNG, at its rate and quality.</summary>
    private static void stream()
    {
        while (true)
        {
            Thread.Sleep(5);
            List<JObject> due;
            lock (streams)
            {
                due = streams.Values.Where(s => (bool?)s["running"] == true && (DateTime)s["next"] <= DateTime.UtcNow).ToList();
                due.ForEach(s => s["next"] = DateTime.UtcNow.AddSeconds(1.0 / Math.Max(1, (int?)s["frameRate"] ?? 24)));
            }
            foreach (var s in due)
            {
                byte[] png;
                lock (scene)
                {
                    // Live-update frames come from Scene.Render: coloured rectangles and text, not
                    // an image the game's camera draws.
                    png = scene.Render(Math.Max(1, Math.Min(100, (int?)s["quality"] ?? 25)) / 100f, null, null, 0, out _);
                }
                socket?.Send(Encoding.ASCII.GetBytes((string)s["driverId"] + "\n").Concat(png).ToArray());
            }
        }
    }

    /// <summary>An extra plain driver of the given type, connected until it is closed or the program ends.</summary>
    private static int runDriver(string host, int port, bool secure, string appId)
    {
        try
        {
            var driver = new AltDriver(host, port, options["name"], false, 10, options["platform"], options["platform-version"],
                Environment.MachineName, appId ?? "", options["driver"], secure);
            var closed = new ManualResetEventSlim();
            driver.CommunicationHandler.OnCloseEvent += (sender, e) =>
            {
                Console.WriteLine("[Info] Driver closed by the server: " + e.Code + " " + e.Reason);
                closed.Set();
            };
            Console.WriteLine("[Info] " + options["driver"] + " driver connected to " + (appId ?? options["name"]) + "; scenes: "
                + string.Join(", ", driver.GetAllLoadedScenes()));
            closed.Wait();
            return 1;
        }
        catch (Exception e)
        {
            Console.WriteLine("[Error] " + e.Message);
            return 1;
        }
    }
}
