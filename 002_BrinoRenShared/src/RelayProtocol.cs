using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoRen.Shared;

public sealed class RelayMessage
{
    public string Op { get; set; } = "";
    public string? Id { get; set; }
    public string? Key { get; set; }
    public string? Target { get; set; }
    public string? Token { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? Machine { get; set; }
    public List<string>? Endpoints { get; set; }
    // Stato di presenza: destinatario online nella rotta e dettaglio a più destinatari.
    public bool? Online { get; set; }
    public List<string>? Targets { get; set; }
    public List<string>? OnlineIds { get; set; }
    public string? Binding { get; set; }
    public string? Version { get; set; }
    public string? Name { get; set; }
    public string? User { get; set; }
    public string? License { get; set; }
}

// Protocollo di signaling del server relay: buste JSON in frame uguali al resto.
public static partial class RelayProtocol
{
    public const int DefaultPort = 7070;
    public const int MaxMessageLength = 16384;
    // Limite dell'interrogazione di presenza.
    public const int MaxStatusTargets = 200;

    /// <summary>
    /// Web defaults give camelCase names; null fields are left out, so unset options add nothing to
    /// the frame.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static Func<string?>? ClientLicense { get; set; }

    public static Task SendAsync(Stream stream, RelayMessage message, CancellationToken cancellationToken)
    {
        // A license the caller has already set wins; otherwise the provider fills it in, and this
        // changes the message passed in.
        if (message.License is null)
        {
            var license = ClientLicense?.Invoke();
            if (!string.IsNullOrEmpty(license))
                message.License = license;
        }
        return Framing.WriteFrameAsync(stream, JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions), cancellationToken);
    }

    public static async Task<RelayMessage?> ReceiveAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Incoming relay frames are limited to 16384 bytes; a null frame means the stream closed
        // and is passed on as null.
        var frame = await Framing.ReadFrameAsync(stream, MaxMessageLength, cancellationToken);
        return frame is null
            ? null
            : JsonSerializer.Deserialize<RelayMessage>(frame, JsonOptions)
              ?? throw new InvalidDataException("Messaggio del relay non valido.");
    }

    public static async Task<RelayMessage?> ReceiveAsync(
        Stream stream, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Linked so that either the caller's cancellation or the timeout stops the read.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        return await ReceiveAsync(stream, timeoutSource.Token);
    }

    public static string AttestationBinding(byte[] channelBinding)
    {
        // The fixed prefix keeps this hash separate from other uses of the same channel binding.
        var prefix = Encoding.ASCII.GetBytes("nd-attest-v1");
        var buffer = new byte[prefix.Length + channelBinding.Length];
        prefix.CopyTo(buffer, 0);
        channelBinding.CopyTo(buffer, prefix.Length);
        return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(buffer));
    }

    public static bool IsValidRemoteId(string? id)
        => id is { Length: 9 } && id[0] != '0' && id.All(char.IsAsciiDigit);

    public static string NormalizeRemoteId(string text)
        => new string(text.Where(character => !char.IsWhiteSpace(character) && character != '-').ToArray());

    /// <summary>
    /// Invalid ids are returned unchanged, null included; valid ones are shown as "123 456 789".
    /// </summary>
    public static string? FormatRemoteId(string? id)
        => !IsValidRemoteId(id) ? id : $"{id![..3]} {id[3..6]} {id[6..]}";

    public static bool TryParseEndpoint(string? text, out string host, out int port)
    {
        host = "";
        port = DefaultPort;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        text = text.Trim();
        var separator = text.LastIndexOf(':');
        // Only a single colon is treated as a port separator, so IPv6 literals with several colons
        // are kept whole as the host.
        if (separator > 0 && text.IndexOf(':') == separator)
        {
            // A port outside 1 to 65535 or one that does not parse fails the whole parse.
            if (!int.TryParse(text[(separator + 1)..], out port) || port is < 1 or > 65535)
                return false;
            text = text[..separator];
        }

        host = text;
        // The host must be a recognizable DNS name or IP address; the port defaults to 7070.
        return host.Length > 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown;
    }
}
