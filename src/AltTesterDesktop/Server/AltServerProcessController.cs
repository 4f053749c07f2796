/*
 * Launches the bundled server executable as a child process with redirected stdin, stdout and
 * stderr, builds its command line from the caller's settings, and turns its output into a startup
 * result. StartAsync creates a TaskCompletionSource that is completed by whichever comes first: a
 * structured status line on stdout, an exit of the process, or a Stop call. A 30-second delay
 * bounds the wait. Every output line is also logged and passed to the serving-state parser, which
 * keeps lastStopReason current. RequestStop and Stop share a lock and the stopRequested flag, so
 * the Exited event only reports exits that nobody asked for.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using AltTesterDesktop.Utils;
using Assets.Scripts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AltTesterDesktop.Server
{
    /// <summary>
    /// Launches and manages the AltServer.Console process & parses the structured stdout status lines
    /// announcing startup success or failure.
    /// </summary>
    public class AltServerProcessController
    {
        /// <summary>
        /// Stdout lines that begin with this text, including the trailing space, carry a JSON
        /// status object after it; the prefix length is cut off before parsing.
        /// </summary>
        private const string STATUS_PREFIX = "ALTSERVER_STATUS ";
        private const string SERVER_FOLDER_NAME = "Server";
        /// <summary>
        /// Upper bound on how long StartAsync waits for a status line; when it expires, StartAsync
        /// returns TIMEOUT without touching the process.
        /// </summary>
        private const int STARTUP_TIMEOUT_MS = 30000;
        /// <summary>
        /// How long Stop waits after closing stdin before it kills the process.
        /// </summary>
        private const int STOP_TIMEOUT_MS = 5000;

        /// <summary>Absolute path of the bundled AltServer.Console directory.</summary>
        public static string GetServerFolderPath()
        {
            // Depends on the controller singleton already holding its settings; Path.Combine
            // throws if the tests path is null.
            var testsPath = AltTesterDesktopController.Instance.SettingsData.TestsPath;
            return System.IO.Path.Combine(testsPath, SERVER_FOLDER_NAME);
        }

        /// <summary>
        /// False before the first start and after Stop, because Stop sets process to null.
        /// HasExited is read live, so this also turns false as soon as the child exits without
        /// Stop.
        /// </summary>
        public bool IsRunning => process != null && !process.HasExited;
        /// <summary>
        /// Set only from a 'started' status line, so it keeps its last value across restarts until
        /// the next started line arrives.
        /// </summary>
        public bool IsSecure { get; private set; }

        /// <summary>Whether a stop was requested. Any exit not requested this way is an unexpected one.</summary>
        public bool StopRequested => stopRequested;

        /// <summary>
        /// Raised with the exit code, or -1 when the code cannot be read, and only for exits that
        /// happen while stopRequested is false.
        /// </summary>
        public event Action<int> Exited;

        private Process process;
        /// <summary>
        /// Completed at most once per start through TrySetResult: the first of status line, process
        /// exit or Stop wins, and later attempts are ignored.
        /// </summary>
        private TaskCompletionSource<ServerStartResult> startupTcs;
        /// <summary>
        /// Fallback port reported when the started status omits its own port.
        /// </summary>
        private int requestedPort;
        /// <summary>
        /// Serialises RequestStop and Stop, so a second caller cannot use or dispose the process
        /// while the first is still closing it.
        /// </summary>
        private readonly object stopLock = new object();

        /// <summary>
        /// Ask AltServer.Console to exit by cutting its stdin (graceful exit, cleans the PID file and releases the port).
        /// </summary>
        public void RequestStop()
        {
            lock (stopLock)
            {
                if (process == null)
                {
                    return;
                }

                // Set before stdin is closed, so the Exited handler, which may run as soon as the
                // child exits, already sees the exit as requested and does not raise Exited.
                stopRequested = true;

                try
                {
                    // AltServer.Console runs until its stdin reaches EOF, so cutting the pipe shuts it
                    // down gracefully: runs its cleanup (removes the PID file and releases the port).
                    if (process.HasExited == false)
                    {
                        // Unlike Stop, this does not wait, kill or dispose; the process field
                        // stays set, so IsRunning keeps reporting the child until it actually
                        // exits.
                        process.StandardInput.Close();
                    }
                }
                catch (Exception e)
                {
                    LogsUtils.Log(LogType.Warning, $"Error signalling AltServer.Console to stop: {e.Message}");
                }
            }
        }

        /// <summary>Stop AltServer.Console process, gracefully with a kill fallback.</summary>
        public void Stop()
        {
            lock (stopLock)
            {
                if (process == null)
                {
                    return;
                }

                stopRequested = true;
                // Completes a still-pending StartAsync with STOPPED so its await returns at once;
                // if startup has already resolved, TrySetResult does nothing.
                startupTcs?.TrySetResult(new ServerStartResult { Success = false, Code = "STOPPED",
                    Message = "AltServer.Console was stopped before it finished starting." });

                try
                {
                    if (process.HasExited == false)
                    {
                        // Graceful path first: closing stdin lets the child run its own cleanup,
                        // and the process is killed only if it has not exited after
                        // STOP_TIMEOUT_MS.
                        process.StandardInput.Close();
                        if (process.WaitForExit(STOP_TIMEOUT_MS) == false)
                        {
                            LogsUtils.Log(LogType.Warning, "AltServer.Console did not exit gracefully in time; killing it.");
                            process.Kill();
                        }
                    }
                }
                catch (Exception e)
                {
                    LogsUtils.Log(LogType.Warning, $"Error stopping AltServer.Console: {e.Message}");
                }
                finally
                {
                    // Disposed and cleared even when closing or killing threw. A later StartAsync
                    // therefore always creates a fresh Process, and the old one's Exited handler
                    // sees sender != process and returns.
                    process.Dispose();
                    process = null;
                }
            }
        }

        /// <summary>
        /// Start AltServer.Console and wait for its structured status to confirm starting up was successful or not.
        /// </summary>
        public async Task<ServerStartResult> StartAsync(string licenseKey, int port, bool secure, string certificatePath,
            string certificatePassword, string trackingInstanceId, bool trackingEnabled)
        {
            if (IsRunning)
            {
                // A previous instance that is still running is stopped synchronously first, which
                // can block for up to STOP_TIMEOUT_MS.
                Stop();
            }

            // Per-start state is reset before anything can fail, so an early SERVER_NOT_FOUND
            // return still leaves stopRequested false and no stale stop reason.
            requestedPort = port;
            stopRequested = false;
            lastStopReason = null;
            var executablePath = ResolveExecutablePath();
            // ResolveExecutablePath returns null on unsupported platforms, and that case is
            // reported with the same SERVER_NOT_FOUND code as a missing file.
            if (string.IsNullOrEmpty(executablePath) || System.IO.File.Exists(executablePath) == false)
            {
                return new ServerStartResult
                {
                    Success = false,
                    Code = "SERVER_NOT_FOUND",
                    Message = $"AltServer.Console executable not found at '{executablePath}'."
                };
            }

            // Created before the process, so the output and exit handlers, which read this field,
            // complete the task of the current start.
            startupTcs = new TaskCompletionSource<ServerStartResult>();

            // All three streams are redirected: stdout is parsed for status, stderr is logged, and
            // stdin is held open because closing it is the stop signal. UseShellExecute must be
            // false for redirection to work.
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = BuildArguments(licenseKey, port, secure, certificatePath, certificatePassword,
                    trackingInstanceId, trackingEnabled),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // EnableRaisingEvents must be true for the Exited handler below to fire.
            process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            process.OutputDataReceived += onOutputDataReceived;
            process.ErrorDataReceived += (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.Data) == false)
                {
                    // Serilog writes every record to stderr; keep the record's own severity and show the
                    // remaining lines as warnings rather than showing the whole stream as errors in Unity.
                    var logType = mapServerLogType(e.Data);
                    // Example: a stderr line containing [Error] is logged as an error, one
                    // containing [Warn] as a warning, and a plain informational line is raised
                    // from Log to Warning.
                    LogsUtils.Log(logType == LogType.Log ? LogType.Warning : logType, $"[AltTester® Server] {e.Data}");
                }
            };
            process.Exited += (sender, e) =>
            {
                // Ignore exits of processes that were already replaced (e.g. after a restart).
                if (sender != process)
                {
                    return;
                }

                int exitCode;
                try
                {
                    // ExitCode can throw when the exit details are unavailable; -1 is used instead
                    // and maps to PROCESS_EXITED.
                    exitCode = ((Process)sender).ExitCode;
                }
                catch (Exception)
                {
                    exitCode = -1;
                }

                // Exits that follow RequestStop or Stop are not reported to subscribers; any other
                // exit is, including one that happens long after a successful start.
                if (stopRequested == false)
                {
                    Exited?.Invoke(exitCode);
                }

                // If startup is still pending, this resolves it as a failure whose code comes from
                // the exit code, e.g. exit 12 becomes PORT_IN_USE. After a successful start the
                // task is already complete and this does nothing.
                startupTcs?.TrySetResult(new ServerStartResult
                {
                    Success = false,
                    Code = MapExitCode(exitCode),
                    Message = $"AltServer.Console exited (code {exitCode}) before reporting a status."
                });
            };

            try
            {
                // Handlers are attached before Start so that no early output or exit is missed.
                process.Start();
            }
            catch (Exception e)
            {
                // The unstarted process is dropped, so IsRunning and a later start don't read it.
                process.Dispose();
                process = null;
                return new ServerStartResult { Success = false, Code = "SPAWN_FAILED", Message = e.Message };
            }

            // Asynchronous line reading can only begin after Start; from here on, each line
            // arrives through the data-received handlers.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var timeout = Task.Delay(STARTUP_TIMEOUT_MS);
            // Whichever task finishes first wins; on timeout the child process is left as it is.
            if (await Task.WhenAny(startupTcs.Task, timeout) != startupTcs.Task)
            {
                return new ServerStartResult
                {
                    Success = false, Code = "TIMEOUT",
                    Message = "AltServer.Console did not report a status within the startup timeout."
                };
            }

            // The task is already complete here, so awaiting it just returns its result.
            return await startupTcs.Task;
        }

        /// <summary>
        /// Classify an AltServer.Console stdout/stderr line into the matching Unity log type, keyed off the
        /// severity Serilog prints inside the line.
        /// </summary>
        private static LogType mapServerLogType(string line)
        {
            // Plain case-sensitive substring checks in which the first matching rule wins, so a
            // line containing both [Error] and [Warn] counts as an error.
            if (line.Contains("[Error]") || line.Contains("[Fatal]"))
            {
                return LogType.Error;
            }

            if (line.Contains("[Warn]"))
            {
                return LogType.Warning;
            }

            return LogType.Log;
        }

        /// <summary>
        /// Resolve the AltServer.Console executable for the current platform, relative to the configured tests path.
        /// </summary>
        public static string ResolveExecutablePath()
        {
            string fileName;
            // Windows uses the .exe name and macOS and Linux the bare name; any other platform
            // gets null, which StartAsync treats as not found.
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                    fileName = "AltTesterServer.exe";
                    break;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.LinuxEditor:
                case RuntimePlatform.LinuxPlayer:
                    fileName = "AltTesterServer";
                    break;
                default:
                    return null;
            }

            return System.IO.Path.Combine(GetServerFolderPath(), fileName);
        }

        /// <summary>Parse one stdout line; react only to the structured status lines.</summary>
        private void onOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            // Every non-empty stdout line is logged and checked for serving stop or resume before
            // the status check, so ordinary log lines also update LastStopReason.
            var logType = mapServerLogType(e.Data);
            LogsUtils.Log(logType, $"[AltTester® Server] {e.Data}");
            trackServingState(e.Data);

            if (e.Data.StartsWith(STATUS_PREFIX) == false)
            {
                return;
            }

            try
            {
                // Everything after the prefix must be a single JSON object. A malformed one is
                // only logged as a warning and leaves startup pending until exit, Stop or timeout.
                var json = JObject.Parse(e.Data.Substring(STATUS_PREFIX.Length));
                var eventName = json["event"]?.Value<string>();

                if (eventName == "started")
                {
                    // Missing fields fall back to defaults: the port to the requested one, the
                    // four connection counts to 1, capability tags to an empty array, product id
                    // to 0 and secure to false.
                    IsSecure = json["isSecure"]?.Value<bool>() ?? false;
                    startupTcs?.TrySetResult(new ServerStartResult
                    {
                        Success = true,
                        Port = json["port"]?.Value<int>() ?? requestedPort,
                        IsSecure = IsSecure,
                        LicenseType = json["licenseType"]?.Value<string>(),
                        GameEngine = json["gameEngine"]?.Value<string>(),
                        NoOfAppConnection = json["noOfAppConnection"]?.Value<int>() ?? 1,
                        NoOfDriverConnection = json["noOfDriverConnection"]?.Value<int>() ?? 1,
                        NoOfMCPDriverConnection = json["noOfMCPDriverConnection"]?.Value<int>() ?? 1,
                        NoOfCLIDriverConnection = json["noOfCLIDriverConnection"]?.Value<int>() ?? 1,
                        CapabilityTags = json["capabilityTags"]?.ToObject<string[]>() ?? new string[0],
                        ProductId = json["productId"]?.Value<int>() ?? 0
                    });
                }
                else if (eventName == "failed")
                {
                    // A failed event resolves startup with the server's code and message, or with
                    // UNKNOWN and a generic message when they are absent; events other than
                    // started and failed are ignored.
                    startupTcs?.TrySetResult(new ServerStartResult
                    {
                        Success = false,
                        Code = json["code"]?.Value<string>() ?? "UNKNOWN",
                        Message = json["message"]?.Value<string>() ?? "Unknown server error."
                    });
                }
            }
            catch (Exception parseEx)
            {
                LogsUtils.Log(LogType.Warning, $"Failed to parse AltServer status line: {parseEx.Message}");
            }
        }

        /// <summary>
        /// Last server-side reason for a serving stop (product id mismatch, server blocked, registration
        /// rejected), or null when serving is running normally.
        /// </summary>
        public string LastStopReason => lastStopReason;

        /// <summary>Track AltServer's serving <c>stop/resume</c> log lines so the UI can show the suspended state.</summary>
        private void trackServingState(string line)
        {
            // A resume line clears the reason and returns early; a stop line that states no reason
            // also sets it to null.
            if (AltServerServingStateParser.IsResumedLine(line))
            {
                lastStopReason = null;
                return;
            }

            if (AltServerServingStateParser.TryGetStopReason(line, out var reason))
            {
                lastStopReason = reason;
            }
        }

        /// <summary>
        /// Marked volatile because they are shared between the caller's thread and the process
        /// output and exit callbacks.
        /// </summary>
        private volatile bool stopRequested;
        private volatile string lastStopReason;

        private static string MapExitCode(int exitCode)
        {
            // Only consulted for exits during startup; unlisted codes, including -1, become
            // PROCESS_EXITED.
            switch (exitCode)
            {
                case 0: return "CLEAN_SHUTDOWN";
                case 10: return "LICENSE_FAILED";
                case 11: return "NO_INTERNET";
                case 12: return "PORT_IN_USE";
                case 13: return "BAD_CERTIFICATE";
                default: return "PROCESS_EXITED";
            }
        }

        private static string quoteArg(string value)
        {
            // Wraps the value in double quotes and backslash-escapes embedded quotes, and null
            // becomes an empty quoted argument. Example: my"key becomes "my\"key".
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Build the AltServer.Console CLI arguments from the current desktop settings.
        /// </summary>
        private static string BuildArguments(string licenseKey, int port, bool secure, string certificatePath,
            string certificatePassword, string trackingInstanceId, bool trackingEnabled)
        {
            var args = new StringBuilder();
            // Example: key K, port 13000, secure mode with no certificate and tracking off gives
            // --license-key "K" --port 13000 --no-interactive --desktop-launch --secure
            // --tracking-instance-id "id" --tracking-enabled false.
            args.Append($"--license-key {quoteArg(licenseKey)} ");
            args.Append($"--port {port} ");
            args.Append("--no-interactive --desktop-launch");
            // Certificate path and password are sent only in secure mode, each only when
            // non-empty; the two tracking flags are always sent.
            if (secure)
            {
                args.Append(" --secure");
                if (string.IsNullOrEmpty(certificatePath) == false)
                {
                    args.Append($" --cert-path {quoteArg(certificatePath)}");
                }

                if (string.IsNullOrEmpty(certificatePassword) == false)
                {
                    args.Append($" --cert-password {quoteArg(certificatePassword)}");
                }
            }

            args.Append($" --tracking-instance-id {quoteArg(trackingInstanceId)}");
            args.Append($" --tracking-enabled {(trackingEnabled ? "true" : "false")}");

            return args.ToString();
        }
    }
}
