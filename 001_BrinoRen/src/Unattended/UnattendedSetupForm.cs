using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using BrinoRen.Remote;
using BrinoRen.Shared;
using QRCoder;

namespace BrinoRen.Unattended;

/// <summary>
/// The setup command's window (administrators only): unattended access with a password kept as a
/// PBKDF2 key, an optional authenticator code (TOTP, linked by a QR code and proven with one code
/// before it is saved), and the callers allowed in. Saving writes MachineConfig and installs the
/// service. Its static members are the export, remove and open-folder commands and the checks
/// the main window makes.
/// </summary>
internal sealed class UnattendedSetupForm : Form
{
    /// <summary>Program's export command exits 0 only for a message starting with this.</summary>
    public const string ExportSuccess = "Access package saved";

    /// <summary>Program's remove command exits 0 only for a message starting with this.</summary>
    public const string RemoveSuccess = "Unattended access removed";

    private readonly MachineConfig.PublicData? _existing;
    private readonly MachineConfig.Secrets? _existingSecrets;
    private readonly StoreData? _fromStore;

    private readonly Label _idLabel = new() { AutoSize = true };
    private readonly CheckBox _enabledCheck = new() { AutoSize = true, Text = "Allow unattended access with a password" };
    private readonly TextBox _passwordBox = new() { UseSystemPasswordChar = true, Width = 260 };
    private readonly TextBox _confirmBox = new() { UseSystemPasswordChar = true, Width = 260 };
    private readonly Label _passwordHint = new() { AutoSize = true, MaximumSize = new Size(460, 0) };
    private readonly CheckBox _totpCheck = new() { AutoSize = true, Text = "Also require a code from an authenticator app" };
    private readonly PictureBox _qrBox = new() { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(180, 180), Visible = false };
    private readonly Label _totpInfo = new() { AutoSize = true, MaximumSize = new Size(460, 0) };
    private readonly TextBox _codeBox = new() { Width = 120 };
    private readonly CheckBox _onlyAllowedCheck = new() { AutoSize = true, Text = "Only these IDs may connect (one per line):" };
    private readonly TextBox _allowedBox = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Size = new Size(260, 80) };
    private readonly Label _errorLabel = new() { AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(460, 0) };

    /// <summary>The TOTP secret shown as a QR code and not saved yet; null while none is being linked.</summary>
    private string? _newTotpSecret;

    /// <param name="fromStore">The user's store.json whose ID, key and relay the machine takes over; null keeps the current ones.</param>
    public UnattendedSetupForm(string? fromStore)
    {
        _existing = MachineConfig.Load();
        _existingSecrets = TryLoadSecrets();
        _fromStore = ReadStore(fromStore);

        Text = "BrinoRen - unattended access";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var save = new Button { Text = "Save", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        save.Click += (_, _) => SaveAndClose();
        cancel.Click += (_, _) => Close();
        AcceptButton = save;
        CancelButton = cancel;

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(12) };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true };
        buttons.Controls.AddRange([save, cancel]);
        layout.Controls.AddRange(
        [
            _idLabel, _enabledCheck,
            new Label { AutoSize = true, Text = $"Password (at least {UnattendedAuth.MinPasswordLength} characters):" }, _passwordBox,
            new Label { AutoSize = true, Text = "Repeat the password:" }, _confirmBox, _passwordHint,
            _totpCheck, _qrBox, _totpInfo, _codeBox,
            _onlyAllowedCheck, _allowedBox,
            _errorLabel, buttons,
        ]);
        Controls.Add(layout);

        string remoteId = _fromStore?.RemoteId ?? _existing?.RemoteId ?? "";
        _idLabel.Text = RelayProtocol.IsValidRemoteId(remoteId)
            ? "This computer's ID: " + RelayProtocol.FormatRemoteId(remoteId)
            : "This computer gets a new ID when the setup is saved.";
        _enabledCheck.Checked = _existing?.UnattendedEnabled ?? true;
        _totpCheck.Checked = _existing?.TotpEnabled == true && HasStoredTotp;
        _onlyAllowedCheck.Checked = _existing?.OnlyAllowedCallers ?? _fromStore?.OnlyAllowedCallers ?? false;
        _allowedBox.Text = CallerPolicy.Format(_existing?.AllowedCallers ?? _fromStore?.AllowedCallers ?? []);

        _enabledCheck.CheckedChanged += (_, _) => UpdateState();
        _passwordBox.TextChanged += (_, _) => UpdateState();
        _totpCheck.CheckedChanged += (_, _) => OnTotpChanged();
        _onlyAllowedCheck.CheckedChanged += (_, _) => UpdateState();
        UpdateState();
    }

    private bool HasStoredPassword => _existingSecrets is { PasswordKey.Length: > 0 };

    private bool HasStoredTotp => !string.IsNullOrEmpty(_existingSecrets?.TotpSecret);

    /// <summary>The secret being linked, for a test that computes the code the app would show.</summary>
    internal string? PendingTotpSecret => _newTotpSecret;

    /// <summary>
    /// Why the entries cannot be saved, or null when they can. An empty password keeps the stored
    /// one; a new authenticator needs one current code from it.
    /// </summary>
    internal static string? Validate(bool enabled, string password, string confirm, bool hasStoredPassword,
        bool totp, string? newTotpSecret, string totpCode, bool onlyAllowed, string allowedText)
    {
        if (enabled)
        {
            if (password.Length == 0 && confirm.Length == 0 && hasStoredPassword)
            {
                // Keeps the stored password.
            }
            else if (UnattendedAuth.PasswordWeakness(password) is { } weakness)
            {
                return weakness;
            }
            else if (password != confirm)
            {
                return "The two passwords differ.";
            }

            if (totp && newTotpSecret is not null && Totp.Verify(newTotpSecret, totpCode) is null)
            {
                return "Enter the 6-digit code your authenticator app shows for BrinoRen.";
            }
        }

        if (CallerPolicy.ParseInvalid(allowedText) is { Count: > 0 } invalid)
        {
            return "Not a valid ID: " + string.Join(", ", invalid);
        }

        return onlyAllowed && CallerPolicy.Parse(allowedText).Count == 0
            ? "Add at least one ID, or let every ID connect."
            : null;
    }

    /// <summary>Checks the entries and writes the setup; null on success, else the reason. Installs no service.</summary>
    internal string? TrySave()
    {
        string? error = Validate(_enabledCheck.Checked, _passwordBox.Text, _confirmBox.Text, HasStoredPassword,
            _totpCheck.Checked, _newTotpSecret, _codeBox.Text, _onlyAllowedCheck.Checked, _allowedBox.Text);
        if (error is not null)
        {
            return error;
        }

        var secrets = new MachineConfig.Secrets
        {
            RemoteKey = _fromStore?.RemoteKey is { Length: > 0 } storeKey ? storeKey : _existingSecrets?.RemoteKey ?? "",
            PasswordSalt = _existingSecrets?.PasswordSalt ?? [],
            PasswordIterations = _existingSecrets?.PasswordIterations ?? 0,
            PasswordKey = _existingSecrets?.PasswordKey ?? [],
            TotpSecret = !_totpCheck.Checked ? "" : _newTotpSecret ?? _existingSecrets?.TotpSecret ?? "",
            HostPrivateKey = _existingSecrets?.HostPrivateKey ?? [],
        };
        if (secrets.RemoteKey.Length == 0)
        {
            secrets.RemoteKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        if (_passwordBox.Text.Length > 0)
        {
            secrets.PasswordSalt = UnattendedAuth.NewSalt();
            secrets.PasswordIterations = UnattendedAuth.DefaultIterations;
            secrets.PasswordKey = UnattendedAuth.DeriveKey(_passwordBox.Text, secrets.PasswordSalt, secrets.PasswordIterations);
        }

        string hostKey = _existing?.HostKey ?? "";
        if (secrets.HostPrivateKey.Length != 96 || hostKey.Length == 0)
        {
            (secrets.HostPrivateKey, hostKey) = UnattendedVerifier.NewHostKey();
        }

        string remoteId = _fromStore?.RemoteId ?? _existing?.RemoteId ?? "";
        var config = new MachineConfig.PublicData
        {
            RemoteId = RelayProtocol.IsValidRemoteId(remoteId) ? remoteId : RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(),
            RelayServer = _fromStore?.RelayServer is { Length: > 0 } relay ? relay : _existing?.RelayServer ?? LocalStore.DefaultRelayServer,
            RelayFingerprint = _fromStore is { } store
                ? store.RelayServerCustomized == true ? "" : LocalStore.DefaultRelayFingerprint
                : _existing?.RelayFingerprint ?? LocalStore.DefaultRelayFingerprint,
            UnattendedEnabled = _enabledCheck.Checked,
            TotpEnabled = secrets.TotpSecret.Length > 0,
            OnlyAllowedCallers = _onlyAllowedCheck.Checked,
            AllowedCallers = CallerPolicy.Parse(_allowedBox.Text),
            HostKey = hostKey,
        };
        try
        {
            MachineConfig.Save(config, secrets);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return "The setup could not be saved: " + ex.Message;
        }
    }

    private void SaveAndClose()
    {
        UseWaitCursor = true;
        string? error;
        try
        {
            error = TrySave();
        }
        finally
        {
            UseWaitCursor = false;
        }

        if (error is not null)
        {
            _errorLabel.Text = error;
            return;
        }

        string service;
        try
        {
            service = Service.Install();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException)
        {
            service = "The service could not be installed: " + ex.Message;
        }

        MessageBox.Show(this, "The unattended setup is saved.\n" + service, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnTotpChanged()
    {
        // Switching TOTP on links a new authenticator; one already linked is kept otherwise.
        _newTotpSecret = _totpCheck.Checked && !(HasStoredTotp && _existing?.TotpEnabled == true) ? Totp.NewSecret() : null;
        _qrBox.Image?.Dispose();
        _qrBox.Image = null;
        if (_newTotpSecret is not null)
        {
            string account = RelayProtocol.FormatRemoteId(_fromStore?.RemoteId ?? _existing?.RemoteId ?? Environment.MachineName) ?? Environment.MachineName;
            byte[] png = PngByteQRCodeHelper.GetQRCode(Totp.ProvisioningUri(_newTotpSecret, "BrinoRen", account), QRCodeGenerator.ECCLevel.Q, 5);
            _qrBox.Image = new Bitmap(new MemoryStream(png));
        }

        UpdateState();
    }

    private void UpdateState()
    {
        bool enabled = _enabledCheck.Checked;
        _passwordBox.Enabled = _confirmBox.Enabled = _totpCheck.Enabled = enabled;
        _passwordHint.Text = !enabled ? ""
            : _passwordBox.Text.Length == 0 && HasStoredPassword ? "Leave both fields empty to keep the current password."
            : UnattendedAuth.PasswordWeakness(_passwordBox.Text) ?? "The password is strong enough.";
        bool linking = enabled && _newTotpSecret is not null;
        _qrBox.Visible = _codeBox.Visible = linking;
        _totpInfo.Text = linking
            ? "Scan the code with your authenticator app (or enter the key " + _newTotpSecret + "), then type the code it shows:"
            : enabled && _totpCheck.Checked ? "An authenticator app is linked." : "";
        _allowedBox.Enabled = _onlyAllowedCheck.Checked;
    }

    private static MachineConfig.Secrets? TryLoadSecrets()
    {
        try
        {
            return MachineConfig.LoadSecrets();
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The user's store the setup was started from; null when absent or unreadable.</summary>
    private static StoreData? ReadStore(string? path)
    {
        try
        {
            StoreData? store = path is not null && File.Exists(path) ? JsonSerializer.Deserialize<StoreData>(File.ReadAllText(path)) : null;
            return store is not null && RelayProtocol.IsValidRemoteId(store.RemoteId) ? store : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    // ---------------- Commands and checks ----------------

    /// <summary>
    /// The export command: writes what a controller needs to reach and pin this computer (its ID,
    /// relay and host key, no secret) to <paramref name="destination"/> (a folder or a file; the
    /// data folder when null).
    /// </summary>
    public static string ExportPackage(string? destination)
    {
        MachineConfig.PublicData? config = MachineConfig.Load();
        if (config is null || !RelayProtocol.IsValidRemoteId(config.RemoteId))
        {
            return "Unattended access is not set up on this computer: run setup first.";
        }

        string fileName = $"BrinoRen-{config.RemoteId}.json";
        string path = destination is null ? Path.Combine(MachineConfig.Directory, fileName)
            : Directory.Exists(destination) ? Path.Combine(destination, fileName)
            : destination;
        var package = new
        {
            config.RemoteId,
            config.RelayServer,
            config.HostKey,
            Fingerprint = config.HostKey.Length > 0 ? HostIdentityProof.Fingerprint(config.HostKey) : "",
        };
        File.WriteAllText(path, JsonSerializer.Serialize(package, new JsonSerializerOptions { WriteIndented = true }));
        return $"{ExportSuccess}: {path}";
    }

    /// <summary>The remove command: deletes the setup and the service.</summary>
    public static string Remove()
    {
        bool removedConfig = MachineConfig.Delete();
        bool removedService = Service.Remove();
        return removedConfig || removedService
            ? $"{RemoveSuccess}{(removedService ? " (service deleted)" : "")}."
            : "Unattended access is not set up on this computer: nothing to remove.";
    }

    /// <summary>The open-folder command: shows the machine's data folder.</summary>
    public static string OpenDataFolder()
    {
        string folder = MachineConfig.Directory;
        if (!Directory.Exists(folder))
        {
            return "The data folder does not exist yet: " + folder;
        }

        try
        {
            AppMode.OpenFolder(folder);
            return "Data folder: " + folder;
        }
        catch (Win32Exception ex)
        {
            return $"Data folder: {folder}\n(It could not be opened: {ex.Message})";
        }
    }

    /// <summary>True in a user's session (not the services' session 0).</summary>
    public static bool IsVisibleWindowsSession()
    {
        uint session = UnattendedNative.CurrentSessionIdOrInvalid();
        return session != 0 && session != UnattendedNative.InvalidSessionId;
    }

    /// <summary>
    /// True when unattended access is set up but its secrets are missing or can no longer be
    /// opened (e.g. a restored or cloned disk): setup must be run again. False when this account
    /// may not read them (only the service can).
    /// </summary>
    public static bool NeedsCredentialRepair()
    {
        if (MachineConfig.Load() is not { UnattendedEnabled: true })
        {
            return false;
        }

        try
        {
            return MachineConfig.LoadSecrets() is not { PasswordKey.Length: > 0 };
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException)
        {
            return true;
        }
    }

    /// <summary>True when secrets can be protected for this machine (DPAPI works here).</summary>
    public static bool TestProtectionAvailable() => MachineConfig.ProtectionWorks();

    /// <summary>The Windows service, through sc.exe.</summary>
    private static class Service
    {
        private const int ServiceDoesNotExist = 1060;
        private const int ServiceNotActive = 1062;

        /// <summary>Creates (or repoints) the service, sets it to start automatically and starts it.</summary>
        public static string Install()
        {
            string binPath = $"binPath= \"\\\"{Environment.ProcessPath}\\\" {UnattendedNative.ServiceCommand}\" start= auto";
            int? query = Sc($"query {UnattendedNative.ServiceName}");
            if (query is null)
            {
                return "This system has no Windows service manager: the service was not installed.";
            }

            Check(Sc(query == ServiceDoesNotExist
                ? $"create {UnattendedNative.ServiceName} {binPath} DisplayName= \"BrinoRen\""
                : $"config {UnattendedNative.ServiceName} {binPath}"), "set up");
            int? started = Sc($"start {UnattendedNative.ServiceName}");
            return started is 0 or 1056 // already running
                ? "The BrinoRen service is running."
                : $"The BrinoRen service is installed but did not start (error {started}).";
        }

        /// <summary>Stops and deletes the service; false when there is none.</summary>
        public static bool Remove()
        {
            int? stop = Sc($"stop {UnattendedNative.ServiceName}");
            if (stop is null or ServiceDoesNotExist)
            {
                return false;
            }

            if (stop is not (0 or ServiceNotActive))
            {
                throw new InvalidOperationException($"The service could not be stopped (error {stop}).");
            }

            Check(Sc($"delete {UnattendedNative.ServiceName}"), "deleted");
            return true;
        }

        private static void Check(int? exitCode, string action)
        {
            if (exitCode is not 0)
            {
                throw new InvalidOperationException($"The service could not be {action} (error {exitCode}).");
            }
        }

        /// <summary>sc.exe's exit code (a Windows error number), or null where there is no sc.exe.</summary>
        private static int? Sc(string arguments)
        {
            Process process;
            try
            {
                process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true })
                    ?? throw new InvalidOperationException("sc.exe did not start.");
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 2)
            {
                return null;
            }

            using (process)
            {
                if (!process.WaitForExit(60_000))
                {
                    throw new System.ServiceProcess.TimeoutException("sc.exe " + arguments + " did not finish.");
                }

                return process.ExitCode;
            }
        }
    }
}
