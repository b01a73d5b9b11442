using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRen;

/// <summary>
/// Checks the optional hand-curated notice file ("notice.json" next to "update.json").
/// It has its own signed envelope and expiry: a notice is metadata, not an update.
/// A notice that fails its signature is never shown.
/// </summary>
internal static class AppNoticeChecker
{
    private sealed class NoticeFile
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("level")] public string? Level { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("text")] public string? Text { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("expires")] public string? Expires { get; set; }
        [JsonPropertyName("signature")] public string? Signature { get; set; }
    }

    /// <summary>
    /// Redirects are off so the notice can only come from the update host itself; a redirect
    /// response is not a success status and yields null.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    })
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>The notice file lives alongside the update manifest on the same host.</summary>
    public static Uri? NoticeUrl
    {
        get
        {
            // A manifest URL that is relative or not HTTPS disables notices entirely.
            if (!Uri.TryCreate(AppUpdateChecker.ManifestUrl, UriKind.Absolute, out var manifest)
                || manifest.Scheme != Uri.UriSchemeHttps)
                return null;
            return new Uri(manifest, "notice.json");
        }
    }

    /// <summary>
    /// Fetches and verifies the notice. Null means none is showing: nothing published,
    /// an unsuccessful response, or any check — bounded small body, UTF-8 BOM tolerated,
    /// fields length-bounded, signature over a fixed-order payload binding every rendered
    /// byte (see <see cref="BrinoRen.Shared.UpdateSignature.NoticePayload"/>), notice not
    /// expired (by calendar day), HTTPS URL on the update host — failed.
    /// </summary>
    public static async Task<AppNotice?> FetchAsync(CancellationToken cancellationToken = default)
    {
        var url = NoticeUrl;
        if (url is null)
            return null;
        using var response = await Client
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode
            || response.Content.Headers.ContentLength > MaxSize)
            return null;
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // ContentLength can be absent or wrong, so the length is checked again on the bytes
        // actually read; anything over 16 KiB yields no notice.
        return bytes.Length > MaxSize ? null
            : TryParse(bytes, url.Host, DateTime.UtcNow);
    }

    private const int MaxSize = 16 * 1024;

    public static AppNotice? TryParse(ReadOnlySpan<byte> json, string updateHost,
        DateTime utcNow,
        string keyPem = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXuANVGRFWsQ9GK8yTCAP4ciMxdahwpWsCS5NrQ55xz3SXZc3AU+LHXodB7873J7nGNSSd/7cGgswecdt4ELfKQ==")
    {
        // The UTF-8 byte order mark is three bytes, so slicing 3 removes exactly the prefix that
        // StartsWith matched; without this the deserializer would reject the body.
        if (json.StartsWith("\uFEFF"u8)) json = json[3..];
        NoticeFile? file;
        try
        {
            file = JsonSerializer.Deserialize<NoticeFile>(json);
        }
        catch (JsonException)
        {
            return null;
        }
        // Id up to 64, title up to 120 and text up to 1500 characters, each non-empty; any other
        // level string rejects the whole notice.
        if (file is null || file.Id is not { Length: > 0 and <= 64 }
            || file.Title is not { Length: > 0 and <= 120 }
            || file.Text is not { Length: > 0 and <= 1500 }
            || file.Level is not (NoticeLevel.Info or NoticeLevel.Alert))
            return null;

        // Sign the raw values (Shared.UpdateSignature notice payload) — independent of
        // how the client renders or trims them, and closed against level-flip and
        // expiry-extension rewrites.
        var payload = BrinoRen.Shared.UpdateSignature.NoticePayload(
            file.Id, file.Level, file.Title, file.Text,
            file.Url ?? "", file.Expires ?? "");
        if (!BrinoRen.Shared.UpdateSignature.Verify(keyPem, payload, file.Signature))
            return null;

        // Signed calendar expiry: the notice is live through its Expires DAY.
        if (!DateTime.TryParseExact(file.Expires, "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal,
                out var expires)
            || utcNow.Date > expires.Date)
            return null;

        Uri? link = null;
        if (!string.IsNullOrEmpty(file.Url))
        {
            // Host comparison ignores case, matching how hosts compare; a different port on the
            // same host still passes.
            if (!Uri.TryCreate(file.Url, UriKind.Absolute, out link)
                || link.Scheme != Uri.UriSchemeHttps
                || !string.Equals(link.Host, updateHost, StringComparison.OrdinalIgnoreCase))
                return null; // the notice is the update-host's to speak on
        }
        // Only the Alert level is carried forward, as a flag; Info becomes false.
        return new AppNotice(file.Id, file.Level == NoticeLevel.Alert, file.Title, file.Text, link);
    }
}
