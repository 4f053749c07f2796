/*
 * Stores the licence key, product id and a device-bound instance id in PlayerPrefs, and keeps the
 * licence's capabilities (tier, engine, connection limits, capability tags) in a shared static
 * object. SecureServerCapability reads those tags to decide whether secure transport is allowed.
 * The activate, check and deactivate calls in SubscriptionController never contact a server: they
 * only read or write the stored key and product id, and return already-completed tasks. The
 * supported SDK versions are fetched once through NetworkController and cached. They are then
 * reduced to a display string for the engine in CurrentCapabilities, so CurrentCapabilities must
 * be set before that lookup first runs.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AltTesterDesktop.Networking;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Mutable bag of licence limits; the field defaults give one connection of each kind, an UNKNOWN
/// engine and no tags, and by SecureServerCapability.IsSupported no tags means secure server is
/// allowed.
/// </summary>
public class LicenseCapabilities
{
    public LicenseType LicenseType;
    public GameEngine GameEngine = GameEngine.UNKNOWN;
    public int NoOfAppConnection = 1;
    public int NoOfDriverConnection = 1;
    public int ProductID = 1;
    public string[] CapabilityTags = new string[] { };
    public int NoOfMCPDriverConnection = 1;
    public int NoOfCLIDriverConnection = 1;

    public LicenseCapabilities()
    {
    }

    /// <summary>
    /// Copies tier, engine, app and driver limits, product id and the tag array reference, so both
    /// objects share one array; the MCP and CLI counts keep their defaults of 1 rather than the
    /// source's values.
    /// </summary>
    public LicenseCapabilities(LicenseCapabilities capabilities)
    {
        LicenseType = capabilities.LicenseType;
        GameEngine = capabilities.GameEngine;
        NoOfAppConnection = capabilities.NoOfAppConnection;
        NoOfDriverConnection = capabilities.NoOfDriverConnection;
        ProductID = capabilities.ProductID;
        CapabilityTags = capabilities.CapabilityTags;
    }

    /// <summary>
    /// License capabilities.
    /// </summary>
    /// <param name="licenseType">License type.</param>
    /// <param name="gameEngine">Supported game engine.</param>
    /// <param name="noOfAppConnection">Number of connections with game application.</param>
    /// <param name="noOfDriverConnection">Number of connections with sdk driver.</param>
    /// <param name="productID">License productID</param>
    public LicenseCapabilities(LicenseType licenseType, GameEngine gameEngine, int noOfAppConnection,
        int noOfDriverConnection, int productID, string[] capabilityTags, int noOfMCPDriverConnection = 1, int noOfCLIDriverConnection = 1, bool trackingDisabled = false)
    {
        LicenseType = licenseType;
        GameEngine = gameEngine;
        NoOfAppConnection = noOfAppConnection;
        NoOfDriverConnection = noOfDriverConnection;
        ProductID = productID;
        CapabilityTags = capabilityTags;
        NoOfMCPDriverConnection = noOfMCPDriverConnection;
        NoOfCLIDriverConnection = noOfCLIDriverConnection;
    }

    /// <summary>
    /// Recomputed on every read from the current tag array, so replacing CapabilityTags changes the
    /// answer at once.
    /// </summary>
    public bool SupportsSecureServer => SecureServerCapability.IsSupported(CapabilityTags);

    public override String ToString()
    {
        // ProductID and the tags are left out of the text.
        return string.Format("LicenseCapabilities(Type/GameEngine/NoOfApp/NoOfDriver/NoOfMCPDriver/NoOfCLIDriver): {0} {1} {2} {3} {4} {5}", LicenseType,
            GameEngine, NoOfAppConnection, NoOfDriverConnection, NoOfMCPDriverConnection, NoOfCLIDriverConnection);
    }
}

/// <summary>
/// Maps the License API's capability tags to the Secure Server feature.
/// </summary>
public static class SecureServerCapability
{
    public const string SECURE_SERVER_TAG = "SECURE_SERVER";
    public const string SECURE_NOT_LICENSED_CODE = "SECURE_NOT_LICENSED";

    /// <summary>
    /// Secure transport is gated by the SECURE_SERVER capability. A key
    /// that carries no capability tags stays usable.
    /// </summary>
    public static bool IsSupported(string[] capabilityTags)
    {
        // A null or empty tag list counts as allowed; otherwise the exact tag must appear, e.g.
        // {"OTHER"} gives false and {"OTHER","SECURE_SERVER"} gives true (Array.IndexOf uses
        // case-sensitive string equality).
        if (capabilityTags == null || capabilityTags.Length == 0)
            return true;
        return Array.IndexOf(capabilityTags, SECURE_SERVER_TAG) >= 0;
    }

    public static bool IsSecureNotLicensed(string startFailureCode)
    {
        // Ordinal comparison, so case and spelling must match exactly; a null code gives false.
        return string.Equals(startFailureCode, SECURE_NOT_LICENSED_CODE, StringComparison.Ordinal);
    }
}

public class SubscriptionController
{
    private const string ENCRYPTION_KEY = "ENCRYPTION_KEY_PLACEHOLDER";

    private const string ENCRYPTION_IV = "ENCRYPTION_IV_PLACEHOLDER";

    /// <summary>
    /// Static cache shared by every controller, filled by the first successful
    /// GetSupportedSdkVersions and reused after that.
    /// </summary>
    private static SdkVersions sdkVersions;
    public const string ERROR_CHECK_INVALID_KEY = "The license key is invalid.";

    public const string ERROR_SERVER_PROBLEM =
        "Problem with the server, please try again later. If the problems still persist please contact us.";

    public const string ERROR_WEBREQUEST_TIMEOUT = "The request took too long. Please try again.";

    public const string ERROR_HTTP_REQUEST_EXCEPTION =
        "An error occurred while sending the request. Please try again.";

    public const string ERROR_REQUEST_FORBIDDEN =
        "The request was a legal request, but the server is refusing to respond to it.";

    public const string ERROR_TOO_MANY_REQUESTS =
        "We're experiencing high traffic at the moment. Please wait a moment and try your request again later.";

    public const string ERROR_ACTIVATE_INACTIVE_KEY =
        "This license key cannot be activated. Check your account for more information regarding your subscription and remaining activations";

    public const string ERROR_NO_INTERNET_CONNECTION = "No internet connection.";

    public static readonly string ERROR_NO_MORE_AVAILABLE_SEATS =
        "This license key cannot be activated. Your subscription does not have any available seats. <u><b><link=\"" + NetworkController.ALTTESTERDOTCOM + "/cart/\">You can buy more from here</link></b></u>";

    public const string LICENSEKEYPREF = "TrialKey";
    public const string PRODUCTIDPREF = "ProductId";
    /// <summary>
    /// Read by setSDKVersions and so by SupportedSdkVersion; it must be assigned before either
    /// runs, or the engine lookup dereferences null.
    /// </summary>
    public static LicenseCapabilities CurrentCapabilities;
    public static LicenseCapabilities CapabilitiesBeforeNoInternetWasThrown;
    private static string supportedSdkVersion;

    public static string SupportedSdkVersion
    {
        get
        {
            // Lazy fill: the first read blocks the calling thread with Wait until the network
            // fetch and setSDKVersions finish (on the thread pool, so a read on the main thread
            // doesn't wait for itself); a read also refetches the string whenever setSDKVersions
            // has left it null.
            if (supportedSdkVersion == null)
            {
                Task.Run(GetSupportedSdkVersions).Wait();
            }

            return supportedSdkVersion;
        }
        private set { supportedSdkVersion = value; }
    }


    public static LicenseCapabilities GetCapabilities()
    {
        return CurrentCapabilities;
    }

    /// <summary>
    /// Maps the tier to its display name; any other tier gives an empty name.
    /// </summary>
    public static string GetLicenseName(LicenseType licenseType)
    {
        string license = "";
        switch (licenseType)
        {
            case LicenseType.FREEMIUM:
                license = "Lite";
                break;
            case LicenseType.PREMIUM:
                license = "Pro";
                break;
            case LicenseType.ENTERPRISE:
                license = "Enterprise";
                break;
            default:
                break;
        }

        return license;
    }

    /// <summary>
    /// On success the second tuple item is the stored product id, not an error message, e.g. a new
    /// key with productID "" clears the old product id and returns (true, ""); the only failure is
    /// a null or empty key.
    /// </summary>
    public async Task<(bool successfulActivation, string errorMessage)> ActivateLicense(string licenseKey, string productID = "", bool saveToPlayerPref = true)
    {
        if (String.IsNullOrEmpty(licenseKey))
        {
            return (false, "No license found");
        }

        if (saveToPlayerPref)
        {
            setPlayerPrefWithValidLicense(licenseKey, productID);
        }

        return await Task.FromResult((true, GetProductId()));
    }

    /// <summary>
    /// Always reports success with an empty message, clearing the stored key and product id only
    /// when removePlayerPrefs is true.
    /// </summary>
    public async Task<(bool sucessDeactivate, string errorMessage)> DeactivateLicense(bool removePlayerPrefs = true, bool checkForInternetConnection = true)
    {
        var licenseKey = GetLicenseKey();

        if (removePlayerPrefs)
        {
            removePlayerPrefabData();
        }

        return await Task.FromResult((true, String.Empty));
    }

    /// <summary>
    /// Only the first call hits the network; every call re-runs setSDKVersions, so the cached
    /// string follows the engine currently in CurrentCapabilities.
    /// </summary>
    public static async Task GetSupportedSdkVersions()
    {
        if (sdkVersions == null)
        {
            sdkVersions = await NetworkController.GetSupportedSDKVersions();
        }

        setSDKVersions(sdkVersions);
    }

    /// <summary>
    /// Reading SupportedSdkVersion first also guarantees sdkVersions has been fetched before it is
    /// dereferenced; UNITY and UNREAL then get their single version, and any other engine keeps the
    /// string built for the current licence.
    /// </summary>
    public static string SupportedSdkVersionFor(GameEngine engine)
    {
        string supportedVersion = SupportedSdkVersion;

        switch (engine)
        {
            case GameEngine.UNITY:
                supportedVersion = sdkVersions.SupportedUnitySdk;
                break;
            case GameEngine.UNREAL:
                supportedVersion = sdkVersions.SupportedUnrealSdk;
                break;
            default:
                break;
        }

        return supportedVersion;
    }

    /// <summary>
    /// The parameter shadows the static cache field; e.g. with Unity "1.0" and Unreal "2.0", an
    /// UNKNOWN or ALL engine yields "1.0, 2.0", and an engine outside the four cases yields null.
    /// </summary>
    private static void setSDKVersions(SdkVersions sdkVersions)
    {
        GameEngine engine = GetCapabilities().GameEngine;
        switch (engine)
        {
            case GameEngine.UNITY:
                SupportedSdkVersion = sdkVersions.SupportedUnitySdk;
                break;
            case GameEngine.UNREAL:
                SupportedSdkVersion = sdkVersions.SupportedUnrealSdk;
                break;
            case GameEngine.UNKNOWN:
            case GameEngine.ALL:
                SupportedSdkVersion = sdkVersions.SupportedUnitySdk + ", " + sdkVersions.SupportedUnrealSdk;
                break;
            default:
                SupportedSdkVersion = null;
                break;
        }
    }

    /// <summary>
    /// The second tuple item is the stored product id, not capability JSON; a key is taken from
    /// PlayerPrefs only when the argument is exactly "", so an explicit null returns (false, "").
    /// </summary>
    public async Task<(bool isLicenseActive, string capabilitiesJson)> CheckLicense(string licenseKey = "", string instanceID = "")
    {
        //we don't need to validate anymore for every launch of application.
        if (licenseKey == "")
        {
            licenseKey = GetLicenseKey();
        }

        if (string.IsNullOrEmpty(licenseKey))
        {
            return await Task.FromResult((false, string.Empty));
        }

        return await Task.FromResult((true, GetProductId()));
    }

    /// <summary>
    /// The id is the device identifier followed by the Base64 ciphertext of the key; key and IV are
    /// constants, so the same licence key on the same device always gives the same id.
    /// </summary>
    public string CreateNewLicenseInstanceID(string licenseKey)
    {
        var instanceId = SystemInfo.deviceUniqueIdentifier + EncryptLicenseKey(licenseKey);
        PlayerPrefs.SetString("LicenseInstanceId", instanceId);
        return instanceId;
    }

    /// <summary>
    /// Falls back to the older "InstanceId" pref: if it equals this device's identifier from either
    /// source, a new licence-based id is built and saved; otherwise that stored value, possibly
    /// empty, is returned unchanged.
    /// </summary>
    public string GetLicenseInstanceId()
    {
        var licenseInstanceId = PlayerPrefs.GetString("LicenseInstanceId", "");
        if (string.IsNullOrEmpty(licenseInstanceId))
        {
            string instanceId = PlayerPrefs.GetString("InstanceId", "");
            if (instanceId.Equals(SystemInfo.deviceUniqueIdentifier) || instanceId.Equals(DeviceIdProvider.GetDeviceId()))
            {
                return CreateNewLicenseInstanceID(GetLicenseKey());
            }

            return instanceId;
        }

        return licenseInstanceId;
    }

    public String GetProductId()
    {
        return PlayerPrefs.GetString(PRODUCTIDPREF, string.Empty);
    }

    /// <summary>
    /// Returns true only when it actually writes; an empty value, "0" or the value already stored
    /// are rejected.
    /// </summary>
    public bool SetProductId(string productId)
    {
        if (string.IsNullOrEmpty(productId) || productId == "0" || GetProductId() == productId)
        {
            return false;
        }

        PlayerPrefs.SetString(PRODUCTIDPREF, productId);
        return true;
    }

    public string GetLicenseKey()
    {
        return PlayerPrefs.GetString(LICENSEKEYPREF, "");
    }

    /// <summary>
    /// The key is always overwritten, but the product id is handled three ways: a given id is
    /// stored, no id with a changed key deletes the old id so it is not paired with another key,
    /// and no id with the same key keeps it.
    /// </summary>
    private void setPlayerPrefWithValidLicense(string licenseKey, string productId = "")
    {
        string oldLicenseKey = GetLicenseKey();

        PlayerPrefs.SetString(LICENSEKEYPREF, licenseKey); //license key is always changed

        if (!String.IsNullOrEmpty(productId)) // it means we have internet connection and we have activated the license
        {
            PlayerPrefs.SetString(PRODUCTIDPREF, productId);
        }
        else if (oldLicenseKey != licenseKey)
        {
            PlayerPrefs.DeleteKey(PRODUCTIDPREF);
        }
    }

    private void removePlayerPrefabData()
    {
        PlayerPrefs.DeleteKey(LICENSEKEYPREF);
        PlayerPrefs.DeleteKey(PRODUCTIDPREF);
    }

    /// <summary>
    /// AES with a 256-bit key, 128-bit blocks, CBC and PKCS7 padding, returned as Base64; e.g. a
    /// 10-byte key pads to one 16-byte block (24 Base64 characters), while a 16-byte key gains a
    /// full padding block (32 bytes, 44 characters).
    /// </summary>
    public string EncryptLicenseKey(string licenseKey)
    {
        var aes256 = new AesCryptoServiceProvider();
        aes256.KeySize = 256;
        aes256.BlockSize = 128;
        aes256.Mode = CipherMode.CBC;
        aes256.Padding = PaddingMode.PKCS7;
        var plainBytes = Encoding.UTF8.GetBytes(licenseKey);
        // PadRight counts characters, not bytes, so a constant with multi-byte UTF-8 characters
        // can exceed 32 bytes; the copy below cuts it to exactly 32 as AES-256 requires.
        var key = Encoding.UTF8.GetBytes(ENCRYPTION_KEY.PadRight(32, '\0'));
        if (key.Length > 32)
        {
            byte[] newKey = new byte[32];
            Buffer.BlockCopy(key, 0, newKey, 0, 32);
            key = newKey;
        }

        // The IV gets the same treatment, cut to the 16 bytes that match the 128-bit block size.
        var IV = Encoding.UTF8.GetBytes(ENCRYPTION_IV.PadRight(16, '\0'));
        if (IV.Length > 16)
        {
            byte[] newIV = new byte[16];
            Buffer.BlockCopy(IV, 0, newIV, 0, 16);
            IV = newIV;
        }

        aes256.Key = key;
        aes256.IV = IV;

        // TransformFinalBlock encrypts the whole input and adds padding in one call; a null
        // licenseKey would already have thrown in Encoding.GetBytes, while GetLicenseKey itself
        // never returns null.
        var cipherBytes = aes256.CreateEncryptor().TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        return Convert.ToBase64String(cipherBytes);
    }
}
