/*
 * Holds the supported Unity and Unreal SDK version strings, read from JSON under these keys.
 */
using Newtonsoft.Json;


namespace AltTesterDesktop.Networking
{
    public class SdkVersions
    {
        [JsonProperty("supported_unity_sdk")]
        public string SupportedUnitySdk { get; set; }

        [JsonProperty("supported_unreal_sdk")]
        public string SupportedUnrealSdk { get; set; }
    }
}
