using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BrinoRen.Unattended;

/// <summary>
/// The program's command names, the named objects shared between the service, the agent and the
/// window, and the Windows calls the unattended mode needs (kernel32, wtsapi32, shell32, user32, advapi32, sas).
/// </summary>
internal static class UnattendedNative
{
    // Commands and arguments Program.Main parses (args[0] is the command).
    public const string SetupCommand = "setup";
    public const string FromArgument = "--from";
    public const string ExportCommand = "export";
    public const string RemoveSetupCommand = "remove";
    public const string OpenFolderCommand = "open-folder";
    public const string MigrateLegacyCommand = "migrate";
    public const string DismissLegacyCommand = "dismiss";
    public const string ServiceCommand = "service";
    public const string AgentCommand = "agent";
    public const string QuietArgument = "--quiet";

    /// <summary>The installed service's name, and the image name its processes run under.</summary>
    public const string ServiceName = "BrinoRen";
    public const string ServiceExe = "BrinoRen";

    /// <summary>Held by the interactive window for its whole life: one window per session.</summary>
    public const string ControllerMutexName = @"Local\BrinoRen.Controller";
    /// <summary>Auto-reset event a second start sets to bring the running window forward.</summary>
    public const string ControllerShowEventName = @"Local\BrinoRen.Controller.Show";
    /// <summary>The agent's mutex; the session id is appended (one agent per session).</summary>
    public const string AgentMutexName = @"Global\BrinoRen.Agent.";

    public const uint InvalidSessionId = 0xFFFFFFFF;

    /// <summary>The session this process runs in.</summary>
    public static uint SessionId()
    {
        return ProcessIdToSessionId((uint)Process.GetCurrentProcess().Id, out uint id) ? id : InvalidSessionId;
    }

    /// <summary>The current process's session, or <see cref="InvalidSessionId"/> when it cannot be read.</summary>
    public static uint CurrentSessionIdOrInvalid()
    {
        try
        {
            return SessionId();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return InvalidSessionId;
        }
    }

    /// <summary>The session attached to the physical console (where the agent belongs).</summary>
    public static uint GetConsoleSessionId() => WTSGetActiveConsoleSessionId();

    /// <summary>
    /// True when <paramref name="sessionId"/> is an active session with a signed-in user at it
    /// (someone who can answer a consent prompt). Session 0 and an invalid id never are.
    /// </summary>
    public static bool HasInteractiveUser(uint sessionId)
    {
        if (sessionId == 0 || sessionId == InvalidSessionId)
        {
            return false;
        }

        try
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSConnectState, out IntPtr buffer, out uint bytes))
            {
                return false;
            }

            try
            {
                return bytes >= 4 && Marshal.ReadInt32(buffer) == WTSActive;
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts <paramref name="commandLine"/> in <paramref name="sessionId"/> on its interactive desktop,
    /// with this process's own token (the service's SYSTEM token) moved to that session, so the agent
    /// keeps SYSTEM's rights while it can show windows to the user there. Throws Win32Exception.
    /// </summary>
    public static void StartInSession(uint sessionId, string commandLine)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAccessForAgent, out IntPtr own))
        {
            throw new Win32Exception();
        }

        IntPtr primary = IntPtr.Zero;
        try
        {
            if (!DuplicateTokenEx(own, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary)
                || !SetTokenInformation(primary, TokenSessionId, ref sessionId, sizeof(uint)))
            {
                throw new Win32Exception();
            }

            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(primary, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref startup, out ProcessInformation process))
            {
                throw new Win32Exception();
            }

            CloseHandle(process.hProcess);
            CloseHandle(process.hThread);
        }
        finally
        {
            CloseHandle(own);
            if (primary != IntPtr.Zero)
            {
                CloseHandle(primary);
            }
        }
    }

    /// <summary>
    /// Restarts the computer: enables the shutdown privilege on this process's token (the agent's
    /// SYSTEM token holds it), then asks Windows to reboot. False when either step fails.
    /// </summary>
    public static bool Restart()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out IntPtr token))
        {
            return false;
        }

        try
        {
            var privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = SePrivilegeEnabled };
            return LookupPrivilegeValue(null, "SeShutdownPrivilege", out privileges.Luid)
                && AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                && ExitWindowsEx(EwxReboot, ShutdownReasonPlanned);
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x00000002;
    private const uint EwxReboot = 0x00000002;
    private const uint ShutdownReasonPlanned = 0x80000000; // SHTDN_REASON_FLAG_PLANNED, major and minor "other"

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    private const uint TokenAccessForAgent = 0x0002 | 0x0008 | 0x0001 | 0x0100 | 0x0080; // duplicate, query, assign primary, adjust session id, adjust default
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenSessionId = 12;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);

    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState, int length, IntPtr previousState, IntPtr returnLength);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ExitWindowsEx(uint flags, uint reason);

    private const int WTSConnectState = 8;
    private const int WTSActive = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("shell32.dll")]
    public static extern int SHGetKnownFolderPath(in Guid folderId, uint flags, IntPtr token, out IntPtr path);

    /// <summary>Sends Ctrl+Alt+Del into the session (asUser false: as a service or SYSTEM).</summary>
    [DllImport("sas.dll")]
    public static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);

    /// <summary>Blocks (true) or unblocks the keyboard and mouse; only the blocking thread can unblock.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BlockInput([MarshalAs(UnmanagedType.Bool)] bool block);

    /// <summary>Lets the process given (-1 = any) take the foreground, so a running window can come forward.</summary>
    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AllowApplicationForegroundActivation(int processId);
}
