using System.ComponentModel;
using System.ServiceProcess;

namespace BrinoRen.Unattended;

/// <summary>
/// The Windows service (session 0, SYSTEM). It keeps the machine's host up: whenever a user
/// session holds the console and no agent runs there, it starts this program's agent command
/// in that session (Program.Agent), which registers the machine's ID with the relay and answers
/// viewers. The service itself never touches the network or the desktop.
/// </summary>
internal sealed class BrinoRenService : ServiceBase
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

    private readonly ManualResetEvent _stop = new(false);
    private readonly AutoResetEvent _wake = new(false);
    private Thread? _worker;

    public BrinoRenService()
    {
        ServiceName = UnattendedNative.ServiceName;
        CanStop = true;
        CanShutdown = true;
        CanHandleSessionChangeEvent = true;
    }

    protected override void OnStart(string[] args)
    {
        CrashLog.SetPath(Path.Combine(MachineConfig.Directory, "service.log"));
        _stop.Reset();
        _worker = new Thread(KeepAgentRunning) { IsBackground = true, Name = "BrinoRen agent keeper" };
        _worker.Start();
    }

    protected override void OnStop()
    {
        _stop.Set();
        _worker?.Join(TimeSpan.FromSeconds(10));
        MachineConfig.SaveStatus(new MachineConfig.StatusData { Online = false, Text = "The unattended service is stopped." });
    }

    protected override void OnShutdown() => OnStop();

    /// <summary>A logon, logoff or console switch: look again now instead of at the next tick.</summary>
    protected override void OnSessionChange(SessionChangeDescription changeDescription) => _wake.Set();

    private void KeepAgentRunning()
    {
        uint lastFailedSession = UnattendedNative.InvalidSessionId;
        do
        {
            uint session = UnattendedNative.GetConsoleSessionId();
            // No setup, no console session, or an agent already there: nothing to start.
            if (MachineConfig.Load() is null || session == UnattendedNative.InvalidSessionId || AgentRunning(session))
            {
                continue;
            }

            // The last agent may have gone without saying so (a logoff ends it).
            MachineConfig.SaveStatus(new MachineConfig.StatusData { SessionId = session, Online = false, Text = "Starting the agent." });
            try
            {
                UnattendedNative.StartInSession(session, $"\"{Environment.ProcessPath}\" {UnattendedNative.AgentCommand}");
                lastFailedSession = UnattendedNative.InvalidSessionId;
            }
            catch (Win32Exception ex)
            {
                // Logged once per session, not every few seconds.
                if (session != lastFailedSession)
                {
                    MachineConfig.Install($"The agent could not be started in session {session}: {ex.Message}");
                    lastFailedSession = session;
                }
            }
        }
        while (WaitHandle.WaitAny([_stop, _wake], CheckInterval) != 0);
    }

    /// <summary>The agent holds its per-session mutex while it runs.</summary>
    private static bool AgentRunning(uint session)
    {
        if (!Mutex.TryOpenExisting(UnattendedNative.AgentMutexName + session, out Mutex? mutex))
        {
            return false;
        }

        mutex.Dispose();
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _stop.Dispose();
            _wake.Dispose();
        }

        base.Dispose(disposing);
    }
}
