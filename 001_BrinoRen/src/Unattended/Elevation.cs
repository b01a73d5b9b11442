using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

namespace BrinoRen.Unattended;

/// <summary>
/// A viewer's "restart with administrator credentials": the credentials are checked with a logon,
/// then this program leaves and starts again as that account once this process has ended (so the
/// new instance does not meet this one's window mutex). The viewer reconnects to the restarted host.
/// </summary>
internal static class Elevation
{
    /// <summary>Delay before leaving, so the session can still send its reply and the restart notice.</summary>
    private const int ExitDelayMilliseconds = 2000;

    /// <summary>
    /// Called on the UI thread (HostSessionOptions.ElevateWithCredentials). Ok when the restart is
    /// under way; otherwise Error says why nothing happens.
    /// </summary>
    public static (bool Ok, string Error) TryCreate(string user, string password)
    {
        if (AppMode.IsServiceAgent)
        {
            return (false, "The host already runs with system rights.");
        }

        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
        {
            return (false, "A user name and a password are needed.");
        }

        string? exe = Environment.ProcessPath;
        if (exe is null)
        {
            return (false, "The program's path is unknown.");
        }

        // "DOMAIN\user", "user@domain" (no separate domain) or a local account.
        string? domain = null;
        string name = user.Trim();
        int slash = name.IndexOf('\\');
        if (slash >= 0)
        {
            domain = name[..slash];
            name = name[(slash + 1)..];
        }
        else if (!name.Contains('@'))
        {
            domain = ".";
        }

        try
        {
            if (!LogonUser(name, domain, password, Logon32LogonInteractive, Logon32ProviderDefault, out IntPtr token))
            {
                return (false, new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }

            UnattendedNative.CloseHandle(token);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (false, "Signing in with other credentials is not available on this system.");
        }

        var secure = new SecureString();
        foreach (char c in password)
        {
            secure.AppendChar(c);
        }

        secure.MakeReadOnly();
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            UserName = name,
            Domain = domain == "." ? null : domain,
            Password = secure,
            LoadUserProfile = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                Process.Start(start)?.Dispose();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                CrashLog.Write("Restart with administrator credentials failed: " + ex.Message);
            }
        };
        var timer = new System.Windows.Forms.Timer { Interval = ExitDelayMilliseconds };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            Application.Exit();
        };
        timer.Start();
        return (true, "");
    }

    private const int Logon32LogonInteractive = 2;
    private const int Logon32ProviderDefault = 0;

    [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LogonUser(string user, string? domain, string password, int logonType, int logonProvider, out IntPtr token);
}
