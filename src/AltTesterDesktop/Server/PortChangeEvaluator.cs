/*
 * Decides whether a port change request can go ahead. It checks, in order, that a server is
 * running, that the text is a whole number from 1 to 65535, that it differs from the current port,
 * and optionally that the port is free on this machine. Availability is probed by briefly binding
 * a TCP listener.
 */
using System.Net;
using System.Net.Sockets;

namespace AltTesterDesktop.Server
{
    /// <summary>
    /// Verifies the conditions required before changing the port of AltServer.Console for which a running instance is necessary.
    /// </summary>
    public static class PortChangeEvaluator
    {
        /// <summary>Lowest TCP port the server may listen on.</summary>
        public const int MIN_PORT = 1;
        /// <summary>Highest TCP port the server may listen on.</summary>
        public const int MAX_PORT = 65535;

        /// <summary>
        /// Validate the user input against the current serving state and, when requested, the local port availability.
        /// </summary>
        public static PortChangeDecision Evaluate(string portText, int currentPort, bool serverIsRunning, bool checkAvailability,
            out int newPort)
        {
            // newPort stays 0 for NoRunningServer and InvalidPort, and holds the parsed value for
            // SamePort and every later outcome.
            newPort = 0;
            if (serverIsRunning == false)
            {
                return PortChangeDecision.NoRunningServer;
            }

            // Example: "80a" or "70000" gives InvalidPort, and "8080" with a current port of 8080
            // gives SamePort.
            if (int.TryParse(portText, out var parsedPort) == false || parsedPort < MIN_PORT || parsedPort > MAX_PORT)
            {
                return PortChangeDecision.InvalidPort;
            }

            newPort = parsedPort;
            if (parsedPort == currentPort)
            {
                return PortChangeDecision.SamePort;
            }

            // The probe is skipped when checkAvailability is false, and its answer only reflects
            // the moment of the check.
            if (checkAvailability && IsPortAvailable(parsedPort) == false)
            {
                return PortChangeDecision.PortInUse;
            }

            return PortChangeDecision.Ready;
        }

        /// <summary>
        /// <para>True when the port can be taken: both the wildcard and the loopback</para>
        /// <para>interface are bindable (AltServer.Console listens on both).</para>
        /// </summary>
        public static bool IsPortAvailable(int port)
        {
            // Both binds must succeed, and because of short-circuiting the loopback bind is only
            // tried when the wildcard bind worked.
            return canBind(IPAddress.Any, port) && canBind(IPAddress.Loopback, port);
        }

        private static bool canBind(IPAddress address, int port)
        {
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(address, port);
                // A successful Start proves the port is free; the finally block stops the listener
                // at once so the port is released again.
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                // Only SocketException counts as unavailable; any other exception propagates to
                // the caller.
                return false;
            }
            finally
            {
                listener?.Stop();
            }
        }
    }
}
