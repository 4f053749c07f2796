/*
 * The vendor's website: its address (the ALTTESTERDOTCOM environment variable, else the real site),
 * plain GETs, the tracking POST and the supported SDK versions. Awaits do not come back to the
 * caller's thread, because SubscriptionController may block on them with Wait.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AltTesterDesktop.Networking
{
    public static class NetworkController
    {
        public static readonly string ALTTESTERDOTCOM =
            (Environment.GetEnvironmentVariable("ALTTESTERDOTCOM") ?? "https://vendor.example").TrimEnd('/');

        private static readonly HttpClient client = new HttpClient();

        public static Task<HttpResponseMessage> Get(string url)
        {
            return client.GetAsync(url);
        }

        public static Task<HttpResponseMessage> PostTracking(HttpContent content)
        {
            return client.PostAsync(ALTTESTERDOTCOM + "/tracking", content);
        }

        public static async Task<SdkVersions> GetSupportedSDKVersions()
        {
            string url = ALTTESTERDOTCOM + "/app/uploads/AltTester/desktop/supported-sdk-versions.json";
            using (HttpResponseMessage response = await Get(url).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<SdkVersions>(json);
            }
        }
    }
}
