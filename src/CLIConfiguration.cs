/*
 * The CLI as the vendor's website publishes it: its latest version, from the CLI's
 * config.json.
 */
using System.Net.Http;
using System.Threading.Tasks;
using AltTesterDesktop.Networking;
using Newtonsoft.Json;

public class CLIConfiguration
{
    public const string CLI_URL_PATH = "/app/uploads/AltTester/cli/";

    [JsonProperty("version")]
    public string Version;

    /// <summary>Null when the website answers with an error.</summary>
    public static async Task<CLIConfiguration> FetchConfigurationAsync()
    {
        string url = NetworkController.ALTTESTERDOTCOM + CLI_URL_PATH + "config.json";
        using (HttpResponseMessage response = await NetworkController.Get(url).ConfigureAwait(false))
        {
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return JsonConvert.DeserializeObject<CLIConfiguration>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }
}
