/*
 * Writes recorded steps to a test file in a tests folder and runs it with pytest or Robot
 * Framework from virtual-environment executables. It then archives each run's script and output in
 * a history folder named by timestamp. All paths live in static fields set by the constructor, so
 * an instance must exist before any other member is used. CopyRecordedStepsInTestFile sets
 * latestTestFilePath, so it must run before RunTest. RunTest calls logOutput on a worker thread.
 * The static helpers add or strip an app id argument on the driver-initialization line of a
 * generated Python or Robot file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Assets.Scripts_Prefabs.Recorder
{
    /// <summary>
    /// The Quick Replay logic
    /// Recorded steps are stored in a file, executed by a provided programming language and the output is displayed in an output area
    /// </summary>
    public class QuickReplayController
    {
        /// <summary>
        /// These are static, so every instance shares them and the most recently constructed
        /// instance decides their values.
        /// </summary>
        private static string mainFolderPath;
        private static string testsFolderPath;
        private static string historyFolderPath;

        /// <summary>
        /// Only CopyRecordedStepsInTestFile sets this, and RunTest and logOutput read it, so it
        /// stays null until a test file has been written.
        /// </summary>
        private static string latestTestFilePath;
        private static string latestOutputFilePath;
        /// <summary>
        /// Robot Framework writes these into the tests folder because RunTest passes it as
        /// --outputdir. They are deleted when switching to Python and copied into history after a
        /// Robot run.
        /// </summary>
        private static string robotReportHTML;
        private static string robotLogHTML;
        private static string robotOutputXML;



        public QuickReplayController()
        {
            mainFolderPath = AltTesterDesktopController.Instance.SettingsData.TestsPath;

            testsFolderPath = Path.Combine(mainFolderPath, "tests");
            // CreateDirectory also creates any missing parent folders, including mainFolderPath
            // itself.
            if (!Directory.Exists(testsFolderPath))
            {
                Directory.CreateDirectory(testsFolderPath);
            }

            historyFolderPath = Path.Combine(testsFolderPath, "history");
            if (!Directory.Exists(historyFolderPath))
            {
                Directory.CreateDirectory(historyFolderPath);
            }


            // The names are fixed, so each run overwrites the previous output; history keeps the
            // dated copies.
            latestOutputFilePath = Path.Combine(testsFolderPath, "output.log");
            robotReportHTML = Path.Combine(testsFolderPath, "report.html");
            robotLogHTML = Path.Combine(testsFolderPath, "log.html");
            robotOutputXML = Path.Combine(testsFolderPath, "output.xml");


        }

        // Copy the recorded steps in the test file
        public void CopyRecordedStepsInTestFile(Language language, string recordedSteps, out string filePath)
        {
            string pythonTestFileName = Path.Combine(testsFolderPath, "test.py");
            string robotTestFileName = Path.Combine(testsFolderPath, "test.robot");

            // Only one language's test file exists at a time. Writing Python removes the Robot
            // file and its report artifacts, and writing Robot removes the Python file.
            if (language == Language.PYTHON)
            {
                if (File.Exists(robotTestFileName))
                {
                    File.Delete(robotTestFileName);
                }
                if (File.Exists(robotReportHTML))
                {
                    File.Delete(robotReportHTML);
                }
                if (File.Exists(robotLogHTML))
                {
                    File.Delete(robotLogHTML);
                }
                if (File.Exists(robotOutputXML))
                {
                    File.Delete(robotOutputXML);
                }
                latestTestFilePath = pythonTestFileName;
            }
            else
            { // ROBOT
                if (File.Exists(pythonTestFileName))
                {
                    File.Delete(pythonTestFileName);
                }
                latestTestFilePath = robotTestFileName;
            }

            filePath = latestTestFilePath;
            // WriteAllText creates the file or replaces its contents completely.
            File.WriteAllText(latestTestFilePath, recordedSteps);
        }

        // Runs the test file using Robot or Python
        public async Task<string> RunTest(Language language)
        {
            Debug.Log("Running tests...");

            // Task.Run keeps the blocking process wait off the caller's thread. Any exception,
            // including one from logOutput, comes back as returned error text rather than a
            // faulted task.
            return await Task.Run(() =>
            {
                try
                {
                    string output = string.Empty;
                    string outputError = string.Empty;

                    // Python runs pytest as a module of the venv interpreter, while Robot's venv
                    // executable takes the test file directly.
                    string runFilePath = language == Language.PYTHON ? PythonInstaller.GetPythonVenvExecutablePath() : PythonInstaller.GetRobotVenvExecutablePath();
                    // Paths are quoted so folders with spaces stay one argument. For Python this
                    // gives: -m pytest --rootdir "<tests>" -v -p no:warnings "<tests>/test.py".
                    string runFileRuntimeArguments = language == Language.PYTHON ?
                        $" -m pytest --rootdir \"{testsFolderPath}\" -v -p no:warnings \"{latestTestFilePath}\"" :
                        $" --outputdir \"{testsFolderPath}\" \"{latestTestFilePath}\"";

                    // The exact command line heads the output so the user sees what was run.
                    output += $"Start executing: [ {runFilePath} {runFileRuntimeArguments} ]" + "\n";

                    // Output redirection requires UseShellExecute to be false.
                    ProcessStartInfo startInfo = new ProcessStartInfo()
                    {
                        FileName = runFilePath,
                        Arguments = runFileRuntimeArguments,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (Process process = new Process())
                    {
                        process.StartInfo = startInfo;
                        process.Start();

                        // Both streams are read asynchronously before WaitForExit, so a full
                        // stderr pipe cannot block the child while stdout is being drained.
                        Task<string> externalProcessOutputTask = process.StandardOutput.ReadToEndAsync();
                        Task<string> externalProcessOutputErrorTask = process.StandardError.ReadToEndAsync();
                        process.WaitForExit();

                        output += externalProcessOutputTask.Result;
                        outputError += externalProcessOutputErrorTask.Result;

                        // Any stderr text, even plain warnings, is appended under an ERROR:
                        // prefix. The process exit code is not checked.
                        if (!String.IsNullOrEmpty(outputError))
                        {
                            output += "ERROR:" + outputError + "\n";
                        }
                        output += "\n";
                        // History is written before returning, so if logOutput throws, the catch
                        // replaces the whole run output with the error message.
                        logOutput(output, language);
                        return output;
                    }
                }
                catch (Exception ex)
                {
                    string errorMessage = $"An error occurred while running tests: {ex.Message}";
                    Debug.LogError(errorMessage);
                    return errorMessage;
                }

            });
        }

        // Retrieves the main folder path for tests
        public string GetMainTestFolderPath()
        {
            return mainFolderPath;
        }

        // Logs the test output in files
        static void logOutput(string output, Language language)
        {
            // Writes output.log, then copies it and the test file into history/<yyyyMMdd_HHmmss>/
            // with the timestamp added to each file name.
            File.WriteAllText(latestOutputFilePath, output);

            // The timestamp has one-second resolution. A second run within the same second reuses
            // the folder, and File.Copy then throws because the target file already exists.
            string currentDateTimeString = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string outputFolderName = Path.Combine(historyFolderPath, currentDateTimeString);
            Directory.CreateDirectory(outputFolderName);

            string testFileName = language == Language.PYTHON ? Path.Combine(outputFolderName, $"test_{currentDateTimeString}.py")
                : Path.Combine(outputFolderName, $"test_{currentDateTimeString}.robot");

            string outputFileName = Path.Combine(outputFolderName, $"output_{currentDateTimeString}.log");

            // This needs latestTestFilePath to point at an existing file, which
            // CopyRecordedStepsInTestFile provides.
            File.Copy(latestTestFilePath, testFileName);
            File.Copy(latestOutputFilePath, outputFileName);

            if (language == Language.ROBOT)
            {
                string robotReportHtmlName = Path.Combine(outputFolderName, $"report_{currentDateTimeString}.html");
                string robotLogHtmlName = Path.Combine(outputFolderName, $"log_{currentDateTimeString}.html");
                string robotOutputXmlName = Path.Combine(outputFolderName, $"output_{currentDateTimeString}.xml");

                // A run that stopped early wrote none of them; its output is kept all the same.
                if (File.Exists(robotReportHTML))
                {
                    File.Copy(robotReportHTML, robotReportHtmlName);
                }
                if (File.Exists(robotLogHTML))
                {
                    File.Copy(robotLogHTML, robotLogHtmlName);
                }
                if (File.Exists(robotOutputXML))
                {
                    File.Copy(robotOutputXML, robotOutputXmlName);
                }
            }
        }

        // Adds the App Id in the python file
        public static void AddPythonAppId(string filePath, string appId)
        {
            // Only driver-creation lines without app_id change, and the lazy match stops at the
            // first ')'. For example, self.alt_driver = AltDriver(port=13000) with appId 5 becomes
            // AltDriver(port=13000, app_id=5). appId is inserted verbatim, without quotes.
            string[] lines = File.ReadAllLines(filePath);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains("self.alt_driver = AltDriver(") && !lines[i].Contains("app_id"))
                {
                    lines[i] = Regex.Replace(lines[i], @"(AltDriver\(.*?)(\))", $"$1, app_id={appId}$2");
                }
            }
            File.WriteAllLines(filePath, lines);
        }

        public static void RemovePythonAppId(string filePath)
        {
            string[] lines = File.ReadAllLines(filePath);

            for (int i = 0; i < lines.Length; i++)
            {
                // This runs on every line. \S+ also swallows the closing parenthesis, which the
                // replacement puts back: AltDriver(port=13000, app_id=5) becomes
                // AltDriver(port=13000).
                lines[i] = Regex.Replace(lines[i], @",\s*app_id=\S+", ")");
            }

            File.WriteAllLines(filePath, lines);
        }

        // Adds the App Id in the robot file
        public static void AddRobotAppId(string filePath, string appId)
        {
            string[] lines = File.ReadAllLines(filePath);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains("Initialize AltDriver") && !lines[i].Contains("app_id"))
                {
                    // This matches the keyword followed by three whitespace-separated tokens and
                    // appends appId after four spaces, since Robot separates arguments with two or
                    // more spaces. A line with fewer than three tokens after the keyword stays
                    // unchanged.
                    lines[i] = Regex.Replace(lines[i], @"(Initialize AltDriver\s+\S+\s+\S+\s+\S+)", $"$1    {appId}");
                }
            }
            File.WriteAllLines(filePath, lines);
        }

        public static void RemoveRobotAppId(string filePath)
        {
            string[] lines = File.ReadAllLines(filePath);

            for (int i = 0; i < lines.Length; i++)
            {
                // This drops the fourth token after Initialize AltDriver and the whitespace before
                // it. Lines with three or fewer tokens are left as they are.
                lines[i] = Regex.Replace(lines[i], @"(Initialize AltDriver\s+\S+\s+\S+\s+\S+)\s+\S+", "$1");
            }

            File.WriteAllLines(filePath, lines);
        }

    }
}
