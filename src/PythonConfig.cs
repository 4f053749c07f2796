/*
 * Downloads the Python setup settings as a JSON object and carries them as plain public fields,
 * which PythonInstaller's constructor copies into its static settings.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using AltTesterDesktop.Networking;

public class PythonConfig
{
    private static readonly string PYTHON_CONFIG_URL = NetworkController.ALTTESTERDOTCOM + "/app/uploads/AltTester/desktop/config.json";

    public string MinPythonVersion;
    public string PythonVersion;
    public string PythonWindowsUrl;
    public string PythonUnixUrl;
    public string Requirements;

    public PythonConfig(string minPythonVersion, string pythonVersion, string pythonWindowsUrl, string pythonUnixUrl, string requirements)
    {
        this.MinPythonVersion = minPythonVersion;
        this.PythonVersion = pythonVersion;
        this.PythonWindowsUrl = pythonWindowsUrl;
        this.PythonUnixUrl = pythonUnixUrl;
        this.Requirements = requirements;
    }

    /// <summary>
    /// A new HttpClient is made per call. A failed request or non-success status throws from
    /// GetStringAsync, and a missing key makes the indexer yield null, so its ToString throws.
    /// </summary>
    public static async Task<PythonConfig> GetConfiguration()
    {
        using (var httpClient = new HttpClient())
        {
            string response = await httpClient.GetStringAsync(PYTHON_CONFIG_URL);
            var responseAsJsonObject = JObject.Parse(response);
            // Values are taken as their JSON text; REQUIREMENTS_TXT is later split into one
            // requirement per line.
            return new PythonConfig(
                responseAsJsonObject["MIN_PYTHON_VERSION"].ToString(),
                responseAsJsonObject["PYTHON_VERSION"].ToString(),
                responseAsJsonObject["PYTHON_WINDOWS_URL"].ToString(),
                responseAsJsonObject["PYTHON_UNIX_URL"].ToString(),
                responseAsJsonObject["REQUIREMENTS_TXT"].ToString()
            );
        }
    }
}
