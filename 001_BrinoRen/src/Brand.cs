/*
 * Holds the brand constants and two helpers that open the contact link and the website. When
 * nothing can open a link, each helper copies text to the clipboard and shows an information box
 * instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace BrinoRen;

/// <summary>
/// Dati del marchio e contatto.
/// </summary>
internal static class Brand
    {
    public const string Name = "BrinoRen";
    public const string Tagline = "Assistenza remota";
    public const string Website = "https://assistenza.example";
    public const string ContactEmail = "info@assistenza.example";

    public static void OpenContact(IWin32Window owner = null)
        {
        try
            {
            // The escaped piece is made valid inside the URI. The empty using block only disposes
            // the returned Process handle, which may be null.
            using (Process.Start(new ProcessStartInfo(jc.rz.Z() + Uri.EscapeDataString(jc.rz.z())) { UseShellExecute = true }))
                {
                }
            }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
            // Clipboard.SetText needs an STA thread, so both helpers belong on the UI thread.
            Clipboard.SetText(jc.rz.aA());
            MessageBox.Show(owner, jc.rz.aa(), jc.rz.z(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

    public static void OpenWebsite(IWin32Window owner = null)
        {
        try
            {
            // Only Win32Exception and InvalidOperationException trigger the clipboard fallback;
            // any other failure propagates to the caller.
            BrinoRen.Unattended.AppMode.StartBrowser(Website);
            }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
            // As with the contact: when nothing can open the link, the address goes to the clipboard.
            Clipboard.SetText(Website);
            MessageBox.Show(owner, "No browser could be opened. The website address was copied to the clipboard:\n" + Website, Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
