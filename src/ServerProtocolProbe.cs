/*
 * Checks whether a server port speaks TLS or raw HTTP, to tell if it clashes with the requested
 * secure mode. Each probe opens its own TcpClient, bounds each blocking step with the shared
 * timeout through completesWithin, and disposes the connection before it returns. Any refusal,
 * timeout or error becomes false.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

public static class ServerProtocolProbe
{
    /// <summary>
    /// This caps the connect, the handshake and each single read, so one probe can take several
    /// multiples of two seconds in total.
    /// </summary>
    private static readonly TimeSpan probeTimeout = TimeSpan.FromSeconds(2);

    // True when the transport shape clashes with the requested mode: secure mode should
    // reject raw HTTP, and a cleartext server should not accept a TLS handshake.
    public static bool IsSecureModeMismatch(string host, int port, bool secureMode)
    {
        // An unreachable or silent port makes both probes return false, so it is never reported as
        // a mismatch.
        return secureMode ? AnswersPlainHttp(host, port) : AcceptsTlsHandshake(host, port);
    }

    // Measures whether the port speaks TLS: any completed handshake counts, so the
    // server certificate is not validated.
    public static bool AcceptsTlsHandshake(string host, int port)
    {
        try
        {
            using (var client = new TcpClient())
            {
                if (!completesWithin(client.ConnectAsync(host, port)))
                    return false;
                using (var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
                {
                    // If the handshake fails, Wait throws an AggregateException and the catch
                    // turns it into false, so only a completed handshake gives true.
                    return completesWithin(ssl.AuthenticateAsClientAsync(host));
                }
            }
        }
        catch
        {
            return false;
        }
    }

    // Measures whether the port speaks raw HTTP by reading the "HTTP/" status line an
    // HTTP server returns to any incoming request.
    public static bool AnswersPlainHttp(string host, int port)
    {
        try
        {
            using (var client = new TcpClient())
            {
                if (!completesWithin(client.ConnectAsync(host, port)))
                    return false;
                NetworkStream stream = client.GetStream();
                // Each Read blocks for at most two seconds; on timeout it throws IOException,
                // which ends in the catch as false.
                stream.ReadTimeout = (int)probeTimeout.TotalMilliseconds;
                byte[] request = Encoding.ASCII.GetBytes(string.Format(
                    "GET / HTTP/1.1\r\nHost: {0}:{1}\r\nConnection: close\r\n\r\n", host, port));
                stream.Write(request, 0, request.Length);
                byte[] responseStart = new byte[5];
                int received = 0;
                // Keep reading until five bytes arrive, because TCP may split them; a zero return
                // means the peer closed first.
                while (received < responseStart.Length)
                {
                    int read = stream.Read(responseStart, received, responseStart.Length - received);
                    if (read == 0)
                        break;
                    received += read;
                }
                // Example: a reply that starts with HTTP/1.1 400 gives true; a shorter reply or
                // any other first five bytes gives false.
                return received == responseStart.Length && Encoding.ASCII.GetString(responseStart) == "HTTP/";
            }
        }
        catch
        {
            return false;
        }
    }

    // Waits for the task; on timeout it abandons it and swallows any late exception so it
    // never surfaces as an unobserved task fault.
    private static bool completesWithin(Task task)
    {
        if (task.Wait(probeTimeout))
            return true;
        task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        return false;
    }
}
