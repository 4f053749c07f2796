/*
 * The outcome of starting the local server: success or the failure code and message, and on
 * success what the server reported (port, secure mode, licence, engine, connection caps, tags).
 */
namespace AltTesterDesktop.Server
{
    public class ServerStartResult
    {
        public bool Success { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public int Port { get; set; }
        public bool IsSecure { get; set; }
        public string LicenseType { get; set; }
        public string GameEngine { get; set; }
        public int NoOfAppConnection { get; set; }
        public int NoOfDriverConnection { get; set; }
        public int NoOfMCPDriverConnection { get; set; }
        public int NoOfCLIDriverConnection { get; set; }
        public string[] CapabilityTags { get; set; }
        public int ProductId { get; set; }
    }
}
