/*
 * Stand-in for the test server: a console program that relays drivers to apps under test and
 * serves the program's control channel. It holds no licence and no vendor signing key; with --lite it
 * reports the free Lite tier (FREEMIUM, which only locks features), else NONE.
 *
 * Message format of all stand-ins (stubs/Server, stubs/Driver, stubs/App), WebSocket text frames of
 * one JSON object unless said otherwise; ws:// or, with --secure, wss://.
 * Connections, their tags in the query string:
 *   /altws/app?appName=&platform=&platformVersion=&deviceInstanceId=&appId=&engine=&sdkVersion=   an app
 *   /altws?appName=&platform=&platformVersion=&deviceInstanceId=&appId=&driverType=               a driver
 *   /altws/live-update?(driver tags)       a driver's screen stream      /altws/desktop?(driver tags)   control
 * A driver or stream names its app by appId, or by appName when appId is empty or "unknown". The
 * server accepts a driver with {"commandName":"connected","driverId":"d1"}, or closes it: code 4000
 * with "No app connected that has the given tags", or code 4001 with "Limit exceeded [Max N]"
 * (per cap: MCP drivers, CLI drivers, all other drivers; apps get 4001 too).
 * Driver -> app: {"messageId":"7","commandName":"findObject",...parameters}; the server adds
 *   "driverId" and relays it to the driver's app. App -> driver: {"messageId":"7","driverId":"d1",
 *   "commandName":"findObject","data":result,"error":null or {"type":"NotFoundException","message":m}}
 *   (type: the SDK exception to throw). App -> all its drivers: {"isNotification":true,
 *   "commandName":"LOAD_SCENE"|"UNLOAD_SCENE"|"APPLICATION_PAUSED","data":...}.
 * Stream: the driver sends {"commandName":"liveUpdate","running":b,"frameRate":n,"quality":q}, relayed
 *   with "driverId" (an "l" id); the app answers with binary frames "<driverId>\n<PNG bytes>", relayed
 *   without the prefix. A closed stream is relayed as {"commandName":"liveUpdate","driverId":..,"running":false}.
 * Control: the server sends {"commandName":"desktopHandshake","data":{"protocolVersion":1,...}} on connect
 *   and the list of apps and drivers (a JSON array of ConnectedAppTags, the control client not in it)
 *   on getConnectedApps and on every change. Commands: {"commandName":name, "data":{...}}:
 *   getConnectedApps; getLicenseInfo -> {"commandName":"getLicenseInfo","data":{"productId":"","licenseType":"NONE"|"FREEMIUM"}};
 *   changePort {"port":n} -> {"commandName":"changePort","data":{"success":b,"port":n,"message":m}}, then the
 *   old listener closes; disconnectApp {"appId":a}; disconnectDriver {"param1":driverId,"param2":appId};
 *   shutdown; handshakeChallenge {"nonce"} gets no answer (no signing key).
 * Stdout: "ALTSERVER_STATUS {json}" started/failed lines, log lines "[Info] ..."; exits when stdin ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

public static class Program
{
    private static readonly object sync = new object();
    private static readonly List<Peer> apps = new List<Peer>();
    private static readonly List<Peer> drivers = new List<Peer>();
    private static readonly List<Peer> streams = new List<Peer>();
    private static readonly List<Peer> controls = new List<Peer>();
    private static int lastId;
    private static WebSocketServer listener;
    private static int port = 13000;
    private static bool secure;
    private static X509Certificate2 certificate;
    private static int maxApps = 2;
    private static int maxDrivers = 2;
    private static string licenseType = "NONE";

    public static int Main(string[] args)
    {
        string licenseKey = null, certPath = null, certPassword = null;
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--license-key": licenseKey = next; i++; break;
                case "--port": port = int.Parse(next); i++; break;
                case "--secure": secure = true; break;
                case "--cert-path": certPath = next; i++; break;
                case "--cert-password": certPassword = next; i++; break;
                case "--max-apps": maxApps = int.Parse(next); i++; break;
                case "--max-drivers": maxDrivers = int.Parse(next); i++; break;
                case "--lite": licenseType = "FREEMIUM"; break;
                case "--tracking-instance-id": case "--tracking-enabled": i++; break;
            }
        }

        if (licenseKey != null)
        {
            // No licence server can be reached from here, and a stand-in for one refuses every key.
            Console.WriteLine("[Error] The licence key could not be activated: no licence server answers this stand-in.");
            return fail("LICENSE_FAILED", "The licence key was refused: this server stand-in activates no licence.", 10);
        }
        if (secure)
        {
            try
            {
                certificate = new X509Certificate2(certPath, certPassword);
            }
            catch (Exception e)
            {
                return fail("BAD_CERTIFICATE", "Secure mode needs a .pfx certificate (--cert-path, --cert-password): " + e.Message, 13);
            }
        }
        try
        {
            listener = listen(port);
        }
        catch (Exception e)
        {
            return fail("PORT_IN_USE", "Cannot listen on port " + port + ": " + e.Message, 12);
        }

        Console.WriteLine("[Info] Test server stand-in listening on port " + port + (secure ? " (wss)" : "") + ", licence " + licenseType + ".");
        status(new JObject
        {
            ["event"] = "started", ["port"] = port, ["isSecure"] = secure, ["licenseType"] = licenseType, ["gameEngine"] = "ALL",
            ["noOfAppConnection"] = maxApps, ["noOfDriverConnection"] = maxDrivers, ["noOfMCPDriverConnection"] = maxDrivers,
            ["noOfCLIDriverConnection"] = maxDrivers, ["capabilityTags"] = new JArray(), ["productId"] = 0
        });
        while (Console.In.ReadLine() != null) { }
        Console.WriteLine("[Info] Standard input closed, stopping.");
        listener.Stop();
        return 0;
    }

    private static int fail(string code, string message, int exitCode)
    {
        status(new JObject { ["event"] = "failed", ["code"] = code, ["message"] = message });
        return exitCode;
    }

    private static void status(JObject json)
    {
        Console.WriteLine("ALTSERVER_STATUS " + json.ToString(Formatting.None));
    }

    private static WebSocketServer listen(int onPort)
    {
        var server = new WebSocketServer(IPAddress.Loopback, onPort, secure);
        server.Log.Output = (data, file) => { };
        // The library's periodic clean-up closes a session whose ping answer is a second late; the server keeps live ones.
        server.KeepClean = false;
        if (secure)
        {
            server.SslConfiguration.ServerCertificate = certificate;
        }
        server.AddWebSocketService<AppPeer>("/altws/app");
        server.AddWebSocketService<DriverPeer>("/altws");
        server.AddWebSocketService<StreamPeer>("/altws/live-update");
        server.AddWebSocketService<ControlPeer>("/altws/desktop");
        server.Start();
        return server;
    }

    /// <summary>One connection, with the tags it gave.</summary>
    public abstract class Peer : WebSocketBehavior
    {
        public ConnectedAppTags Tags;
        public Peer App;

        public void SendText(string data) => Send(data);

        public void SendBytes(byte[] data) => Send(data);

        public void CloseWith(ushort code, string reason) => new Thread(() => Context.WebSocket.Close(code, reason)).Start();

        protected void readTags(bool isDriver)
        {
            var query = Context.QueryString;
            Tags = new ConnectedAppTags
            {
                Name = query["appName"], Platform = query["platform"], PlatformVersion = query["platformVersion"],
                DeviceInstanceId = query["deviceInstanceId"], AppId = query["appId"], GameEngine = query["engine"],
                SdkVersion = query["sdkVersion"], IsDriver = isDriver, DriverType = query["driverType"],
                // An app built with an SDK below 2.1.0 is tagged as older.
                OlderVersion = !isDriver && Version.TryParse(query["sdkVersion"], out Version sdk) && sdk < new Version(2, 1, 0)
            };
        }

        /// <summary>Ties a driver or stream to the app its tags name; closes it when there is none.</summary>
        protected bool findApp()
        {
            bool byId = !string.IsNullOrEmpty(Tags.AppId) && Tags.AppId != "unknown";
            App = apps.FirstOrDefault(app => byId ? app.Tags.AppId == Tags.AppId : app.Tags.Name == Tags.Name);
            if (App == null)
            {
                CloseWith(4000, byId ? "No app connected that has the given tags" : "No '" + Tags.Name + "' app connected.");
                return false;
            }
            Tags.AppId = App.Tags.AppId;
            Tags.Name = App.Tags.Name;
            Tags.GameEngine = App.Tags.GameEngine;
            return true;
        }
    }

    public class ConnectedAppTags
    {
        public string Name, Platform, PlatformVersion, GameEngine, DeviceInstanceId, AppId;
        public bool OlderVersion, IsInBackground, IsDriver;
        public string DriverType, DriverId, SdkVersion;
    }

    private static string category(Peer driver)
    {
        string type = (driver.Tags.DriverType ?? "").ToUpperInvariant();
        return type == "MCP" || type == "CLI" ? type : "";
    }

    /// <summary>Sends the app and driver list to every control client. Callers hold sync.</summary>
    private static void pushList(Peer only = null)
    {
        string list = JsonConvert.SerializeObject(apps.Concat(drivers).Select(peer => peer.Tags));
        foreach (var control in only == null ? controls : new List<Peer> { only })
        {
            control.SendText(list);
        }
    }

    private static void remove(List<Peer> from, Peer peer)
    {
        lock (sync)
        {
            if (from.Remove(peer) && from != streams && from != controls)
            {
                pushList();
            }
        }
    }

    public class AppPeer : Peer
    {
        protected override void OnOpen()
        {
            readTags(false);
            lock (sync)
            {
                if (apps.Count >= maxApps)
                {
                    CloseWith(4001, "Limit exceeded [Max " + maxApps + "]");
                    return;
                }
                if (string.IsNullOrEmpty(Tags.AppId) || apps.Any(app => app.Tags.AppId == Tags.AppId))
                {
                    CloseWith(4000, "An app with the id '" + Tags.AppId + "' is already connected");
                    return;
                }
                apps.Add(this);
                pushList();
            }
            Console.WriteLine("[Info] App connected: " + Tags.Name + " (" + Tags.AppId + ")");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsBinary)
            {
                int split = Array.IndexOf(e.RawData, (byte)'\n');
                string streamId = System.Text.Encoding.ASCII.GetString(e.RawData, 0, Math.Max(split, 0));
                Peer stream;
                lock (sync)
                {
                    stream = streams.FirstOrDefault(peer => peer.Tags.DriverId == streamId);
                }
                stream?.SendBytes(e.RawData.Skip(split + 1).ToArray());
                return;
            }
            var message = JObject.Parse(e.Data);
            List<Peer> targets;
            lock (sync)
            {
                targets = (bool?)message["isNotification"] == true
                    ? drivers.Where(driver => driver.App == this).ToList()
                    : drivers.Where(driver => driver.Tags.DriverId == (string)message["driverId"]).ToList();
            }
            targets.ForEach(driver => driver.SendText(e.Data));
        }

        protected override void OnClose(CloseEventArgs e)
        {
            List<Peer> dependants;
            lock (sync)
            {
                if (!apps.Contains(this))
                {
                    return;
                }
                dependants = drivers.Concat(streams).Where(peer => peer.App == this).ToList();
            }
            Console.WriteLine("[Info] App disconnected: " + Tags.Name + " (" + Tags.AppId + ")");
            dependants.ForEach(peer => peer.CloseWith(1001, "App disconnected"));
            remove(apps, this);
        }
    }

    public class DriverPeer : Peer
    {
        protected override void OnOpen()
        {
            readTags(true);
            lock (sync)
            {
                if (!findApp())
                {
                    return;
                }
                int cap = maxDrivers;
                if (drivers.Count(driver => category(driver) == category(this)) >= cap)
                {
                    CloseWith(4001, "Limit exceeded [Max " + cap + "]");
                    return;
                }
                Tags.DriverId = "d" + Interlocked.Increment(ref lastId);
                drivers.Add(this);
                SendText(new JObject { ["commandName"] = "connected", ["driverId"] = Tags.DriverId }.ToString(Formatting.None));
                pushList();
            }
            Console.WriteLine("[Info] " + Tags.DriverType + " driver " + Tags.DriverId + " connected to " + Tags.AppId);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JObject.Parse(e.Data);
            message["driverId"] = Tags.DriverId;
            App.SendText(message.ToString(Formatting.None));
        }

        protected override void OnClose(CloseEventArgs e)
        {
            remove(drivers, this);
        }
    }

    public class StreamPeer : Peer
    {
        protected override void OnOpen()
        {
            readTags(true);
            lock (sync)
            {
                if (findApp())
                {
                    Tags.DriverId = "l" + Interlocked.Increment(ref lastId);
                    streams.Add(this);
                }
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JObject.Parse(e.Data);
            message["driverId"] = Tags.DriverId;
            App.SendText(message.ToString(Formatting.None));
        }

        protected override void OnClose(CloseEventArgs e)
        {
            if (App != null && App.State == WebSocketState.Open)
            {
                App.SendText(new JObject { ["commandName"] = "liveUpdate", ["driverId"] = Tags.DriverId, ["running"] = false }.ToString(Formatting.None));
            }
            remove(streams, this);
        }
    }

    public class ControlPeer : Peer
    {
        protected override void OnOpen()
        {
            lock (sync)
            {
                controls.Add(this);
            }
            SendText(new JObject
            {
                ["commandName"] = "desktopHandshake",
                ["data"] = new JObject
                {
                    ["protocolVersion"] = 1, ["licenseType"] = licenseType, ["gameEngine"] = "ALL", ["noOfAppConnection"] = maxApps,
                    ["noOfDriverConnection"] = maxDrivers, ["noOfMCPDriverConnection"] = maxDrivers,
                    ["noOfCLIDriverConnection"] = maxDrivers, ["capabilityTags"] = new JArray(), ["productId"] = ""
                }
            }.ToString(Formatting.None));
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JObject.Parse(e.Data);
            var data = message["data"];
            Peer target = null;
            switch ((string)message["commandName"])
            {
                case "getConnectedApps":
                    lock (sync)
                    {
                        pushList(this);
                    }
                    break;
                case "getLicenseInfo":
                    SendText("{\"commandName\":\"getLicenseInfo\",\"data\":{\"productId\":\"\",\"licenseType\":\"" + licenseType + "\"}}");
                    break;
                case "changePort":
                    changePort((int)data["port"]);
                    break;
                case "disconnectApp":
                    lock (sync)
                    {
                        target = apps.FirstOrDefault(app => app.Tags.AppId == (string)data["appId"]);
                    }
                    break;
                case "disconnectDriver":
                    lock (sync)
                    {
                        target = drivers.FirstOrDefault(driver => driver.Tags.DriverId == (string)data["param1"]);
                    }
                    break;
                case "shutdown":
                    Console.WriteLine("[Info] Shutdown requested by the program.");
                    new Thread(() =>
                    {
                        listener.Stop();
                        Thread.Sleep(1000);
                        Environment.Exit(0);
                    }).Start();
                    break;
            }
            target?.CloseWith(4000, "Disconnected by the program");
        }

        private void changePort(int newPort)
        {
            var reply = new JObject { ["success"] = true, ["port"] = newPort };
            var old = listener;
            if (newPort != port)
            {
                try
                {
                    listener = listen(newPort);
                    port = newPort;
                }
                catch (Exception e)
                {
                    reply["success"] = false;
                    reply["port"] = port;
                    reply["message"] = "Cannot listen on port " + newPort + ": " + e.Message;
                }
            }
            SendText(new JObject { ["commandName"] = "changePort", ["data"] = reply }.ToString(Formatting.None));
            if (listener != old)
            {
                Console.WriteLine("[Info] Listening on port " + port + " now.");
                new Thread(() =>
                {
                    Thread.Sleep(300);
                    old.Stop();
                }).Start();
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            remove(controls, this);
        }
    }
}
