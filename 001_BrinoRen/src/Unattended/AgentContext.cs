using System.Security.Cryptography;
using BrinoRen.Remote;

namespace BrinoRen.Unattended;

/// <summary>
/// The agent's message loop (Program's agent command, started by the service in the user's
/// session): the machine's host without a main window. It registers the machine's ID, lets viewers
/// in by the unattended password (HostAgent reads the setup for every caller) or, without one,
/// by the consent of the user at the console, shows the session banner, and reports its state in
/// the machine's status file for the window in the user's session.
/// </summary>
internal sealed class AgentContext : ApplicationContext, IHostUi
{
    /// <summary>Owns a window handle on this thread, so work from other threads can be marshalled here.</summary>
    private readonly Control _invoker = new();
    private readonly HostAgent _agent;
    private SessionBanner? _banner;

    public AgentContext(MachineConfig.PublicData config)
    {
        _ = _invoker.Handle;
        string remoteKey = "";
        try
        {
            remoteKey = MachineConfig.LoadSecrets()?.RemoteKey ?? "";
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            MachineConfig.Install("The machine's relay key could not be read: " + ex.Message);
        }

        _agent = new HostAgent(new MachineHostIdentity(config, remoteKey), this, null, null, FormText.HostCommandPipe,
            () => new HostSessionOptions
            {
                Ui = _invoker, RelayServer = config.RelayServer, RelayFingerprint = config.RelayFingerprint,
                // As SYSTEM in the user's session, the agent can do what the window cannot.
                SendSas = () =>
                {
                    UnattendedNative.SendSAS(false);
                    return true;
                },
                BlockInput = UnattendedNative.BlockInput,
                Reboot = UnattendedNative.Restart
            },
            true, () => MachineConfig.GetCallerPolicy(MachineConfig.Load()) ?? CallerPolicy.Everyone);
    }

    /// <summary>Someone is at the console of the agent's session to answer a consent window.</summary>
    public bool CanAskConsent => UnattendedNative.HasInteractiveUser(UnattendedNative.CurrentSessionIdOrInvalid());

    public string LocalUserName => Environment.UserName;

    public void SetOnlineStatus(bool online, string status) =>
        MachineConfig.SaveStatus(new MachineConfig.StatusData { SessionId = UnattendedNative.CurrentSessionIdOrInvalid(), Online = online, Text = status });

    public Task<bool> AskConsent(string viewerName, string viewerId, string verificationCode, bool idVerified)
    {
        var decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!OnUiThread(() =>
            {
                var form = new ConsentForm(viewerName, viewerId, verificationCode, idVerified);
                form.Show();
                form.Decision.ContinueWith(task => decision.TrySetResult(task.Result), TaskScheduler.Default);
            }))
        {
            decision.TrySetResult(false);
        }

        return decision.Task;
    }

    public void SessionEstablished(string viewerName, string viewerId, Action stop, HostSession session, bool unattended, bool resumed)
    {
        CrashLog.Write($"Session with {viewerName} ({viewerId}) started{(unattended ? " (unattended)" : "")}.");
        OnUiThread(() =>
        {
            _banner?.Close();
            _banner = new SessionBanner(viewerName, stop, session.Transfers, session.Chat, unattended);
            _banner.Show();
        });
    }

    public void SessionEnded(string viewerName, string viewerId, string result)
    {
        CrashLog.Write($"Session with {viewerName} ({viewerId}) ended: {result}");
        OnUiThread(() =>
        {
            _banner?.Close();
            _banner = null;
        });
    }

    private bool OnUiThread(Action action)
    {
        try
        {
            _invoker.BeginInvoke(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _agent.Dispose();
            SetOnlineStatus(false, "The agent has stopped.");
            _invoker.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>The machine's identity from its setup (not the user's store).</summary>
    private sealed class MachineHostIdentity(MachineConfig.PublicData config, string remoteKey) : IHostIdentity
    {
        public string RemoteId => config.RemoteId;
        public string RemoteKey => remoteKey;
        public string RelayServer => config.RelayServer;
        public string RelayFingerprint => config.RelayFingerprint;
        public string MachineTag => MachineIdentity.UserTag;
        public string GetIdentityToken() => remoteKey;
    }
}
