/*
 * Sends control commands to the server over the connection inherited from BaseDriver. Each command
 * is serialised with Json.NET and sent without waiting through WsClient, and replies arrive later
 * as separate messages. It also runs a challenge-response handshake. SendHandshakeChallenge stores
 * a fresh random nonce and resets the status to Unknown. TryHandleHandshakeToken, which is fed
 * every incoming message, verifies the signed reply against that nonce and sets Verified or
 * Failed. The stored nonce links the two, so a challenge must be sent before the token that
 * answers it is handled.
 */
using AltTester.AltTesterSDK.Driver.Communication;
using AltTesterDesktop.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;

namespace AltTesterDesktop.Server
{
    /// <summary>
    /// Driver connection with the AltTester® Server used by the desktop application between start, stop and restart operations.
    /// </summary>
    public class DesktopControlDriver : BaseDriver
    {
        /// <summary>
        /// Unknown after each challenge, then Verified or Failed once a handshakeToken message has
        /// been processed.
        /// </summary>
        public ServerVerificationStatus VerificationStatus { get; private set; }

        /// <summary>Raised whenever the handshake status resolves (on the WebSocket thread).</summary>
        public event Action<ServerVerificationStatus> VerificationStatusChanged;

        /// <summary>The product id authenticated by the last successful handshake</summary>
        public string VerifiedProductId { get; private set; }

        /// <summary>
        /// Nonce of the most recent challenge; a new challenge replaces it, so a token that answers
        /// an older challenge is checked against the newer nonce.
        /// </summary>
        private string pendingNonce;

        /// <summary>
        /// The path is passed unchanged to BaseDriver.
        /// </summary>
        public DesktopControlDriver(string path) : base(path) { }

        /// <summary>
        /// <para>Ask the server for the connected apps. The response comes back asynchronously as an
        /// <see cref="ApplicationUpdate"/> message, not as the return value of this call.</para>
        /// </summary>
        public void SendGetApps()
        {
            var command = new Command<string>("getConnectedApps");
            string commandToSend = JsonConvert.SerializeObject(command);
            WsClient.Send(commandToSend);
        }

        /// <summary>
        /// Ask the server to move to a new port.
        /// </summary>
        public void SendChangePort(int newPort)
        {
            // The port is sent wrapped in PortParam; this method does not check the number itself.
            var command = new Command<string, PortParam<int>>("changePort", new PortParam<int>(newPort));
            var commandToSend = JsonConvert.SerializeObject(command);
            WsClient.Send(commandToSend);
        }

        /// <summary>
        /// Ask the server to shut down.
        /// </summary>
        public void SendShutdown()
        {
            var command = new Command<string>("shutdown");
            string commandToSend = JsonConvert.SerializeObject(command);
            WsClient.Send(commandToSend);
        }

        /// <summary>
        /// Disconnect one client-app on AltServer
        /// </summary>
        /// <param name="appId">Id of the client-app.</param>
        public void SendDisconnectApp(string appId)
        {
            var command = new Command<string, AppIdParam<string>>("disconnectApp", new AppIdParam<string>(appId));
            var commandToSend = JsonConvert.SerializeObject(command);
            WsClient.Send(commandToSend);
        }

        /// <summary>
        /// Disconnect one driver on AltServer
        /// </summary>
        /// <param name="driverId">Id of the driver.</param>
        /// <param name="appId">Id of the client-app.</param>
        public void SendDisconnectDriver(string driverId, string appId)
        {
            // Both ids are sent positionally in a two-value Param, driver id first and app id
            // second.
            var  param = new Param<string, string>(driverId, appId);
            var command = new Command<string, Param<string, string>>("disconnectDriver", param);
            var commandToSend = JsonConvert.SerializeObject(command);
            WsClient.Send(commandToSend);

        }

        /// <summary>
        /// Ask AltServer for details useful to calculate remaining days for license key.
        /// </summary>
        public void SendGetLicenseInfo()
        {
            var command = new Command<string>("getLicenseInfo");
            var commandToSend = JsonConvert.SerializeObject(command);
            WsClient.Send(commandToSend);
        }

        /// <summary>
        /// Start the signed  handshake: sends a fresh nonce and expects a handshakeToken message back.
        /// </summary>
        public void SendHandshakeChallenge()
        {
            // The nonce is stored before the status reset and the send, so a reply that arrives
            // immediately is already checked against it.
            pendingNonce = GenerateNonce();
            setVerificationStatus(ServerVerificationStatus.Unknown);
            var command = new ChallengeCommand<string, string>("handshakeChallenge", pendingNonce);
            WsClient.Send(JsonConvert.SerializeObject(command));
        }

        /// <summary>
        /// Feed every raw server message here; consumes the handshakeToken message when that's what this is.
        /// Runs on the WebSocket thread.
        /// </summary>
        public bool TryHandleHandshakeToken(string data)
        {
            JObject json;
            try
            {
                // Any message that is not valid JSON, or whose commandName is not handshakeToken,
                // returns false so the caller can handle it as an ordinary message.
                json = JObject.Parse(data);
            }
            catch (Exception)
            {
                return false;
            }

            if (json["commandName"]?.Value<string>() != "handshakeToken")
            {
                return false;
            }

            // Missing certs or sig fields become null and are passed to the verifier as they are.
            var certs = new HandshakeCerts
            {
                gpl = (string)json["certs"]?["gpl"],
                nongpl = (string)json["certs"]?["nongpl"]
            };
            string sig = (string)json["sig"];

            // Checked against the stored nonce. The product id is kept only on Ok with a non-empty
            // session product id, so a failed handshake leaves the previous VerifiedProductId in
            // place.
            var result = DesktopHandshakeVerifier.Verify(certs, sig, pendingNonce, out var session);
            if (result == DesktopHandshakeResult.Ok && string.IsNullOrEmpty(session.productId) == false)
            {
                VerifiedProductId = session.productId;
            }
            // The change event fires on every handled token, even when the status value does not
            // change.
            setVerificationStatus(result == DesktopHandshakeResult.Ok
                ? ServerVerificationStatus.Verified
                : ServerVerificationStatus.Failed);
            // True means the message was a handshake token and has been consumed, whatever the
            // verification result was.
            return true;
        }

        private void setVerificationStatus(ServerVerificationStatus status)
        {
            VerificationStatus = status;
            // Subscribers run synchronously on the thread that handled the message.
            VerificationStatusChanged?.Invoke(status);
        }

        /// <summary>
        /// Random URL-safe nonce for the handshake challenge.
        /// </summary>
        private static string GenerateNonce()
        {
            // 16 random bytes from a cryptographic generator give a 22-character token: base64 of
            // 16 bytes is 24 characters ending in two '=' that are trimmed, and + and / are
            // swapped for - and _.
            var bytes = new byte[16];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }

            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }
}
