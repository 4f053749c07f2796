/*
 * Stand-in for the driver SDK's WebSocket connections to the server (format: top of stubs/Server/Program.cs):
 * BaseDriver (the connection), CommunicationHandler (commands to an app) and LiveUpdateDriver (frames).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace AltTester.AltTesterSDK.Driver.Communication
{
    public class BaseDriver
    {
        private readonly string path;
        private volatile bool connecting;

        protected WebSocket WsClient { get; private set; }

        public event EventHandler<string> OnMessageData;
        public event EventHandler<CloseEventArgs> OnCloseEvent;

        /// <summary>A ping round trip to the server.</summary>
        public bool IsAlive
        {
            get
            {
                var ws = WsClient;
                return ws != null && ws.IsAlive;
            }
        }

        public BaseDriver(string path)
        {
            this.path = path;
        }

        public void Connect(string host, int port, int connectTimeout, string appName, string platform, string platformVersion,
            string deviceInstanceId, string appId, string driverType, bool secureMode)
        {
            Close();
            // As a driver given a connect timeout does, it keeps trying to open the socket until the time is up.
            DateTime deadline = DateTime.UtcNow.AddSeconds(connectTimeout);
            string url = string.Format("{0}://{1}:{2}{3}?appName={4}&platform={5}&platformVersion={6}&deviceInstanceId={7}&appId={8}&driverType={9}",
                secureMode ? "wss" : "ws", host, port, path, Uri.EscapeDataString(appName ?? ""), Uri.EscapeDataString(platform ?? ""),
                Uri.EscapeDataString(platformVersion ?? ""), Uri.EscapeDataString(deviceInstanceId ?? ""), Uri.EscapeDataString(appId ?? ""),
                Uri.EscapeDataString(driverType ?? ""));
            while (!open(url, connectTimeout, secureMode, deadline))
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new ConnectionException("Could not connect to the test server at " + host + ":" + port + path);
                }
                Thread.Sleep(500);
            }
            OnConnected(connectTimeout);
        }

        // One try, bounded by the deadline: a handshake the server never answers counts as failed.
        private bool open(string url, int connectTimeout, bool secureMode, DateTime deadline)
        {
            var ws = new WebSocket(url);
            ws.Log.Output = (data, file) => { };
            ws.WaitTime = TimeSpan.FromSeconds(Math.Max(1, Math.Min(connectTimeout, 5)));
            if (secureMode)
            {
                ws.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
            ws.OnMessage += (sender, e) =>
            {
                if (e.IsText)
                {
                    OnText(e.Data);
                }
                else if (e.IsBinary)
                {
                    OnBinary(e.RawData);
                }
            };
            var settled = new ManualResetEventSlim();
            ws.OnClose += (sender, e) =>
            {
                settled.Set();
                if (ws == WsClient)
                {
                    OnClosed(e);
                }
            };
            bool opened = false;
            ws.OnOpen += (sender, e) =>
            {
                opened = true;
                settled.Set();
            };
            WsClient = ws;
            connecting = true;
            try
            {
                ws.ConnectAsync();
                settled.Wait(TimeSpan.FromSeconds(Math.Max(1, (deadline - DateTime.UtcNow).TotalSeconds)));
            }
            finally
            {
                connecting = false;
            }
            if (!opened)
            {
                WsClient = null;
            }
            return opened;
        }

        public void Close()
        {
            var ws = WsClient;
            if (ws != null && ws.ReadyState == WebSocketState.Open)
            {
                ws.Close();
            }
        }

        protected virtual void OnConnected(int connectTimeout) { }

        protected virtual void OnText(string data)
        {
            OnMessageData?.Invoke(this, data);
        }

        protected virtual void OnBinary(byte[] data) { }

        protected virtual void OnClosed(CloseEventArgs e)
        {
            if (!connecting)
            {
                OnCloseEvent?.Invoke(this, e);
            }
        }
    }

    /// <summary>
    /// The command connection of an AltDriver (/altws): sends commands to the app it named and waits
    /// for each answer by message id; notifications go to the listeners.
    /// </summary>
    public class CommunicationHandler : BaseDriver
    {
        private const string CLOSE_PREFIX = "Connection closed by AltTester(R) Server with reason: ";
        private readonly ConcurrentDictionary<string, BlockingCollection<JObject>> pending = new ConcurrentDictionary<string, BlockingCollection<JObject>>();
        private readonly ConcurrentDictionary<string, Action<JToken>> listeners = new ConcurrentDictionary<string, Action<JToken>>();
        private readonly ManualResetEventSlim accepted = new ManualResetEventSlim();
        private int lastMessageId;
        private volatile string closeMessage;

        public int CommandResponseTimeout = 60;

        public CommunicationHandler() : base("/altws") { }

        protected override void OnConnected(int connectTimeout)
        {
            if (!accepted.Wait(TimeSpan.FromSeconds(connectTimeout)) || closeMessage != null)
            {
                Close();
                throw new ConnectionException(closeMessage ?? "The test server did not accept the driver in time.");
            }
        }

        protected override void OnText(string data)
        {
            var message = JObject.Parse(data);
            string commandName = (string)message["commandName"];
            if (commandName == "connected")
            {
                accepted.Set();
            }
            else if ((bool?)message["isNotification"] == true)
            {
                if (listeners.TryGetValue(commandName, out var listener))
                {
                    listener(message["data"]);
                }
            }
            else if (message["messageId"] != null && pending.TryGetValue((string)message["messageId"], out var answer))
            {
                answer.Add(message);
            }
        }

        protected override void OnClosed(CloseEventArgs e)
        {
            // Code 4000: the server's own wording (e.g. no such app); other reasons get the usual prefix.
            closeMessage = e.Code == 4000 ? e.Reason : CLOSE_PREFIX + (string.IsNullOrEmpty(e.Reason) ? "Driver disconnected" : e.Reason) + ".";
            accepted.Set();
            foreach (var answer in pending.Values)
            {
                answer.Add(null);
            }
            base.OnClosed(e);
        }

        internal AltObject Adopt(AltObject altObject)
        {
            if (altObject != null)
            {
                altObject.Handler = this;
            }
            return altObject;
        }

        /// <summary>Sends one command and returns its data, or throws the exception the app named.</summary>
        public JToken Send(string commandName, AltObject altObject = null, object parameters = null)
        {
            if (closeMessage != null)
            {
                throw new AltException("Driver disconnected");
            }
            string messageId = Interlocked.Increment(ref lastMessageId).ToString();
            var command = parameters == null ? new JObject() : JObject.FromObject(parameters);
            command["messageId"] = messageId;
            command["commandName"] = commandName;
            if (altObject != null)
            {
                command["altObject"] = JObject.FromObject(altObject);
            }
            var answer = new BlockingCollection<JObject>(1);
            pending[messageId] = answer;
            try
            {
                WsClient.Send(command.ToString(Formatting.None));
                if (!answer.TryTake(out JObject response, TimeSpan.FromSeconds(CommandResponseTimeout)))
                {
                    throw new CommandResponseTimeoutException("No answer to " + commandName + " within " + CommandResponseTimeout + " s.");
                }
                if (response == null)
                {
                    throw new AltException("Driver disconnected");
                }
                var error = response["error"] as JObject;
                if (error != null)
                {
                    var type = Type.GetType("AltTester.AltTesterSDK.Driver." + (string)error["type"]) ?? typeof(AltException);
                    throw (Exception)Activator.CreateInstance(type, (string)error["message"]);
                }
                return response["data"];
            }
            finally
            {
                pending.TryRemove(messageId, out _);
            }
        }

        public void AddListener(string notification, Action<JToken> listener)
        {
            listeners[notification] = listener;
        }

        public void RemoveListener(string notification)
        {
            listeners.TryRemove(notification, out _);
        }
    }

    /// <summary>Streams the app's screen as binary image frames while running.</summary>
    public class LiveUpdateDriver : BaseDriver
    {
        private int frameRate = 24;
        private int quality = 25;

        public bool IsRunning { get; private set; }

        public event EventHandler<byte[]> OnMessage;

        public LiveUpdateDriver(string path) : base(path) { }

        public void Start()
        {
            IsRunning = true;
            sendState();
        }

        public void Stop()
        {
            IsRunning = false;
            sendState();
        }

        public void UpdateFrameRate(int frameRate)
        {
            this.frameRate = frameRate;
            sendState();
        }

        public void UpdateQuality(int quality)
        {
            this.quality = quality;
            sendState();
        }

        private void sendState()
        {
            var ws = WsClient;
            if (ws != null && ws.ReadyState == WebSocketState.Open)
            {
                ws.Send(JsonConvert.SerializeObject(new { commandName = "liveUpdate", running = IsRunning, frameRate, quality }));
            }
        }

        protected override void OnBinary(byte[] data)
        {
            OnMessage?.Invoke(this, data);
        }

        protected override void OnClosed(CloseEventArgs e)
        {
            IsRunning = false;
            base.OnClosed(e);
        }
    }
}
