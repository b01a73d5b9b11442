using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using BrinoRen.Shared;
using BrinoRen.Unattended;
using QRCoder;

namespace BrinoRen;

/// <summary>
/// Persisted operator state.
/// The relay-server URL is operator-editable (default is seeded from the store's
/// KnownRelays); it is never set by the invitation code. Every field has a default so
/// an existing store.json keeps loading after an upgrade.
/// </summary>
internal sealed class StoreData
{
    public string InstallationId { get; set; } = "";
    public string RemoteId { get; set; } = "";
    public string RemoteKey { get; set; } = "";
    public string RelayServer { get; set; } = "";

    /// <summary>
    /// Currently-held RPL2 license token (signed by RelaySystem.Store).
    /// Empty when the install is in free-trial mode.
    /// </summary>
    public string LicenseKey { get; set; } = "";

    /// <summary>True when the operator has explicitly typed a value into the relay-server
    /// box this install. False means the field still holds the seeded Store default, and
    /// future Store updates may overwrite it; once true, the operator's choice is sticky.
    /// Unset on existing installs, which are treated as not-customized — so a new store
    /// default still reaches them on their next payload.</summary>
    public bool? RelayServerCustomized { get; set; }

    // --- Unattended connections ---

    /// <summary>Trusted-host → key map, delivered through the Store. These keys are
    /// something this install's controller trusts; giving a Unattended Remote Service host
    /// its key is what pairs the un-paired RC5 profile, so the host registers on its next
    /// check-in. Treated as DATA: host and key are validated before use.</summary>
    public Dictionary<string, string> HostKeys { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The machine this controller connects from — computed from the machine's
    /// own data (see Unattended.MachineFingerprint) and never a UI editor: typing a
    /// value here would cut this controller off from agents that fingerprint the new
    /// value.</summary>
    public string MachineBinding { get; set; } = "";

    public List<string> AllowedCallers { get; set; } = new();
    public bool OnlyAllowedCallers { get; set; }
    public bool SuggestSaveAfterConnection { get; set; } = true;
    public List<string> DismissedNotices { get; set; } = new();
    public List<MachineEntry> Machines { get; set; } = new();
    public List<HistoryEntry> History { get; set; } = new();

    // --- Sessions ---

    /// <summary>Clipboard sharing is on by default — that is what a support session is
    /// for. Opt OUT per machine (ClipboardEnabled) or per session, not in a hidden setting.</summary>
    public bool ClipboardEnabledByDefault { get; set; } = true;

    /// <summary>How many NEW outgoing sessions may be underway at once — a NEW connect
    /// beyond this is refused. An existing session is untouched by the cap.</summary>
    public int MaxConcurrentOutgoing { get; set; } = 4;

    /// <summary>Where recordings are saved; blank uses Documents\BrinoRen Recordings.</summary>
    public string RecordingFolder { get; set; } = "";

    /// <summary>Recording & transfer quality: 0 Good / 1 Better / 2 Best — drives video
    /// bitrate and the transfer compression.</summary>
    public int VideoQuality { get; set; } = 1;
}

/// <summary>
/// One saved computer. ProtectedPassword holds a base64 DPAPI blob (CurrentUser scope)
/// and is decrypted only in memory, only when needed to build a connection offer —
/// never logged, never copied anywhere.
/// </summary>
internal sealed class MachineEntry
{
    public string Name { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string Notes { get; set; } = "";
    public string UserName { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";

    /// <summary>A short label the user groups machines by (the grid's "Tag" column).</summary>
    public string GroupName { get; set; } = "";

    /// <summary>True when a password is saved. Note Manager builds its own column values,
    /// so this derived flag must be computed inside the object — the JSON serializer would
    /// otherwise keep treating the old stored string as a second "PasswordProtected" column.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string PasswordSaved =>
        string.IsNullOrEmpty(ProtectedPassword) ? "" : Ui.YesText;

    public DateTime AddedAt { get; set; }
    public DateTime? LastConnectedAt { get; set; }
}

/// <summary>One recent connection attempt.</summary>
internal sealed class HistoryEntry
{
    public DateTime OccurredAt { get; set; }
    public string MachineName { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string Result { get; set; } = "";
}

internal static class Program
{
    /// <summary>Manual-reset event the service signals when the logged-on user's desktop becomes
    /// the active one, so the app can re-show its window after sitting minimised through the lock.</summary>
    internal const string ShowWindowEventName = @"Local\BrinoRen.ShowWindow";

    const string DisplayName = "BrinoRen";

    [STAThread]
    static int Main(string[] args)
    {
        string command = args.Length > 0 ? args[0] : "";

        if (command == Unattended.UnattendedNative.ServiceCommand)
        {
            ServiceBase.Run(new BrinoRenService());
            return 0;
        }
        if (command == Unattended.UnattendedNative.AgentCommand)
            return Agent();
        if (command == Unattended.UnattendedNative.SetupCommand)
            return SetupCommand(args.Length > 2 && args[1] == Unattended.UnattendedNative.FromArgument ? args[2] : null);
        if (command == Unattended.UnattendedNative.MigrateLegacyCommand)
        {
            ApplicationConfiguration.Initialize();
            string migrationMessage = Unattended.LegacyMigration.Migrate();
            // Passing the quiet argument anywhere on the command line suppresses the message box,
            // which lets the command run unattended.
            if (!args.Contains(Unattended.UnattendedNative.QuietArgument))
                MessageBox.Show(migrationMessage, DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        if (command == Unattended.UnattendedNative.ExportCommand)
        {
            ApplicationConfiguration.Initialize();
            string exportMessage;
            try { exportMessage = Unattended.UnattendedSetupForm.ExportPackage(args.Length > 2 && args[1] == Unattended.UnattendedNative.FromArgument ? args[2] : null); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                                   or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                                   or System.ServiceProcess.TimeoutException)
            {
                exportMessage = "Agent access package error: " + ex.Message;
                CrashLog.Write(exportMessage, ex);
            }
            if (!args.Contains(Unattended.UnattendedNative.QuietArgument))
                MessageBox.Show(exportMessage, DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Success is recognised only by the message prefix, so ExportPackage must start its
            // success text with ExportSuccess; any other text, including the caught-exception
            // message, exits 1.
            return exportMessage.StartsWith(Unattended.UnattendedSetupForm.ExportSuccess, StringComparison.Ordinal) ? 0 : 1;
        }
        if (command == Unattended.UnattendedNative.RemoveSetupCommand)
        {
            ApplicationConfiguration.Initialize();
            string removeMessage;
            try { removeMessage = Unattended.UnattendedSetupForm.Remove(); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                                   or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                                   or System.ServiceProcess.TimeoutException)
            {
                // Unlike export, removal errors are only shown, not written to the crash log.
                removeMessage = "Agent removal error: " + ex.Message;
            }
            if (!args.Contains(Unattended.UnattendedNative.QuietArgument))
                MessageBox.Show(removeMessage, DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Same prefix rule as export: only a message starting with RemoveSuccess yields exit
            // code 0.
            return removeMessage.StartsWith(Unattended.UnattendedSetupForm.RemoveSuccess, StringComparison.Ordinal) ? 0 : 1;
        }
        if (command == Unattended.UnattendedNative.OpenFolderCommand)
        {
            ApplicationConfiguration.Initialize();
            string folderMessage = Unattended.UnattendedSetupForm.OpenDataFolder();
            if (!args.Contains(Unattended.UnattendedNative.QuietArgument))
                MessageBox.Show(folderMessage, DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        if (command == Unattended.UnattendedNative.DismissLegacyCommand)
        {
            var dismissedIds = new List<string>();
            Unattended.Legacy.DismissAll(filter: null, dismissedIds);
            if (dismissedIds.Count > 0)
                CrashLog.Write("Dismissed legacy-service registration(s): " + string.Join(", ", dismissedIds));
            // Exit code is 1 when at least one registration is reported in dismissedIds and 0 when
            // none are, so a parent reads only "some" versus "none", never a count.
            return dismissedIds.Count > 0 ? 1 : 0;   // exit code tells the elevated parent how many were refused
        }

        ApplicationConfiguration.Initialize();
        // A null path is passed here, while the agent sets an explicit agent.log under the machine
        // configuration directory.
        CrashLog.SetPath(null);

        SystemEvents.SessionSwitch += (_, e) =>
            CrashLog.Write($"Session switch: {e.Reason}");
        SystemEvents.SessionEnding += (_, e) =>
            CrashLog.Write($"Session ending: {e.Reason}");

        // The only in-memory copy of state the process keeps; LocalStore.Save is the only
        // path that writes store.json.
        LocalStore? store = null;

        bool createdNew = false;
        // Process-lifetime mutex; while this process owns its name, the service won't launch.
        Mutex? appMutex = new Mutex(initiallyOwned: true, Unattended.UnattendedNative.ControllerMutexName, out createdNew);
        // Named auto-reset event — signalled to prompt the running instance to re-show its window.
        EventWaitHandle? showEvent = null;

        try
        {
            // The event is auto-reset, so each Set wakes the waiting instance once; repeated
            // launches each produce their own re-show.
            showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Unattended.UnattendedNative.ControllerShowEventName);

            if (!createdNew)
            {
                // Already running: ask the existing instance to show its window, then exit.
                Unattended.UnattendedNative.AllowApplicationForegroundActivation(-1);   // ASFW_ANY
                showEvent.Set();
                return 0;
            }

            var legacyIds = new List<string>();
            // Legacy registrations are dismissed on every normal start, before local state loads,
            // so a load failure still leaves them cleaned up.
            int legacyCount = Unattended.Legacy.DismissAll(filter: null, legacyIds);  // abandon ALL legacy-service registrations
            if (legacyCount > 0)
                CrashLog.Write($"Dismissed {legacyCount} legacy-service registration(s) at startup.");
            // The confirmation is offered only when DismissAll reported ids; the count alone only
            // reaches the log.
            if (legacyIds.Count > 0) OfferLegacyConfirmation(legacyIds);

            try
            {
                // Only I/O and access errors are turned into a message box and exit code 1; other
                // exceptions from loading propagate out of Main.
                store = new LocalStore();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show("Could not load local state: " + ex.Message, DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            // Tell RelaySystem which signed license token to ride in the RPL2 ClientHello
            // on every controller→host relay connect.
            BrinoRen.Shared.RelayProtocol.ClientLicense = () => store!.LicenseKey;

            // Application.Run blocks until the main window closes; "Exit" is logged only on that
            // normal path, not after an exception.
            Application.Run(new Form1(store));
            CrashLog.Write("Exit");
            return 0;
        }
        finally
        {
            showEvent?.Dispose();
            appMutex?.Dispose();
        }
    }

    /// <summary>Logs the legacy-service registrations that were found and offers the operator an elevated run that dismisses them.</summary>
    static void OfferLegacyConfirmation(List<string> ids)
    {
        CrashLog.Write("Dismissed legacy-service registration(s): " + string.Join(", ", ids));
        var result = MessageBox.Show("Legacy service registrations were found:\n  \u2022 " + string.Join("\n  \u2022 ", ids) + "\n\nDismiss them now? This needs administrator rights.",
            DisplayName,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result != DialogResult.Yes) return;

        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!, Unattended.UnattendedNative.DismissLegacyCommand)
            {
                UseShellExecute = true,
                Verb            = "runas"
            };
            using var proc = Process.Start(psi);
            // The wait is capped at 30 seconds; if the elevated child is still running after that,
            // the process count below may include instances it has not yet stopped.
            proc?.WaitForExit(30_000);

            // Success is judged by counting running processes with the service image name, not by
            // the child's exit code.
            int remaining = Process.GetProcessesByName(UnattendedNative.ServiceExe).Length;
            string msg = remaining == 0
                ? "The legacy service registrations were dismissed."
                : $"Still running: {remaining} instance(s) of {UnattendedNative.ServiceExe}. Restart the computer and try again.";
            MessageBox.Show(msg, DisplayName, MessageBoxButtons.OK,
                remaining == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Operator cancelled the UAC prompt.
        }
    }

    /// <summary>
    /// The installed agent's two-process life. The SERVICE (session 0) re-launches this
    /// EXE into the console user's session, and that process grants consent prompts and
    /// connects out — session 0 is out of both reaches.
    /// </summary>
    static int Agent()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        // Any process not running as SYSTEM exits with 2 before touching the console user's
        // folders or the machine log.
        if (!identity.IsSystem) return 2;                // the agent's own entry, never a user's

        AppMode.IsServiceAgent = true;
        UserFolders.UseConsoleUser = true;
        ApplicationConfiguration.Initialize();
        CrashLog.SetPath(System.IO.Path.Combine(MachineConfig.Directory, "agent.log"));

        bool createdNew;
        // The mutex name includes the session id, so each interactive session gets at most one
        // agent, while agents in different sessions do not block each other.
        using var mutex = new Mutex(true, UnattendedNative.AgentMutexName + UnattendedNative.SessionId(), out createdNew);
        if (!createdNew) return 0;                       // another agent instance already owns the face

        var setup = MachineConfig.Load();
        if (setup == null)
        {
            MachineConfig.Install("Machine setup could not be loaded.");
            // Exit code 3 distinguishes a missing or unreadable machine setup from the non-SYSTEM
            // refusal (2) and a normal or duplicate start (0).
            return 3;                                    // the log says why; exit instead of idling
        }

        Application.Run(new AgentContext(setup));
        return 0;
    }

    /// <summary>Runs the setup form, passing on the optional source it was started from.</summary>
    static int SetupCommand(string? fromLastSetup)
    {
        ApplicationConfiguration.Initialize();
        // Administrators only — everyone else has no reason to see setup, and none to install a service.
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        // The check is on the current token's role, so a non-elevated administrator token fails it
        // and gets the warning with exit code 1.
        if (!new System.Security.Principal.WindowsPrincipal(identity).IsInRole(
            System.Security.Principal.WindowsBuiltInRole.Administrator))
        {
            MessageBox.Show("Setup requires administrator rights.", DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
        Application.Run(new UnattendedSetupForm(fromLastSetup));
        return 0;
    }
}
