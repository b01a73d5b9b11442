/*
 * Shows an available release to the user and, if they confirm, downloads and launches its
 * installer. Without an installer URL it only offers to open the release page. Otherwise it asks
 * for confirmation, adding a warning when sessions are active, then awaits
 * AppUpdateChecker.DownloadInstallerAsync and starts the file through the shell. Download failures
 * of the filtered kinds fall back to offering the release page via OpenInBrowser.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;

namespace BrinoRen;

/// <summary>
/// Proposta di aggiornamento all'utente: download e avvio dell'installer.
/// </summary>
internal static class AppUpdateUi
    {
    /// <summary>
    /// Returns true only when Process.Start hands back a process. Declining either prompt or any
    /// handled failure returns false, and exceptions outside the filtered types reach the caller.
    /// </summary>
    public static async Task<bool> ConfirmAndInstallAsync(IWin32Window owner, AppUpdateRelease release, int activeSessions, Action<int> progress = null)
        {
        string notes = string.IsNullOrWhiteSpace(release.ReleaseNotes) ? jc.rz.e() : jc.rz.fW() + release.ReleaseNotes;
        string summary = $"{jc.rz.fw()}{jc.rz.z()}{jc.rz.fX()}{release.Version}{jc.rz.fx()}{AppUpdateChecker.CurrentVersion.ToString(3)}{jc.rz.CX()}{notes}";

        if (release.InstallerUrl == null)
            {
            if (MessageBox.Show(owner, summary + jc.rz.fY(), jc.rz.fy(), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                OpenInBrowser(owner, release.ReleaseUrl);
                }
            return false;
            }

        // Empty for zero or fewer sessions. Exactly one session uses a fixed piece, while a count
        // such as 3 is placed between two pieces.
        string sessionsWarning = activeSessions <= 0
            ? jc.rz.e()
            : jc.rz.fZ() + (activeSessions == 1 ? jc.rz.Ga() : $"{jc.rz.fz()}{activeSessions}{jc.rz.GA()}") + jc.rz.br();

        if (MessageBox.Show(owner, summary + jc.rz.GB() + sessionsWarning, jc.rz.fy(), MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
            return false;
            }

        string installerPath;
        try
            {
            // A non-null callback is wrapped in Progress<int>, which raises it on the context
            // captured here, so updates land on the calling thread. The token is None, so nothing
            // here cancels the download.
            installerPath = await AppUpdateChecker.DownloadInstallerAsync(release, progress == null ? null : new Progress<int>(progress), CancellationToken.None);
            }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or OperationCanceledException)
            {
            if (MessageBox.Show(owner, jc.rz.Gb() + AppUpdateChecker.DescribeFailure(ex) + jc.rz.GC(), jc.rz.y(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                OpenInBrowser(owner, release.ReleaseUrl);
                }
            return false;
            }

        // UseShellExecute lets the shell open the downloaded file by its association. The log
        // entry is written even when Process.Start returns null.
        try
            {
            using Process installer = Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            CrashLog.Record($"{jc.rz.Gc()}{release.Version}", null);
            return installer != null;
            }
        catch (Win32Exception ex)
            {
            MessageBox.Show(owner, jc.rz.GD() + ex.Message + jc.rz.Gd() + installerPath, jc.rz.y(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
            }
        }

    static void OpenInBrowser(IWin32Window owner, Uri url)
        {
        try
            {
            BrinoRen.Unattended.AppMode.StartBrowser(url.AbsoluteUri);
            }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
            MessageBox.Show(owner, jc.rz.x() + ex.Message + jc.rz.Y() + url.AbsoluteUri, jc.rz.y(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
