using System.ComponentModel;
using System.Diagnostics;

namespace BrinoRen.Unattended;

/// <summary>How this process runs, and opening folders and links from it.</summary>
internal static class AppMode
{
    /// <summary>True in the SYSTEM agent the service starts in the user's session (Program's agent entry).</summary>
    public static bool IsServiceAgent { get; set; }

    /// <summary>Shows a folder in the file manager. Throws Win32Exception when nothing can open it.</summary>
    public static void OpenFolder(string folder) => Open(folder);

    /// <summary>Opens a page or file address in the browser. Throws Win32Exception when nothing can open it.</summary>
    public static void StartBrowser(string target) => Open(target);

    /// <summary>Opens a link from a chat line; a failure is told to the user, never thrown.</summary>
    public static void OpenUrl(string url)
    {
        try
        {
            Open(url);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show("Could not open the link: " + url + "\n" + ex.Message, Brand.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The shell's default handler. Mono's shell execute on Linux knows no file or URL handlers, so
    /// there xdg-open is used when present.
    /// </summary>
    private static void Open(string target)
    {
        string? xdgOpen = Environment.OSVersion.Platform == PlatformID.Unix
            ? (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
                .Where(dir => dir.Length > 0).Select(dir => Path.Combine(dir, "xdg-open")).FirstOrDefault(File.Exists)
            : null;
        var start = xdgOpen is null
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            // Single quotes keep the target one argument, whatever it holds.
            : new ProcessStartInfo(xdgOpen, "'" + target.Replace("'", "'\\''") + "'") { UseShellExecute = false };
        using (Process.Start(start))
        {
        }
    }
}
