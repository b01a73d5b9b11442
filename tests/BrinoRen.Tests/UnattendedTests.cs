using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using BrinoRen.Remote;
using BrinoRen.Shared;
using BrinoRen.Unattended;
using Xunit;

namespace BrinoRen.Tests;

/// <summary>The unattended setup: MachineConfig, the verifier, the setup window and the commands (machine folder in a temp dir).</summary>
public sealed class UnattendedTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "brinoren-machine-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The variable is process-wide, so its old value is kept for Dispose to put back.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable(MachineConfig.DirectoryVariable);

    /// <summary>
    /// Points MachineConfig at this test's temp folder.
    /// </summary>
    public UnattendedTests() => Environment.SetEnvironmentVariable(MachineConfig.DirectoryVariable, _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(MachineConfig.DirectoryVariable, _previous);
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// A matching public and secret pair: one allowed caller, the minimum iteration count to keep
    /// tests quick, TOTP on only when a secret is given.
    /// </summary>
    private static (MachineConfig.PublicData, MachineConfig.Secrets) Setup(string password, string totpSecret = "")
    {
        var salt = UnattendedAuth.NewSalt();
        var (hostPrivate, hostPublic) = UnattendedVerifier.NewHostKey();
        return (new MachineConfig.PublicData { RemoteId = "123456789", UnattendedEnabled = true, TotpEnabled = totpSecret.Length > 0, OnlyAllowedCallers = true, AllowedCallers = ["987654321"], HostKey = hostPublic },
            new MachineConfig.Secrets { RemoteKey = "key", PasswordSalt = salt, PasswordIterations = UnattendedAuth.MinIterations, PasswordKey = UnattendedAuth.DeriveKey(password, salt, UnattendedAuth.MinIterations), TotpSecret = totpSecret, HostPrivateKey = hostPrivate });
    }

    [Fact]
    public void MachineConfigKeepsSecretsAndStatus()
    {
        // With nothing saved, Load gives null rather than defaults.
        Assert.Null(MachineConfig.Load());
        var (config, secrets) = Setup("correct horse battery", Totp.NewSecret());
        MachineConfig.Save(config, secrets);

        var loaded = MachineConfig.Load()!;
        Assert.Equal("123456789", loaded.RemoteId);
        Assert.True(loaded.UnattendedEnabled && loaded.TotpEnabled);
        Assert.True(MachineConfig.GetCallerPolicy(loaded)!.Allows("987654321"));
        Assert.False(MachineConfig.GetCallerPolicy(loaded)!.Allows("111222333"));
        var back = MachineConfig.LoadSecrets()!;
        Assert.Equal(secrets.PasswordKey, back.PasswordKey);
        Assert.Equal(secrets.PasswordSalt, back.PasswordSalt);
        Assert.Equal(secrets.TotpSecret, back.TotpSecret);
        Assert.Equal(secrets.HostPrivateKey, back.HostPrivateKey);
        // Nothing secret is written in clear.
        Assert.DoesNotContain(secrets.TotpSecret, string.Concat(Directory.GetFiles(_dir).Select(File.ReadAllText)));
        Assert.False(UnattendedSetupForm.NeedsCredentialRepair());

        MachineConfig.SaveStatus(new MachineConfig.StatusData { SessionId = 1, Online = true, Text = "Online" });
        var status = MachineConfig.LoadStatus()!;
        Assert.Equal(1u, status.SessionId);
        Assert.True(status.Online);

        // A secrets.bin that cannot be read means the setup window must offer a repair.
        File.WriteAllBytes(Path.Combine(_dir, "secrets.bin"), [1, 2, 3]);
        Assert.True(UnattendedSetupForm.NeedsCredentialRepair());
    }

    [Fact]
    public void VerifierChecksPasswordTotpAndDelaysRetries()
    {
        string totpSecret = Totp.NewSecret();
        var (config, secrets) = Setup("correct horse battery", totpSecret);
        var verifier = new UnattendedVerifier(config, secrets);
        // 32 random bytes for the channel binding the proof is tied to.
        var binding = RandomNumberGenerator.GetBytes(32);
        // A new caller each run, so no earlier failures count toward its delay.
        string caller = Guid.NewGuid().ToString();

        var challenge = verifier.CreateChallenge(binding);
        Assert.Equal(config.HostKey, challenge.HostKey);
        Assert.True(HostIdentityProof.Verify(challenge.HostKey!, challenge.HostSignature, binding));
        // The viewer's side: key derived from the salt and iterations the challenge sent, then
        // bound to the channel.
        byte[] Proof(string password) => UnattendedAuth.ComputeProof(
            UnattendedAuth.DeriveKey(password, Convert.FromBase64String(challenge.Salt), challenge.Iterations), binding);

        // No failure yet, so no delay.
        Assert.False(verifier.TryGetRetryDelay(caller, out _));
        Assert.False(verifier.VerifySignature(caller, binding, Proof("wrong password!!")));
        Assert.True(verifier.TryGetRetryDelay(caller, out var first));
        // One failure gives a delay of 0.1 to 2 seconds, and each further failure makes it longer.
        Assert.InRange(first.TotalSeconds, 0.1, 2);
        Assert.False(verifier.VerifySignature(caller, binding, Proof("wrong password!!")));
        Assert.True(verifier.TryGetRetryDelay(caller, out var second));
        Assert.True(second > first);
        // A correct proof clears this caller's delay.
        Assert.True(verifier.VerifySignature(caller, binding, Proof("correct horse battery")));
        Assert.False(verifier.TryGetRetryDelay(caller, out _));

        Assert.True(verifier.IsEnabled && verifier.RequiresTotp);
        // A code with a letter in it is refused.
        Assert.False(verifier.VerifyTotpCode(caller, "000000x"));
        string code = Totp.Code(totpSecret, Totp.CurrentStep());
        Assert.True(verifier.VerifyTotpCode(caller, code));
        // A new verifier still refuses a code already used, so the used step is remembered beyond
        // one instance.
        Assert.False(new UnattendedVerifier(config, secrets).VerifyTotpCode(caller, code)); // replay
    }

    [Fact]
    public void TryCreateNeedsAnEnabledSetup()
    {
        // Nothing saved yet, so there is no verifier.
        Assert.Null(UnattendedVerifier.TryCreate());
        var (config, secrets) = Setup("correct horse battery");
        config.UnattendedEnabled = false;
        MachineConfig.Save(config, secrets);
        Assert.Null(UnattendedVerifier.TryCreate());
        config.UnattendedEnabled = true;
        MachineConfig.Save(config, secrets);
        Assert.False(UnattendedVerifier.TryCreate()!.RequiresTotp);
    }

    /// <summary>
    /// Each row gives Validate's inputs and a piece of the expected error, or null when the input
    /// is valid; an empty password passes when one is stored, and spaces inside an ID are accepted.
    /// </summary>
    [Theory]
    [InlineData("short", "short", false, null, "", false, "", "almeno")]
    [InlineData("correct horse battery", "correct horse batterz", false, null, "", false, "", "differ")]
    [InlineData("", "", true, null, "", false, "", null)]
    [InlineData("correct horse battery", "correct horse battery", false, "JBSWY3DPEHPK3PXP", "12", false, "", "6-digit")]
    [InlineData("correct horse battery", "correct horse battery", false, null, "", true, "", "at least one ID")]
    [InlineData("correct horse battery", "correct horse battery", false, null, "", true, "12ab", "Not a valid ID")]
    [InlineData("correct horse battery", "correct horse battery", false, null, "", true, "123 456 789", null)]
    public void SetupValidation(string password, string confirm, bool stored, string? newSecret, string code, bool onlyAllowed, string allowed, string? expected)
    {
        string? error = UnattendedSetupForm.Validate(true, password, confirm, stored, newSecret is not null, newSecret, code, onlyAllowed, allowed);
        if (expected is null) Assert.Null(error);
        else Assert.Contains(expected, error);
    }

    [Fact]
    public void SetupWindowLinksTotpAndSaves()
    {
        string store = Path.Combine(_dir, "store.json");
        Directory.CreateDirectory(_dir);
        // A user store with its own ID and key, which the setup window carries over.
        File.WriteAllText(store, "{\"InstallationId\":\"X\",\"RemoteId\":\"555666777\",\"RemoteKey\":\"userkey\"}");
        using var form = new UnattendedSetupForm(store);
        // The controls are private fields, set by reflection so the test drives the window as a
        // user would.
        object Control(string name) => typeof(UnattendedSetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        object? Get(string name, string property) => Control(name).GetType().GetProperty(property)!.GetValue(Control(name));
        void Set(string name, string property, object value) => Control(name).GetType().GetProperty(property)!.SetValue(Control(name), value);
        Set("_passwordBox", "Text", "correct horse battery");
        Set("_confirmBox", "Text", "correct horse battery");
        // Ticking TOTP creates the pending secret and a QR image of it.
        Set("_totpCheck", "Checked", true);
        string secret = form.PendingTotpSecret!;
        Assert.NotNull(Get("_qrBox", "Image"));
        // Saving is refused until a current 6-digit code is typed.
        Assert.Contains("6-digit", form.TrySave());
        Set("_codeBox", "Text", Totp.Code(secret, Totp.CurrentStep()));
        Assert.Null(form.TrySave());

        var config = MachineConfig.Load()!;
        Assert.Equal("555666777", config.RemoteId);
        Assert.True(config.TotpEnabled);
        Assert.Equal(secret, MachineConfig.LoadSecrets()!.TotpSecret);
        Assert.Equal("userkey", MachineConfig.LoadSecrets()!.RemoteKey);
    }

    [Fact]
    public void SetupWindowCancelClosesIt()
    {
        // The setup command shows the window without a modal loop, as Application.Run does.
        using var form = new UnattendedSetupForm(null);
        // Shown without a modal loop, so the cancel button must dispose the window itself, not
        // only set a dialog result.
        form.Show();
        ((System.Windows.Forms.Button)form.CancelButton).PerformClick();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void CommandsExitCodes()
    {
        // Dismiss and migrate succeed with nothing set up; export and remove exit with 1 until a
        // setup exists.
        Assert.Equal(0, Run(UnattendedNative.DismissLegacyCommand));
        Assert.Equal(0, Run(UnattendedNative.MigrateLegacyCommand, UnattendedNative.QuietArgument));
        Assert.Equal(1, Run(UnattendedNative.ExportCommand, UnattendedNative.QuietArgument));
        Assert.Equal(1, Run(UnattendedNative.RemoveSetupCommand, UnattendedNative.QuietArgument));
        var (config, secrets) = Setup("correct horse battery");
        MachineConfig.Save(config, secrets);
        Assert.Equal(0, Run(UnattendedNative.ExportCommand, UnattendedNative.QuietArgument));
        // The export file is named after the remote ID.
        Assert.True(File.Exists(Path.Combine(_dir, "BrinoRen-123456789.json")));
        Assert.Equal(0, Run(UnattendedNative.RemoveSetupCommand, UnattendedNative.QuietArgument));
        Assert.Null(MachineConfig.Load());
    }

    /// <summary>Runs the program with a command line, as a user would, and returns its exit code.</summary>
    private int Run(params string[] args)
    {
        // The test assembly may run from a shadow copy: the program sits beside the original.
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrinoRen.exe");
        string line = string.Join(" ", args);
        // Under Mono the program is started through the mono host.
        var start = Type.GetType("Mono.Runtime") is null
            ? new ProcessStartInfo(exe, line)
            : new ProcessStartInfo("mono", $"\"{exe}\" {line}");
        start.UseShellExecute = false;
        // The child process reads its own environment, so it gets the temp folder through the same
        // variable.
        start.EnvironmentVariables[MachineConfig.DirectoryVariable] = _dir;
        using var process = Process.Start(start)!;
        // A one-minute limit, so a hung process fails the test instead of blocking it.
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }
}
