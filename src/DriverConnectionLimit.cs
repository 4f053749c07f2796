/// Pure helpers for the Desktop UI's "server has reached the configured
/// number of driver connections" affordance. No filesystem I/O, no Unity — testable
/// in plain NUnit.
using System;

/// <summary>
/// Pure helpers behind the "maximum number of connected drivers reached" indicator and the
/// matching connect-rejected message. Stateless — inputs in, decision out, no filesystem or
/// Unity dependency.
/// </summary>
public static class DriverConnectionLimit
{
    // Substring the server embeds inside its connection-closed reason when a driver
    // is rejected against the configured cap.
    private const string SERVER_LIMIT_REASON_MARKER = "Limit exceeded";

    // Prefix split off the underlying close reason before rendering, so the displayed
    // message is focused on the limit context instead of the wire prefix.
    private const string SERVER_REASON_PREFIX = "Connection closed by AltTester(R) Server with reason: ";

    // Single source of truth for the limit-reached wording.
    private const string LIMIT_REACHED_HEADLINE = "Maximum number of connected drivers reached.";

    /// <summary>
    /// True when the connected driver count has reached or passed the configured maximum. A max
    /// of 0 or less means "no cap" — never reports limit-reached.
    /// </summary>
    public static bool IsLimitReached(int connectedDrivers, int maxDrivers)
    {
        // A positive cap counts as reached at equality, e.g. 1 connected of max 1 gives true and 0
        // of max 1 gives false; any count with max 0 or -1 gives false.
        return maxDrivers > 0 && connectedDrivers >= maxDrivers;
    }

    /// <summary>
    /// User-visible string shown when the driver limit has been reached. Returned as a
    /// constant rather than a formatter so every surface reads the same wording.
    /// </summary>
    public static string BuildLimitReachedMessage()
    {
        return LIMIT_REACHED_HEADLINE;
    }

    /// <summary>
    /// Detects the server's "Connection closed by AltTester(R) Server with reason: Limit exceeded [..]"
    /// message received when the driver was rejected against the cap. Strips the wire prefix and
    /// a trailing period so the display reads cleanly
    /// (e.g. "Maximum number of connected drivers reached. Limit exceeded [Max 1]").
    /// </summary>
    public static bool TryBuildLimitExceededMessage(string exceptionMessage, out string message)
    {
        // Null on every false path, so callers should read it only after a true return.
        message = null;
        // Only messages containing the exact, case-sensitive "Limit exceeded" marker qualify;
        // anything else, including null or empty, returns false.
        if (string.IsNullOrEmpty(exceptionMessage) ||
            exceptionMessage.Contains(SERVER_LIMIT_REASON_MARKER) == false)
        {
            return false;
        }

        string reason = exceptionMessage;
        // Ordinal search; when the wire prefix is absent the whole message is kept as the reason,
        // and when present everything up to and including it is dropped.
        int prefix = reason.IndexOf(SERVER_REASON_PREFIX, StringComparison.Ordinal);
        if (prefix >= 0)
        {
            reason = reason.Substring(prefix + SERVER_REASON_PREFIX.Length);
        }
        // Trim runs before the period check, so a period followed by whitespace still counts as
        // trailing.
        reason = reason.Trim();
        // Drop a single trailing period, if present.
        if (reason.EndsWith(".", StringComparison.Ordinal))
        {
            reason = reason.Substring(0, reason.Length - 1);
        }

        // Traced: "Connection closed by AltTester(R) Server with reason: Limit exceeded [Max 1]."
        // becomes "Maximum number of connected drivers reached. Limit exceeded [Max 1]"; the
        // literal repeats LIMIT_REACHED_HEADLINE plus a space.
        message = "Maximum number of connected drivers reached. " + reason;
        return true;
    }
}
