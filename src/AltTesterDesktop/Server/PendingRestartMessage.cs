/*
 * Turns flags for pending restart-required changes into one sentence. Each pending change adds a
 * phrase, the phrases are joined in a fixed order, and a dropped-connections notice is appended
 * when clients are connected.
 */
using System.Collections.Generic;

namespace AltTesterDesktop.Server
{
    /// <summary>
    /// Builds the restart banner the UI shows after a restart-required change while serving.
    /// </summary>
    public static class PendingRestartMessage
    {
        /// <summary>
        /// Message for the given restart-required pending changes, or an empty string when none are pending.
        /// </summary>
        public static string Compose(bool portPending, string portText,
            bool secureModePending, bool secureModeRequested, bool certificatePending, int connectionCount)
        {
            // Phrases are collected in the order port, secure mode, certificate.
            var reasons = new List<string>();
            if (portPending)
            {
                reasons.Add($"port {portText}");
            }

            if (secureModePending)
            {
                reasons.Add(secureModeRequested ? "secure server" : "non secure server");
            }

            if (certificatePending)
            {
                reasons.Add("the selected certificate");
            }

            if (reasons.Count == 0)
            {
                return string.Empty;
            }

            // Example: port 5000 and certificate pending with 1 connection gives "Restart required
            // to use port 5000 and the selected certificate (1 connection will be dropped)". A
            // count of zero or less adds nothing.
            var dropNotice = connectionCount > 0
                ? $" ({connectionCount} connection{(connectionCount == 1 ? "" : "s")} will be dropped)"
                : string.Empty;
            return $"Restart required to use {joinReasons(reasons)}{dropNotice}";
        }

        private static string joinReasons(List<string> reasons)
        {
            if (reasons.Count == 1)
            {
                return reasons[0];
            }

            var lastIndex = reasons.Count - 1;
            // Three reasons become "a, b and c", with no comma before the final "and".
            return string.Join(", ", reasons.GetRange(0, lastIndex)) + " and " + reasons[lastIndex];
        }
    }
}
