/*
 * Installs the CLI, the vendor's command-line program, from the vendor's website into
 * ~/.alttester/CLI and puts that folder on the user's PATH. The installed version is what the CLI
 * itself prints for --version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AltTesterDesktop.Networking;
using AltTesterDesktop.Server;

public class CLIInstaller
{
    private static readonly bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private readonly CLIConfiguration configuration;

    public CLIInstaller(CLIConfiguration configuration)
    {
        this.configuration = configuration;
    }

    private static string cliFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alttester", "CLI");

    private static string cliFile => Path.Combine(cliFolder, isWindows ? "alttester.exe" : "alttester");

    public bool IsCLIDownloaded()
    {
        return File.Exists(cliFile);
    }

    public bool IsCLILatestVersion()
    {
        return AltServerInstaller.IsInstalledVersionCurrent(GetCLIVersion(), configuration.Version);
    }

    /// <summary>The install folder, or null while the CLI is not installed.</summary>
    public string GetCLIPath()
    {
        return IsCLIDownloaded() ? cliFolder : null;
    }

    /// <summary>The last word of what the CLI prints for --version, or null.</summary>
    public string GetCLIVersion()
    {
        if (!IsCLIDownloaded())
        {
            return null;
        }
        try
        {
            var startInfo = new ProcessStartInfo(cliFile, "--version")
            {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
            };
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output.Length == 0 ? null : output.Substring(output.LastIndexOf(' ') + 1);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<(string successMessage, string error)> DownloadAndInstallAsync()
    {
        string url = NetworkController.ALTTESTERDOTCOM + CLIConfiguration.CLI_URL_PATH + "alttester_"
            + AltServerInstaller.PlatformName() + ".zip";
        string error = await AltServerInstaller.InstallZipAsync(url, cliFolder, Path.GetFileName(cliFile)).ConfigureAwait(false);
        if (error != null)
        {
            return (null, "The CLI download failed: " + error);
        }
        addToPath();
        return ($"CLI {GetCLIVersion()} installed at {cliFolder}.", null);
    }

    public static string DescribeFailure(Exception exception)
    {
        return AltServerInstaller.IsNoConnection(exception)
            ? AltServerInstaller.NO_CONNECTION_ERROR
            : exception.Message;
    }

    /// <summary>
    /// Windows: the user's PATH variable; elsewhere a line in the shell's start file that new
    /// terminals read (~/.zshrc on macOS, ~/.bashrc otherwise).
    /// </summary>
    private static void addToPath()
    {
        if (isWindows)
        {
            string path = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
            if (!path.Contains(cliFolder))
            {
                Environment.SetEnvironmentVariable("PATH", path.TrimEnd(';') + ";" + cliFolder, EnvironmentVariableTarget.User);
            }
            return;
        }
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string startFile = Path.Combine(home, RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? ".zshrc" : ".bashrc");
        string line = $"export PATH=\"$PATH:{cliFolder}\"";
        if (!File.Exists(startFile) || !File.ReadAllText(startFile).Contains(line))
        {
            File.AppendAllText(startFile, Environment.NewLine + line + Environment.NewLine);
        }
    }
}
