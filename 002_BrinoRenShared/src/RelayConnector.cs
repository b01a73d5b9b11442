using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BrinoRen.Shared;

public static class RelayConnector
{
    public static async Task<(TcpClient Client, Stream Stream)> ConnectAsync(
        string relayServer, string fingerprint, CancellationToken cancellationToken)
    {
        if (!RelayProtocol.TryParseEndpoint(relayServer, out var host, out var port))
            throw new InvalidDataException("Indirizzo del server relay non valido.");

        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, cancellationToken);
            // TLS setup runs only after the TCP connect succeeds; any failure in either step
            // disposes the client before rethrowing.
            return (client, await SecureAsync(client, host, fingerprint, cancellationToken));
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public static async Task<Stream> SecureAsync(
        TcpClient client, string host, string fingerprint, CancellationToken cancellationToken)
    {
        var network = client.GetStream();
        // Without a fingerprint (a relay of the user's own) the plain TCP stream is returned and no
        // TLS is set up; one that is given but is not 64 hex digits refuses the relay instead.
        var expected = NormalizeFingerprint(fingerprint);
        if (expected.Length == 0 && !string.IsNullOrWhiteSpace(fingerprint))
            throw new AuthenticationException("Impronta del server relay non valida.");
        if (expected.Length == 0)
            return network;

        var tls = new SslStream(network, leaveInnerStreamOpen: false);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = host,
            RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                certificate is not null &&
                CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(expected),
                    SHA256.HashData(certificate.GetRawCertData()))
        }, cancellationToken);
        return tls;
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over the DER bytes, the same hash the pin check computes.
    /// </summary>
    public static string Fingerprint(X509Certificate2 certificate)
        => Convert.ToHexString(SHA256.HashData(certificate.RawData));

    public static string NormalizeFingerprint(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
            return "";
        // Separators are dropped, so "ab:cd..." and "AB CD..." normalize the same; any length
        // other than 64 gives empty.
        var hex = new string(fingerprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        return hex.Length == 64 ? hex : "";
    }

    public static string FormatFingerprint(string? fingerprint)
    {
        var hex = NormalizeFingerprint(fingerprint);
        // Groups of four, e.g. "ABCD1234..." becomes "ABCD 1234 ..." with 16 groups.
        return string.Join(' ', Enumerable.Range(0, hex.Length / 4).Select(index => hex[(index * 4)..(index * 4 + 4)]));
    }
}
