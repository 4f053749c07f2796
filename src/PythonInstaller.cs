/*
 * Installs a private Python interpreter and a virtual environment with the required packages, on
 * Windows, macOS or Linux. Settings come from static fields that the constructor fills from a
 * PythonConfig, so an instance must exist before InstallPython or ConfigurePythonPackageAsync run.
 * InstallPython downloads an installer or a source archive, runs or builds it, then calls
 * ConfigurePythonPackageAsync. That method checks for a new enough interpreter, which may move
 * PYTHON_PATH, skips the work if the venv already meets every requirement, and otherwise creates
 * the venv and pip-installs each requirement line. Every external program goes through runCommand,
 * where a non-empty error means failure.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class PythonInstaller
{
    /// <summary>
    /// Everything lives under a .alttester folder in the user's profile, and the venv sits under
    /// its tests folder.
    /// </summary>
    private static readonly string ALTTESTER_FOLDER_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alttester");
    private static readonly string VENV_PATH = Path.Combine(ALTTESTER_FOLDER_PATH, "tests", ".venv");

    /// <summary>
    /// These settings are shared by all instances, and each construction overwrites them.
    /// </summary>
    public static string MIN_PYTHON_VERSION;
    public static string PYTHON_VERSION;
    public static string PYTHON_WINDOWS_URL;
    public static string PYTHON_UNIX_URL;
    public static string REQUIREMENTS_TXT;
    /// <summary>
    /// Root of the interpreter to use. It starts at the private install folder and may be rewritten
    /// by IsPythonInstalled to the root of an interpreter found elsewhere.
    /// </summary>
    public static string PYTHON_PATH = Path.Combine(ALTTESTER_FOLDER_PATH, "python");

    public PythonInstaller(PythonConfig pythonConfig)
    {
        PYTHON_VERSION = pythonConfig.PythonVersion;
        MIN_PYTHON_VERSION = pythonConfig.MinPythonVersion;
        PYTHON_WINDOWS_URL = pythonConfig.PythonWindowsUrl;
        PYTHON_UNIX_URL = pythonConfig.PythonUnixUrl;
        REQUIREMENTS_TXT = pythonConfig.Requirements;
    }

    /// <summary>
    /// The executable paths below follow the interpreter and venv layouts: on Windows programs sit
    /// in the root or in Scripts, on other systems in bin.
    /// </summary>
    public static string GetPythonExecutablePath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(PYTHON_PATH, "python.exe");
        }
        else
        {
            return Path.Combine(PYTHON_PATH, "bin", "python3");
        }
    }

    public static string GetPythonVenvExecutablePath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(VENV_PATH, "Scripts", "python.exe");
        }
        else
        {
            return Path.Combine(VENV_PATH, "bin", "python3");
        }
    }

    public static string GetRobotVenvExecutablePath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(VENV_PATH, "Scripts", "robot.exe");
        }
        else
        {
            return Path.Combine(VENV_PATH, "bin", "robot");
        }
    }

    public static string GetPipVenvExecutablePath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(VENV_PATH, "Scripts", "pip.exe");
        }
        else
        {
            return Path.Combine(VENV_PATH, "bin", "pip3");
        }
    }

    /// <summary>
    /// The first step that returns an error stops the sequence and that error is returned as is. An
    /// unexpected exception, such as a failed download, becomes an error string rather than being
    /// thrown.
    /// </summary>
    public static async Task<(string output, string error)> InstallPython()
    {
        Debug.Log("Installing Python (v. " + PYTHON_VERSION + ")...");
        try
        {
            string installerPath;
            string output;
            string error;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The installer is saved in the temp folder under a name that includes the
                // version, replacing any earlier download.
                installerPath = Path.Combine(Path.GetTempPath(), "python-" + PYTHON_VERSION + ".exe");
                Debug.Log("Downloading Python from " + PYTHON_WINDOWS_URL + "...");
                await downloadFile(PYTHON_WINDOWS_URL, installerPath);
                (output, error) = await installPythonWindowsAsync(installerPath);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                installerPath = Path.Combine(Path.GetTempPath(), "Python-" + PYTHON_VERSION + ".tgz");
                Debug.Log("Downloading Python from " + PYTHON_UNIX_URL + "...");
                await downloadFile(PYTHON_UNIX_URL, installerPath);
                (output, error) = await installPythonUnixAsync(installerPath);
            }
            else
            {
                return (string.Empty, "Unsupported operating system.");
            }

            // Package setup runs only after an install step that reported no error.
            if (!string.IsNullOrEmpty(error))
            {
                return (output, error);
            }

            Debug.Log("Python installed successfully, will now configure packages...");
            (output, error) = await ConfigurePythonPackageAsync();

            if (string.IsNullOrEmpty(error))
            {
                Debug.Log("Python configuration completed successfully.");
            }

            return (output, error);
        }
        catch (Exception e)
        {
            return (string.Empty, "An error occurred while installing Python: " + e.Message + ".");
        }
    }

    public static async Task<(string output, string error)> ConfigurePythonPackageAsync()
    {
        // Order matters here: IsPythonInstalled may move PYTHON_PATH, and the venv below is
        // created with whichever interpreter GetPythonExecutablePath names after that.
        if (!await IsPythonInstalled())
        {
            return (string.Empty, "Correct Python version is not installed.");
        }

        // If the existing venv already meets every requirement, the method stops here with an
        // empty error, so repeated calls do no install work.
        if (await isPythonPackageConfiguredAsync())
        {
            return ("Python packages are already configured.", string.Empty);
        }

        Debug.Log("Configuring Python packages...");

        try
        {
            // The venv path is quoted because the user profile path can contain spaces.
            var (output, error) =
                (await runCommand(GetPythonExecutablePath(), "-m venv \"" + VENV_PATH + "\""));

            if (!string.IsNullOrEmpty(error))
            {
                error = "An error occurred while creating virtual environment: " + error;
                // Only the Linux player gets the hint about the distribution packages that provide
                // venv and pip.
                if (Application.platform == RuntimePlatform.LinuxPlayer)
                {
                    error += " Make sure you have installed python3 python3-venv and python3-pip. You can use the following command: sudo apt install python3 python3-venv python3-pip";
                }
                return (output, error);
            }

            string pythonVenvExecutablePath = GetPythonVenvExecutablePath();

            // The upgrade runs through the venv's python -m pip, so it updates the venv's own pip.
            if (Application.platform != RuntimePlatform.LinuxPlayer)
            {
                (output, error) = await runCommand(pythonVenvExecutablePath, "-m pip install --upgrade pip");

                if (!string.IsNullOrEmpty(error))
                {
                    return (output, "An error occurred while upgrading pip: " + error);
                }
            }

            // Each non-empty line becomes one pip argument, passed as is; both CRLF and LF line
            // ends split cleanly, e.g. "a==1\r\nb" gives [a==1, b].
            var packages = REQUIREMENTS_TXT.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            string pipVenvExecutablePath = GetPipVenvExecutablePath();
            // Packages install in the listed order, and the first failure stops the rest while the
            // earlier ones stay installed.
            foreach (var package in packages)
            {
                (output, error) = await runCommand(pipVenvExecutablePath, "install " + package);

                if (!string.IsNullOrEmpty(error))
                {
                    return (output, "An error occurred while installing " + package + ": " + error);
                }
            }

            Debug.Log("Python packages were configured successfully.");
            // On success the pair carries the last command's output, which is the venv or
            // pip-upgrade step's output when the list is empty.
            return (output, error);
        }
        catch (Exception e)
        {
            return (string.Empty, "An error occurred while configuring Python packages: " + e.Message);
        }
    }

    private static async Task<(string output, string error)> runAndCheckCommand(string command, string arguments)
    {
        var (output, error) = await runCommand(command, arguments);
        if (!string.IsNullOrEmpty(error))
        {
            return (output, "An error occurred while running command '" + arguments + "': " + error);
        }

        return (output, error);
    }

    /// <summary>
    /// Walks the tree depth-first and keeps descending into matching folders, so nested folders
    /// with the same name are all returned; the name compare ignores case.
    /// </summary>
    public static List<string> SearchForFolder(string startPath, string folderName)
    {
        var result = new List<string>();

        try
        {
            foreach (var directory in Directory.GetDirectories(startPath))
            {
                if (Path.GetFileName(directory).Equals(folderName, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(directory);
                }
                // A child folder that can't be read logs inside its own call and returns what it
                // found, so its siblings are still searched.
                result.AddRange(SearchForFolder(directory, folderName));
            }
        }
        catch (UnauthorizedAccessException e)
        {
            Debug.LogError("UnauthorizedAccessException: " + e.Message);
        }
        catch (Exception e)
        {
            Debug.LogError("Error searching directory " + startPath + ": " + e.Message);
        }

        return result;
    }

    /// <summary>
    /// Returns true when getPythonLocation finds an interpreter at least MIN_PYTHON_VERSION; any
    /// exception is logged and counts as not installed.
    /// </summary>
    public static async Task<bool> IsPythonInstalled()
    {
        try
        {
            string pythonLocation = await getPythonLocation();

            if (string.IsNullOrEmpty(pythonLocation))
            {
                return false;
            }

            if (pythonLocation != GetPythonExecutablePath())
            {
                var pythonExec = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "python.exe" : Path.Combine("bin", "python3");
                // The root is the found path minus its executable part, e.g. /usr/bin/python3
                // becomes /usr/ and C:\Py\python.exe becomes C:\Py\, so GetPythonExecutablePath
                // yields the found path again.
                PYTHON_PATH = pythonLocation.Replace(pythonExec, string.Empty);
                Debug.Log("New path: " + GetPythonExecutablePath());
            }

            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("An error occurred while checking Python version: " + e.Message);
        }

        return false;
    }

    /// <summary>
    /// FileMode.Create overwrites any earlier file, and a non-success status throws from
    /// EnsureSuccessStatusCode before anything is written.
    /// </summary>
    private static async Task downloadFile(string url, string outputPath)
    {
        using (var httpClient = new HttpClient())
        {
            var response = await httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            using (var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await response.Content.CopyToAsync(fileStream);
                Debug.Log("File downloaded successfully to " + outputPath + ".");
            }
        }
    }

    /// <summary>
    /// Runs the Windows installer silently for the current user only, prepending Python to PATH and
    /// installing into PYTHON_PATH.
    /// </summary>
    private static async Task<(string output, string error)> installPythonWindowsAsync(string installerPath)
    {
        return await runCommand(installerPath,
            "/quiet InstallAllUsers=0 PrependPath=1 TargetDir=\"" + PYTHON_PATH + "\"");
    }

    /// <summary>
    /// Builds from source. The archive is unpacked into the temp folder and is expected to yield a
    /// Python-&lt;version&gt; folder, which one bash command then configures with PYTHON_PATH as
    /// prefix, compiles and installs.
    /// </summary>
    private static async Task<(string output, string error)> installPythonUnixAsync(string pythonSrcPath)
    {
        var extractPath = Path.Combine(Path.GetTempPath(), "Python-" + PYTHON_VERSION);
        Debug.Log("Extracting " + pythonSrcPath + " to " + extractPath + "...");
        var (output, error) = await runCommand("tar", "xzf \"" + pythonSrcPath + "\" -C \"" + Path.GetTempPath() + "\"");
        if (!string.IsNullOrEmpty(error))
        {
            return (output, "An error occurred while extracting Python: " + error);
        }
        Debug.Log("Extracted successfully.");
        (output, error) = await runCommand("bash",
            "-c \"cd " + quoteForShell(extractPath) + " && ./configure --prefix=" + quoteForShell(PYTHON_PATH) + " && make && make install\"");
        string pythonBinPath = Path.Combine(PYTHON_PATH, "bin");
        Debug.Log("Python installed at " + pythonBinPath + ".");
        return (output, error);
    }

    /// <summary>
    /// Wraps a value in single quotes for bash and turns each ' into '\'', so a'b becomes 'a'\''b'.
    /// Each double quote is backslash-escaped because the whole bash -c script sits inside double
    /// quotes in the argument string.
    /// </summary>
    private static string quoteForShell(string value)
    {
        return "'" + value.Replace("'", "'\\''").Replace("\"", "\\\"") + "'";
    }

    /// <summary>
    /// Returns true only when the venv's pip exists and every requirement line is met; with pip
    /// present, an empty list counts as met.
    /// </summary>
    private static async Task<bool> isPythonPackageConfiguredAsync()
    {
        try
        {
            var pipVenvFile = GetPipVenvExecutablePath();
            if (File.Exists(pipVenvFile))
            {
                var installedPackages = (await runCommand(pipVenvFile, "list")).output;

                var requirements = REQUIREMENTS_TXT.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var requirement in requirements)
                {
                    // Splitting on spaces and comparison signs yields the name and the version,
                    // e.g. "pkg==2.3" gives [pkg, 2.3] and "pkg >= 1.2" gives [pkg, 1.2].
                    var requirementParts = requirement.Split(new[] { ' ', '=', '<', '>' }, StringSplitOptions.RemoveEmptyEntries);
                    var packageName = requirementParts[0];

                    // Check if package is installed
                    if (requirementParts.Count() == 1)
                    {
                        // A bare name passes when its text appears anywhere in the pip list
                        // output, compared case-sensitively.
                        if (installedPackages.Contains(requirement))
                        {
                            // Package is installed
                            continue;
                        }
                        else
                        {
                            // Package is not installed
                            return false;
                        }
                    }

                    var requiredVersion = requirementParts[1];
                    var showPackagesOutput = (await runCommand(pipVenvFile, "show " + packageName))
                        .output;
                    // pip show prints a Version: line; a package that pip doesn't know gives no
                    // match and fails the check.
                    var match = Regex.Match(showPackagesOutput, @"Version:\s*(\S+)");

                    // Check if the package version is the same as the required
                    // A minimum version (>=) is met by any newer release (its numbers, e.g. 1.0.0 of 1.0.0+repack); other
                    // requirements are pinned.
                    bool isSameVersion = match.Success && (requirement.Contains(">=")
                        ? compareVersions(Regex.Match(match.Groups[1].Value, @"^\d+(?:\.\d+)*").Value, requiredVersion) >= 0
                        : match.Groups[1].Value.Trim() == requiredVersion);
                    if (!isSameVersion)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        catch (Exception e)
        {
            Debug.LogError("An error occurred while checking installed packages: " + e.Message);
        }

        return false;
    }

    /// <summary>
    /// Tries the private install first, when it exists and is new enough, then each path that the
    /// system's where or which prints, in that order. It returns an empty string when none
    /// qualifies or on error.
    /// </summary>
    private static async Task<string> getPythonLocation()
    {
        try
        {
            string pythonPath = GetPythonExecutablePath();
            if (File.Exists(pythonPath))
            {
                if (await checkPythonVersion(pythonPath))
                {
                    return pythonPath;
                }
            }

            var output = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? (await runCommand("where", "python")).output
                : (await runCommand("which", "python3")).output;

            // where can list several matches, one per line.
            var pythonPaths = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var path in pythonPaths)
            {
                if (await checkPythonVersion(path))
                {
                    return path;
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("An error occurred while getting Python location " + e.Message);
        }

        return string.Empty;
    }

    /// <summary>
    /// Runs the interpreter with --version and accepts it when its numbered release is at least
    /// MIN_PYTHON_VERSION, e.g. "Python 3.7.9" against 3.8 fails because 7 &lt; 8.
    /// </summary>
    private static async Task<bool> checkPythonVersion(string pythonPath)
    {
        var (output, error) = await runCommand(pythonPath, "--version");
        // Either stream may carry the version line, so the one that names Python is used.
        string currentPythonVersion = output.Contains("Python") ? output : error;
        if (!currentPythonVersion.Contains("Python"))
        {
            return false;
        }

        // The release's numbers alone, e.g. 3.13.0 of "Python 3.13.0rc1"; a message without them names no interpreter.
        Match version = Regex.Match(currentPythonVersion, @"Python\s+(\d+(?:\.\d+)*)");
        if (version.Success && compareVersions(version.Groups[1].Value, MIN_PYTHON_VERSION) >= 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Compares dot-separated numbers part by part and pads the shorter one with zeros: 3.10 vs 3.9
    /// gives 1 because 10 &gt; 9, and 3.8 vs 3.8.0 gives 0. int.Parse throws on a non-numeric part,
    /// which is why measured versions are cut to their leading digits first.
    /// </summary>
    private static int compareVersions(string version1, string version2)
    {
        var v1 = version1.Split('.');
        var v2 = version2.Split('.');

        for (int i = 0; i < Math.Max(v1.Length, v2.Length); i++)
        {
            int num1 = i < v1.Length ? int.Parse(v1[i]) : 0;
            int num2 = i < v2.Length ? int.Parse(v2[i]) : 0;

            if (num1 > num2) return 1;
            if (num1 < num2) return -1;
        }

        return 0;
    }

    /// <summary>
    /// Runs one process to completion on a thread-pool thread, so the caller's thread, such as
    /// Unity's main thread, isn't blocked.
    /// </summary>
    private static async Task<(string output, string error)> runCommand(string fileName, string arguments, bool useShellExecute = false, bool redirectStandardOutput = true, bool redirectStandardError = true, bool createNoWindow = true)
    {
        return await Task.Run(() =>
        {
            Debug.Log("Run Command: " + fileName + " " + arguments + ".");
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = useShellExecute,
                    RedirectStandardOutput = redirectStandardOutput,
                    RedirectStandardError = redirectStandardError,
                    CreateNoWindow = createNoWindow
                };

                // Reading the streams below needs UseShellExecute off and both redirects on, and
                // every caller here leaves those at their defaults.
                process.Start();

                // Standard error is read alongside, so a command that fills its pipe doesn't wait on a reader.
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorTask.Result;

                // Both streams are already drained, so this wait can't stall on a full pipe.
                process.WaitForExit();

                // The exit code tells success: a succeeding command's notices and warnings join its output.
                if (process.ExitCode == 0 && !string.IsNullOrEmpty(error))
                {
                    output += "\n" + error;
                    error = string.Empty;
                }
                else if (process.ExitCode != 0 && string.IsNullOrEmpty(error))
                {
                    // A command that fails without writing to stderr still yields a non-empty
                    // error, because callers test whether error is empty to detect failure.
                    error = "Exited with code " + process.ExitCode + ".";
                }

                if (!string.IsNullOrEmpty(error))
                {
                    Debug.Log("Command failed: " + error);
                }
                else
                {
                    Debug.Log("Command executed successfully: " + output);
                }

                return (output, error);
            }
        });
    }
}
