using System.ComponentModel;
using BrinoRen.Unattended;

namespace BrinoRen.UI;

/// <summary>
///     The help page is embedded into the executable. It is extracted to the temp folder on demand and opened in the
///     browser, optionally at an anchor.
/// </summary>
internal static class HelpLauncher
{
    /// <param name="owner">The form to report a startup failure on.</param>
    /// <param name="anchor">
    ///     Optional fragment appended to the page address (<c>#<i>anchor</i></c>). Without it the whole page is opened.
    /// </param>
    public static void Open(IWin32Window owner, string? anchor = null)
    {
        try
        {
            using var stream = typeof(HelpLauncher).Assembly.GetManifestResourceStream("documentazione.html")
                               ?? throw new FileNotFoundException("help page not found in the executable");

            // The folder is always the process temp path, whatever UserFolders.Temp would give.
            var folder = Path.Combine(Path.GetTempPath(), "BrinoRen");
            Directory.CreateDirectory(folder);

            var path = Path.Combine(folder, "documentazione.html");
            // File.Create truncates an existing copy, so each call writes the current embedded
            // page.
            using (var file = File.Create(path))
            {
                stream.CopyTo(file);
            }

            // With an anchor the page is opened through its file URI, so the fragment is kept.
            var target = path;
            if (anchor is not null)
            {
                target = new Uri(path).AbsoluteUri + "#" + anchor;
            }

            AppMode.StartBrowser(target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Only I/O, access and process-start failures are reported; any other exception
            // reaches the caller.
            MessageBox.Show(owner, "Impossibile aprire la documentazione: " + ex.Message, "BrinoRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
