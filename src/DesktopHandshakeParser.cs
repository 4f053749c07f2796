/// Pure parser for the desktopHandshake data JSON the server sends.
/// No Unity, no I/O - input string, output object.
using Newtonsoft.Json.Linq;

/// <summary>
/// Decoded desktopHandshake data payload. The parser substitutes defaults for any
/// field that is missing.
/// </summary>
public class DesktopHandshakeInfo
{
    /// <summary>Wire-protocol revision the server speaks on this connection; 0 when absent.</summary>
    public int ProtocolVersion;

    /// <summary>License type; the enum's default value when the field is absent or unparseable.</summary>
    public LicenseType LicenseType;

    /// <summary>Detected engine; defaults to UNKNOWN.</summary>
    public GameEngine GameEngine = GameEngine.UNKNOWN;

    /// <summary>Server's app-connection cap; 1 by default.</summary>
    public int NoOfAppConnection = 1;

    /// <summary>Server's Driver-connection cap; 1 by default.</summary>
    public int NoOfDriverConnection = 1;

    /// <summary>Server's MCP-Driver-connection cap; 1 by default.</summary>
    public int NoOfMCPDriverConnection = 1;

    /// <summary>Server's CLI-Driver-connection cap; 1 by default.</summary>
    public int NoOfCLIDriverConnection = 1;

    /// <summary>Capability tokens; empty when absent.</summary>
    public string[] CapabilityTags = new string[0];

    /// <summary>
    /// Product identifier sent by the server. Empty when the server did not send it.
    /// </summary>
    public string ProductId = string.Empty;
}

/// <summary>
/// Pure decoder: JSON string in, <see cref="DesktopHandshakeInfo"/> out (or null on failure).
/// </summary>
public static class DesktopHandshakeParser
{
    /// <summary>Lowest wire-protocol revision this build can speak.</summary>
    public const int MIN_SUPPORTED_PROTOCOL_VERSION = 1;

    /// <summary>
    /// Highest wire-protocol revision this Desktop build knows about.
    /// </summary>
    public const int MAX_KNOWN_PROTOCOL_VERSION = 1;

    /// <summary>
    /// Parses a desktopHandshake wire message. Returns true only when the JSON is a
    /// recognised desktopHandshake message; populates <paramref name="info"/> with
    /// the extracted fields, substituting defaults for missing optional
    /// fields. Returns false on JSON parse failure or when the message is not
    /// desktopHandshake — the caller never receives a half-populated info in that path.
    /// </summary>
    public static bool TryParse(string data, out DesktopHandshakeInfo info)
    {
        // Set first so every false return leaves info null, as the contract above promises.
        info = null;
        JObject msg;
        try
        {
            // Malformed input, including null or a top-level JSON array, throws here and is turned
            // into a plain false below.
            msg = JObject.Parse(data);
        }
        catch
        {
            return false;
        }

        // A missing commandName casts to null and fails this exact, case-sensitive comparison, so
        // only desktopHandshake messages get past this point.
        string commandName = (string)msg["commandName"];
        if (commandName != "desktopHandshake") return false;

        // A missing data object is allowed: every read below goes through ?. so the info falls
        // back to its defaults instead of failing.
        JToken payload = msg["data"];
        // The TryParse results are not checked; a missing or unrecognised name leaves the enum's
        // zero value, and names are matched case-sensitively.
        System.Enum.TryParse((string)payload?["licenseType"], out LicenseType licenseType);
        System.Enum.TryParse((string)payload?["gameEngine"], out GameEngine gameEngine);

        // Missing numeric fields become 0 for the protocol and 1 for each cap, e.g. data
        // {"noOfDriverConnection":3} gives a driver cap of 3 and app, MCP and CLI caps of 1; the
        // protocol version is not range-checked here.
        info = new DesktopHandshakeInfo
        {
            ProtocolVersion = (int?)payload?["protocolVersion"] ?? 0,
            LicenseType = licenseType,
            GameEngine = gameEngine,
            NoOfAppConnection = (int?)payload?["noOfAppConnection"] ?? 1,
            NoOfDriverConnection = (int?)payload?["noOfDriverConnection"] ?? 1,
            NoOfMCPDriverConnection = (int?)payload?["noOfMCPDriverConnection"] ?? 1,
            NoOfCLIDriverConnection = (int?)payload?["noOfCLIDriverConnection"] ?? 1,
            CapabilityTags = payload?["capabilityTags"]?.ToObject<string[]>() ?? new string[0],
            ProductId = (string)payload?["productId"] ?? string.Empty,
        };
        // A true result always carries a fully built info, though any of its values may be
        // defaults.
        return true;
    }

    /// <summary>True when the value is inside this build's supported range [MIN, MAX].</summary>
    public static bool IsSupportedProtocolVersion(int protocolVersion)
    {
        // With both bounds at 1 only protocol 1 passes, so the 0 that TryParse fills in for a
        // missing protocolVersion is always rejected.
        return protocolVersion >= MIN_SUPPORTED_PROTOCOL_VERSION
            && protocolVersion <= MAX_KNOWN_PROTOCOL_VERSION;
    }
}
