/*
 * Stand-in for Unity's player: Application (with the host API Run/RunFrames/Execute/Reset), the player loop and
 * its main-thread SynchronizationContext, Time, Screen, SystemInfo, QualitySettings, Input, PlayerPrefs, Debug
 * and GUIUtility - each telling the truth about this machine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        static readonly Dictionary<LogType, StackTraceLogType> traces = new Dictionary<LogType, StackTraceLogType>();
        static volatile bool quitRequested, quitDone;
        static Thread main;
        static readonly MainThreadContext context = new MainThreadContext();

        public static string version
        {
            get
            {
                var v = Product.GetName().Version;
                return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
            }
        }

        public static string productName => Product.GetName().Name;
        /// <summary>
        /// Unity's Linux player puts the company name between unity3d and the product name, and
        /// Unity uses other folders on other platforms; this stub builds the path from HOME on
        /// every platform, with "" when HOME is unset.
        /// </summary>
        public static string persistentDataPath => Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".config", "unity3d", productName);
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        internal static Assembly Product =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AltTesterDesktop") ??
            Assembly.GetEntryAssembly() ?? typeof(Application).Assembly;

        /// <summary>
        /// This stub only prints the URL, while Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Out.Line("open: " + url);

        public static void Quit() => quitRequested = true;

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType)
        {
            lock (traces) traces[logType] = stackTraceType;
        }

        internal static StackTraceLogType TraceFor(LogType t)
        {
            lock (traces) return traces.TryGetValue(t, out var s) ? s : StackTraceLogType.ScriptOnly;
        }

        internal static void RaiseLog(string condition, string stack, LogType type)
        {
            try
            {
                logMessageReceivedThreaded?.Invoke(condition, stack, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("log handler failed: " + e);
            }
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        // Host: loads the scene and runs the player loop on this thread with the console until Quit or end of input.
        public static void Run()
        {
            Enter();
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string l;
                while ((l = Console.In.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            var clock = Stopwatch.StartNew();
            double next = 0;
            while (!quitDone)
            {
                if (Scene.loaded && Time.realtimeSinceStartup >= Host.waitUntil)
                {
                    if (lines.TryTake(out var line))
                    {
                        Out.Line("> " + line);
                        Host.Command(line, false);
                    }
                    else if (lines.IsCompleted) Quit();
                }
                Frame();
                next += 1.0 / FrameRate;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                else next = clock.Elapsed.TotalSeconds;
            }
        }

        internal static int FrameRate => targetFrameRate > 0 ? targetFrameRate : 60;

        // Host (tests): loads the scene if needed and runs n frames on this thread.
        public static void RunFrames(int n)
        {
            Enter();
            for (int i = 0; i < n && !quitDone; i++) Frame();
        }

        // Host: runs one console command as if typed; `wait` runs frames.
        public static void Execute(string line)
        {
            Enter();
            if (!Scene.loaded) Frame();
            Host.Command(line, true);
            if (quitRequested && !quitDone) Frame();
        }

        // Host (tests): discards the scene and every static state of the engine, re-reads PlayerPrefs.
        public static void Reset()
        {
            Scene.ResetStatics();
            Routines.ResetStatics();
            GameObject.ResetStatics();
            ScriptableObject.ResetStatics();
            Input.ResetStatics();
            Host.ResetStatics();
            Time.ResetStatics();
            PlayerPrefs.Load();
            context.Clear();
            logMessageReceivedThreaded = null;
            quitting = null;
            quitRequested = quitDone = false;
            targetFrameRate = -1;
            lock (traces) traces.Clear();
        }

        static void Enter()
        {
            main = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        internal static bool OnMain => Thread.CurrentThread == main;
        internal static bool Done => quitDone;

        internal static void Frame()
        {
            if (quitDone) return;
            if (!Scene.loaded) Scene.Load();
            Time.Tick();
            Input.BeginFrame();
            context.Drain();
            Scene.Starts();
            Scene.Updates();
            Routines.RunInvokes();
            Routines.Run(false);
            Routines.Run(true);
            Scene.EndOfFrameDestroys();
            if (quitRequested)
            {
                quitDone = true;
                Scene.Shutdown();
                PlayerPrefs.Save();
            }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (queue) queue.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnMain)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Drain()
            {
                int n;
                lock (queue) n = queue.Count;
                for (; n > 0; n--)
                {
                    (SendOrPostCallback d, object s) item;
                    lock (queue) item = queue.Dequeue();
                    try
                    {
                        item.d(item.s);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }

            internal void Clear()
            {
                lock (queue) queue.Clear();
            }
        }
    }

    static class Out
    {
        static readonly object gate = new object();

        internal static void Line(string s)
        {
            lock (gate)
                try
                {
                    Console.Out.WriteLine(s);
                    Console.Out.Flush();
                }
                catch (IOException)
                {
                    // Nobody reads the console any more; the player keeps running.
                }
        }
    }

    public static class Time
    {
        /// <summary>
        /// The stopwatch starts when the Time class is initialised, not when the application starts
        /// as in Unity, and Reset leaves it running.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double last;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Tick()
        {
            double now = clock.Elapsed.TotalSeconds;
            deltaTime = frameCount == 0 ? 1f / Application.FrameRate : (float)Math.Min(now - last, 1.0 / 3);
            last = now;
            time += deltaTime;
            frameCount++;
        }

        internal static void ResetStatics()
        {
            time = deltaTime = 0;
            frameCount = 0;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed values in this stub, and no real window or display is read, whereas
        /// Unity reports the current screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// This stub stores the value but FrameRate and Run ignore it, and frame pacing follows
        /// targetFrameRate alone, while in Unity a vSyncCount above 0 makes targetFrameRate
        /// ignored.
        /// </summary>
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        public static OperatingSystemFamily operatingSystemFamily =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OperatingSystemFamily.Windows :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Linux;

        // The machine id of this host (as systemd keeps it), else a hash of the host name.
        public static string deviceUniqueIdentifier
        {
            get
            {
                foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (File.Exists(f) && File.ReadAllText(f).Trim() is var id && id.Length > 0) return id;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)).Select(b => b.ToString("x2")));
            }
        }
    }

    public static class GUIUtility
    {
        static string buffer = "";

        public static string systemCopyBuffer
        {
            get => buffer;
            set
            {
                // This stub keeps the text in this field and prints it, and never touches the
                // system clipboard, unlike Unity, which reads and writes the system clipboard.
                buffer = value ?? "";
                Out.Line("clipboard: " + buffer);
            }
        }
    }

    // Keys and mouse are fed by the console; edge states hold for the whole frame in which they are applied.
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly List<List<Action>> batches = new List<List<Action>>();
        static Vector2 scroll, nextScroll;

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta => scroll;
        public static bool anyKeyDown => down.Count > 0;
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        internal static void Schedule(int frame, Action a)
        {
            while (batches.Count <= frame) batches.Add(new List<Action>());
            batches[frame].Add(a);
        }

        internal static void Key(KeyCode k, bool isDown, int frame) => Schedule(frame, () =>
        {
            if (isDown && held.Add(k)) down.Add(k);
            else if (!isDown && held.Remove(k)) up.Add(k);
        });

        internal static void Scroll(float d) => Schedule(0, () => nextScroll.y += d);

        internal static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            nextScroll = Vector2.zero;
            if (batches.Count > 0)
            {
                var now = batches[0];
                batches.RemoveAt(0);
                foreach (var a in now) a();
            }
            scroll = nextScroll;
        }

        internal static void ResetStatics()
        {
            held.Clear();
            down.Clear();
            up.Clear();
            batches.Clear();
            scroll = Vector2.zero;
            mousePosition = Vector3.zero;
        }
    }

    // Kept in $HOME/.config/unity3d/<product>/prefs, one `type<TAB>key<TAB>value` a line, written on every change.
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, object> data;
        static string file;

        static Dictionary<string, object> D
        {
            get
            {
                if (data == null) Load();
                return data;
            }
        }

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);

        public static bool HasKey(string key)
        {
            lock (gate) return D.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
                if (D.Remove(key)) Save();
        }

        static T Get<T>(string key, T def)
        {
            lock (gate) return D.TryGetValue(key, out var v) && v is T t ? t : def;
        }

        static void Set(string key, object value)
        {
            lock (gate)
            {
                D[key] = value;
                // This stub rewrites the whole file on every change, whereas Unity keeps changes
                // in memory until Save is called or the application quits.
                Save();
            }
        }

        internal static void Load()
        {
            lock (gate)
            {
                file = Path.Combine(Application.persistentDataPath, "prefs");
                data = new Dictionary<string, object>();
                if (!File.Exists(file)) return;
                foreach (var line in File.ReadAllLines(file))
                {
                    var p = line.Split('\t');
                    if (p.Length != 3) continue;
                    string k = Unescape(p[1]), v = Unescape(p[2]);
                    if (p[0] == "i" && int.TryParse(v, out var i)) data[k] = i;
                    else if (p[0] == "f" && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f)) data[k] = f;
                    else if (p[0] == "s") data[k] = v;
                }
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                if (data == null) return;
                var sb = new StringBuilder();
                foreach (var kv in data)
                {
                    string type = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                    string v = kv.Value is float f ? f.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : kv.Value.ToString();
                    sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(v)).Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file + ".tmp", sb.ToString());
                if (File.Exists(file)) File.Delete(file);
                File.Move(file + ".tmp", file);
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }

    // Thread-safe: prints `[Level] message` and raises logMessageReceivedThreaded on the logging thread.
    public static class Debug
    {
        // A development build: the program was built without optimisation (the Debug configuration).
        public static bool isDebugBuild =>
            Application.Product.GetCustomAttribute<System.Diagnostics.DebuggableAttribute>()?.IsJITOptimizerDisabled == true;
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogException(Exception exception) =>
            Write(LogType.Exception, $"{exception.GetType().FullName}: {exception.Message}", exception.StackTrace ?? "");

        static void Write(LogType type, object message, string stack = null)
        {
            string text = message?.ToString() ?? "Null";
            string label = type == LogType.Log ? "Log" : type == LogType.Warning ? "Warning" : type == LogType.Exception ? "Exception" : "Error";
            Out.Line($"[{label}] {text}");
            if (stack == null)
                stack = Application.TraceFor(type) == StackTraceLogType.None ? "" : new StackTrace(2, false).ToString();
            Application.RaiseLog(text, stack, type);
        }
    }
}
