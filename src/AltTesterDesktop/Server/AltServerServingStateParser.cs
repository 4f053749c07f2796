/*
 * Recognises serving stop and resume lines in the server's log output by fixed marker substrings,
 * and extracts the text before a stop marker as the reason. It holds no state. For each stdout
 * line the process controller calls IsResumedLine first and TryGetStopReason second.
 */
using System;

namespace AltTesterDesktop.Server
{
    /// <summary>
    /// Recognizes the serving <c>stop/resume</c> log lines emitted by AltServer.
    /// </summary>
    public static class AltServerServingStateParser
    {
        /// <summary>
        /// Checked in order, and at most one prefix is removed.
        /// </summary>
        private static readonly string[] SEVERITY_PREFIXES = { "ERROR:", "WARNING:" };
        private const string STOPPED_MARKER = "Stopping the AltTester(R) Server until the subscription can be verified again.";
        private const string REMAINS_STOPPED_MARKER = "The AltTester(R) Server remains stopped";
        private const string RESTARTING_MARKER = "restarting the AltTester(R) Server.";

        /// <summary>
        /// True when the line says serving has resumed.
        /// </summary>
        public static bool IsResumedLine(string line)
        {
            // Ordinal substring match anywhere in the line; null counts as not resumed.
            return line != null && line.IndexOf(RESTARTING_MARKER, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// True when the line is a serving-stop line; <paramref name="reason"/> receives the stop reason,
        /// or null when the line carries none (a re-check can re-stop without stating why).
        /// </summary>
        public static bool TryGetStopReason(string line, out string reason)
        {
            reason = null;
            if (line == null)
            {
                return false;
            }

            // The first marker is tried before the second, and the reason is whatever text
            // precedes the marker that was found.
            var markerIndex = line.IndexOf(STOPPED_MARKER, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                markerIndex = line.IndexOf(REMAINS_STOPPED_MARKER, StringComparison.Ordinal);
            }

            if (markerIndex < 0)
            {
                return false;
            }

            // The logger prefixes the severity level; keep the plain reason text.
            var reasonText = line.Substring(0, markerIndex).Trim();
            // Example: "WARNING: X. " followed by the stopped marker yields reason "X.". A line
            // that starts with a marker yields a null reason but still returns true.
            foreach (var prefix in SEVERITY_PREFIXES)
            {
                if (reasonText.StartsWith(prefix, StringComparison.Ordinal))
                {
                    reasonText = reasonText.Substring(prefix.Length).Trim();
                    break;
                }
            }

            reason = string.IsNullOrEmpty(reasonText) ? null : reasonText;
            return true;
        }
    }
}
