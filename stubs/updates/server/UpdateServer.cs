// Stand-in for the BrinoRen update server (the product's own server, not in this repo): serves over HTTPS on
// localhost the release manifest signed with a key of its own in UpdateSignature's format (update.json),
// the installer it names and notice.json beside it.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BrinoRen.Shared;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace BrinoRen.Updates;

internal static class Program
{
    private static readonly Dictionary<string, byte[]> Files = new();
    private static X509Certificate2 _certificate = null!;

    private static void Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (!int.TryParse(Option("--port") ?? "8443", out var port))
        {
            Console.Error.WriteLine("usage: BrinoRen.Updates.exe [--port N] [--version V] [--tamper]");
            Environment.Exit(2);
        }
        var version = Option("--version") ?? "2.0.0";
        // Its signing key and certificate are kept, so a build naming them stays good across restarts.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRen.Updates");
        Directory.CreateDirectory(folder);
        using var key = SigningKey(Path.Combine(folder, "signing.key"));
        _certificate = Certificate(folder);

        var site = $"https://localhost:{port}/";
        var installer = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrinoRen.Installer.exe"));
        var sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "");
        var notes = $"Release {version}, served by the update stand-in.";
        var signature = UpdateSignature.Sign(key, UpdateSignature.Payload(version, site, notes, site + "BrinoRen-setup.exe", sha256));
        // --tamper changes the notes after signing, as a rewrite on the way would.
        Files["/update.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version, releaseUrl = site, releaseNotes = args.Contains("--tamper") ? notes + " Changed." : notes,
            installerUrl = site + "BrinoRen-setup.exe", installerSha256 = sha256, signature,
        });
        Files["/BrinoRen-setup.exe"] = installer;
        // Signed with its own key, not the product's notice key, so the program fetches it and shows none.
        string id = "stand-in-" + DateTime.UtcNow.ToString("yyyyMMdd"), title = "Update stand-in notice",
            text = "Served by the update stand-in.", expires = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd");
        Files["/notice.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            id, level = "info", title, text, url = site, expires,
            signature = UpdateSignature.Sign(key, UpdateSignature.NoticePayload(id, "info", title, text, site, expires)),
        });

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"BrinoRen update stand-in: manifest {site}update.json (version {version})");
        Console.WriteLine($"public key: {Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())}");
        Console.WriteLine($"certificate: {Path.Combine(folder, "cert.pem")}");
        while (true)
            _ = ServeAsync(listener.AcceptTcpClient());
    }

    /// <summary>Answers one GET over TLS with a file above or 404, then closes.</summary>
    private static async Task ServeAsync(TcpClient client)
    {
        using (client)
        using (var tls = new SslStream(client.GetStream()))
        {
            try
            {
                await tls.AuthenticateAsServerAsync(_certificate);
                var reader = new StreamReader(tls, Encoding.ASCII);
                var request = await reader.ReadLineAsync() ?? "";
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                var parts = request.Split(' ');
                byte[]? body = null;
                var found = parts.Length == 3 && parts[0] == "GET" && Files.TryGetValue(parts[1], out body);
                Console.WriteLine($"{request} -> {(found ? 200 : 404)}");
                body = found ? body! : [];
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                await tls.WriteAsync(head, 0, head.Length);
                await tls.WriteAsync(body, 0, body.Length);
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException)
            {
                Console.WriteLine($"connection ended: {ex.Message}");
            }
        }
    }

    /// <summary>The ECDSA P-256 key the manifest is signed with: D, X and Y in base64, one a line.</summary>
    private static ECDsa SigningKey(string path)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(path))
        {
            var parts = File.ReadAllLines(path).Select(Convert.FromBase64String).ToArray();
            key.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = parts[0], Q = new ECPoint { X = parts[1], Y = parts[2] } });
        }
        else
        {
            var made = key.ExportParameters(true);
            File.WriteAllLines(path, new[] { made.D!, made.Q.X!, made.Q.Y! }.Select(part => Convert.ToBase64String(part)));
        }
        return key;
    }

    /// <summary>A self-signed certificate for localhost (RSA, five years): cert.pfx for serving, cert.pem to trust.</summary>
    private static X509Certificate2 Certificate(string folder)
    {
        var pfx = Path.Combine(folder, "cert.pfx");
        if (!File.Exists(pfx))
        {
            var random = new SecureRandom();
            var keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            var pair = keys.GenerateKeyPair();
            var name = new X509Name("CN=localhost");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
            generator.SetPublicKey(pair.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, "localhost")));
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("localhost", new AsymmetricKeyEntry(pair.Private), [new X509CertificateEntry(certificate)]);
            using (var file = File.Create(pfx))
                store.Save(file, [], random);
            using var pem = new StreamWriter(Path.Combine(folder, "cert.pem"));
            new PemWriter(pem).WriteObject(certificate);
        }
        return new X509Certificate2(pfx, "");
    }
}
