/*
 * Installs the test server from the vendor's website into <TestsPath>/Server: the latest
 * published version, the installed one (kept in a version file beside the server), and the
 * download, unpacked in place with its launcher made executable. InstallZipAsync and
 * MakeExecutable are shared with CLIInstaller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AltTesterDesktop.Networking;
using Newtonsoft.Json.Linq;
using Debug = UnityEngine.Debug;

namespace AltTesterDesktop.Server
{
    public static class AltServerInstaller
    {
        private static readonly string SERVER_URL = NetworkController.ALTTESTERDOTCOM + "/app/uploads/AltTester/server/";
        private const string VERSION_FILE = "version.txt";
        public const string NO_CONNECTION_ERROR =
            "Couldn't reach the vendor's website. Check your internet connection and try again.";

        public static string GetServerFolderPath()
        {
            return AltServerProcessController.GetServerFolderPath();
        }

        public static bool IsServerDownloaded()
        {
            string executablePath = AltServerProcessController.ResolveExecutablePath();
            return executablePath != null && File.Exists(executablePath);
        }

        /// <summary>The latest published version, or null when the website can't tell.</summary>
        public static async Task<string> FetchLatestVersionAsync()
        {
            try
            {
                using (HttpResponseMessage response = await NetworkController.Get(SERVER_URL + "latest.json").ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return (string)JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["version"];
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Couldn't get the latest test server version: {e.Message}");
                return null;
            }
        }

        public static string GetInstalledVersion()
        {
            string versionFile = Path.Combine(GetServerFolderPath(), VERSION_FILE);
            return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : null;
        }

        /// <summary>An unknown latest version counts as current, an unknown installed one as outdated.</summary>
        public static bool IsInstalledVersionCurrent(string current, string latest)
        {
            if (string.IsNullOrEmpty(latest))
            {
                return true;
            }
            if (string.IsNullOrEmpty(current))
            {
                return false;
            }
            return Version.TryParse(current, out Version installed) && Version.TryParse(latest, out Version published)
                ? installed >= published
                : current == latest;
        }

        public static async Task<(bool success, string errorMessage)> DownloadAndInstallAsync()
        {
            string serverFolder = GetServerFolderPath();
            try
            {
                string version = await FetchLatestVersionAsync().ConfigureAwait(false);
                if (version == null)
                {
                    return (false, NO_CONNECTION_ERROR);
                }
                string error = await InstallZipAsync(SERVER_URL + "AltTesterServer_" + PlatformName() + ".zip",
                    serverFolder, "AltTesterServer").ConfigureAwait(false);
                if (error != null)
                {
                    return (false, "The test server download failed: " + error);
                }
                File.WriteAllText(Path.Combine(serverFolder, VERSION_FILE), version);
                return (true, null);
            }
            catch (Exception e) when (IsNoConnection(e))
            {
                return (false, NO_CONNECTION_ERROR);
            }
        }

        /// <summary>
        /// True for failures to reach the website at all (name lookup, refused or dropped connection,
        /// timeout), false for answers such as 404.
        /// </summary>
        public static bool IsNoConnection(Exception exception)
        {
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (e is SocketException || e is TaskCanceledException
                    || (e is WebException web && web.Status != WebExceptionStatus.ProtocolError))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Downloads a zip and unpacks it into a fresh folder, whose launcher is made executable;
        /// returns the HTTP error, or null on success.
        /// </summary>
        internal static async Task<string> InstallZipAsync(string url, string folder, string launcher)
        {
            string zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                using (HttpResponseMessage response = await NetworkController.Get(url).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
                    }
                    File.WriteAllBytes(zipPath, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                }
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                ZipFile.ExtractToDirectory(zipPath, folder);
                MakeExecutable(Path.Combine(folder, launcher));
                return null;
            }
            finally
            {
                File.Delete(zipPath);
            }
        }

        /// <summary>Zip files keep no Unix file mode, so a launcher needs chmod after unpacking.</summary>
        internal static void MakeExecutable(string path)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || !File.Exists(path))
            {
                return;
            }
            using (Process chmod = Process.Start(new ProcessStartInfo("chmod", $"+x \"{path}\"") { UseShellExecute = false }))
            {
                chmod.WaitForExit();
            }
        }

        internal static string PlatformName()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" : "Linux";
        }
    }
}
