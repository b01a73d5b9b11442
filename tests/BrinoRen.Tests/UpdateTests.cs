using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using BrinoRen.Shared;
using Xunit;

namespace BrinoRen.Tests;

/// <summary>
/// Signed releases and notices: AppUpdateChecker against answers served in-process, and
/// AppNoticeChecker.TryParse with a test key, the notice shown by Form1.
/// </summary>
public sealed class UpdateTests
{
    private const string Site = "https://updates.test/";
    /// <summary>
    /// One key per run signs the manifest and the notices; the checkers are pointed at its public
    /// half.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    [Fact]
    public async Task ReleaseIsTakenOnlyAsSignedAndItsInstallerOnlyByItsHash()
    {
        var installer = Encoding.UTF8.GetBytes("installer");
        // SHA-256 in hex without dashes, uppercase as BitConverter gives it, e.g. "AB-CD" becomes
        // "ABCD".
        var sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "");
        var signature = UpdateSignature.Sign(Key, UpdateSignature.Payload("99.0", Site, "Fixes.", Site + "setup.exe", sha256));
        // Only releaseNotes varies, so changed notes under the old signature must be refused.
        byte[] Manifest(string releaseNotes) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "99.0", releaseUrl = Site, releaseNotes, installerUrl = Site + "setup.exe", installerSha256 = sha256, signature,
        });
        var files = new Dictionary<string, byte[]> { ["/update.json"] = Manifest("Fixes."), ["/setup.exe"] = installer };
        // These settings are static, so they are saved and put back in finally for other tests.
        var saved = (AppUpdateChecker.ManifestUrl, AppUpdateChecker.PublicKey, AppUpdateChecker.Client);
        (AppUpdateChecker.ManifestUrl, AppUpdateChecker.PublicKey, AppUpdateChecker.Client) = (Site + "update.json", PublicKey, new HttpClient(new Served(files)));
        try
        {
            var release = await AppUpdateChecker.CheckAsync(default);
            Assert.Equal(new Version(99, 0), release!.Version);
            var path = await AppUpdateChecker.DownloadInstallerAsync(release, null, default);
            Assert.Equal(installer, File.ReadAllBytes(path));
            File.Delete(path);

            // Same release, other bytes at the URL: the hash check refuses them and leaves no file
            // behind.
            files["/setup.exe"] = Encoding.UTF8.GetBytes("another installer");
            await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdateChecker.DownloadInstallerAsync(release, null, default));
            Assert.False(File.Exists(path));

            files["/update.json"] = Manifest("Fixes. And a changed line.");
            var refused = await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdateChecker.CheckAsync(default));
            Assert.Equal("The update manifest's signature does not verify.", refused.Message);
        }
        finally
        {
            (AppUpdateChecker.ManifestUrl, AppUpdateChecker.PublicKey, AppUpdateChecker.Client) = saved;
        }
    }

    [Fact]
    public void NoticeIsShownOnlyWhenSignedByTheKeyCheckedAndLive()
    {
        // A fixed clock, so expiry is judged against a known day.
        var today = new DateTime(2030, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        byte[] Notice(string text, string expires, string? signedText = null) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            id = "n1", level = NoticeLevel.Info, title = "Maintenance", text, url = Site + "status", expires,
            signature = UpdateSignature.Sign(Key, UpdateSignature.NoticePayload("n1", NoticeLevel.Info, "Maintenance", signedText ?? text, Site + "status", expires)),
        });

        var notice = AppNoticeChecker.TryParse(Notice("Back at noon.", "2030-05-01"), "updates.test", today, PublicKey);
        // The form gets its own temp store, away from the user's.
        var dir = Path.Combine(Path.GetTempPath(), "brinoren-store-" + Guid.NewGuid().ToString("N"));
        using (var form = new Form1(new LocalStore(dir)))
        {
            form.ShowNotice(notice!);
            // Searches controls at any depth, since the notice may sit inside panels.
            static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
            Assert.Contains(All(form), control => control.Text == "Maintenance");
            Assert.Contains(All(form), control => control.Text == "Back at noon.");
        }
        Directory.Delete(dir, recursive: true);

        // The shown text differs from the signed text, so it is refused.
        Assert.Null(AppNoticeChecker.TryParse(Notice("Back at one.", "2030-05-01", signedText: "Back at noon."), "updates.test", today, PublicKey));
        // Expired the day before the fixed clock, so it is refused.
        Assert.Null(AppNoticeChecker.TryParse(Notice("Back at noon.", "2030-04-30"), "updates.test", today, PublicKey));
        // The program's own notice key refuses a notice signed by any other.
        Assert.Null(AppNoticeChecker.TryParse(Notice("Back at noon.", "2030-05-01"), "updates.test", today));
    }

    /// <summary>Answers each GET with the file at its path, or 404.</summary>
    private sealed class Served(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Only the path is matched; host and query are ignored.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
