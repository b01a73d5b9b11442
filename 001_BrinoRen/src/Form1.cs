/*
 * Main window of a remote-access client that hosts incoming sessions through a HostAgent and opens
 * outgoing ViewerForm windows to other devices. The constructor creates the controls and the
 * agent. OnShown then starts the status polling, chooses between hosting locally and showing a
 * separately configured unattended service, and schedules the update and notice checks. Saved
 * machines, history and recent tiles all come from LocalStore and are redrawn by RefreshGrids
 * after each change. Online state for saved IDs is cached in _onlineById and shared by the recent
 * tiles and the machine grid's status column. Agent callbacks reach controls only through
 * RunOnUiThread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using BrinoRen.Remote;
using BrinoRen.Shared;
using BrinoRen.UI;
using BrinoRen.Unattended;
using Timer = System.Windows.Forms.Timer;

namespace BrinoRen;

/// <summary>
/// Implements IHostUi so the agent can report online status, ask for consent and announce session
/// start and end. Every IHostUi member that touches controls posts its work through RunOnUiThread
/// first.
/// </summary>
internal class Form1 : Form, IHostUi
{
    /// <summary>
    /// The timer's first tick waits this long; the tick handler then switches the interval to
    /// UpdateCheckInterval, so later checks run once per 24 hours.
    /// </summary>
    private static readonly TimeSpan FirstUpdateCheckDelay = TimeSpan.FromSeconds(15);

    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(24);

    private readonly LocalStore _store;

    /// <summary>
    /// Hosts incoming sessions while in local mode. ApplyCurrentModeState disposes it when
    /// switching to service mode, and it is disposed again on form close.
    /// </summary>
    private readonly HostAgent _agent;

    /// <summary>
    /// At most one incoming-session banner exists at a time. A new session closes the previous
    /// banner; SessionEnded clears the field, and ActiveSessionCount counts it while it is not
    /// disposed.
    /// </summary>
    private SessionBanner? _sessionBanner;

    /// <summary>
    /// Window that shows the screen a remote viewer is sharing. A resize reuses it, and it is set
    /// back to null when it closes or the share stops.
    /// </summary>
    private SharedScreenForm? _sharedScreen;

    /// <summary>
    /// Open outgoing viewer windows. Connect compares the count against MaxConcurrentOutgoing, and
    /// each viewer's FormClosed handler removes its own entry.
    /// </summary>
    private readonly HashSet<ViewerForm> _outgoingViewers = [];

    private readonly DataGridView _machinesGrid;

    private readonly DataGridView _historyGrid;

    private readonly TextBox _searchTextBox;

    private readonly Label _machineCountLabel;

    /// <summary>
    /// Every 3 seconds ApplyCurrentMode re-checks whether service mode should apply and refreshes
    /// the service status text. OnShown attaches the Tick handler, and ApplyCurrentModeState starts
    /// the timer.
    /// </summary>
    private readonly Timer _serviceStatusTimer = new() { Interval = 3000 };

    /// <summary>
    /// True while the ID and status shown come from the unattended service configuration instead of
    /// the local agent; SetOnlineStatus ignores agent reports while it is set.
    /// </summary>
    private bool _serviceMode;

    /// <summary>
    /// The service's remote ID, valid only while _serviceMode is true.
    /// </summary>
    private string _serviceRemoteId = string.Empty;

    private IContainer components = null!;

    private readonly Label _idValueLabel;

    private readonly StatusPill _statusPill;

    private readonly TextBox _connectTextBox;

    private readonly Label _targetStatusLabel;

    /// <summary>
    /// 500 ms debounce for the target-status lookup. Each text change restarts it, and the Tick
    /// handler stops it, so it fires once after typing pauses.
    /// </summary>
    private readonly Timer _targetStatusTimer;

    /// <summary>
    /// Cancels the in-flight target lookup. Each new lookup or edit replaces or cancels it, so a
    /// late answer for older text is discarded.
    /// </summary>
    private CancellationTokenSource? _targetStatusQuery;

    /// <summary>
    /// Re-queries the online state of saved machines every 30 seconds.
    /// </summary>
    private readonly Timer _recentStatusTimer;

    private CancellationTokenSource? _recentStatusQuery;

    /// <summary>
    /// Online cache keyed by normalized ID with ordinal comparison. A missing key means unknown,
    /// which is shown as neither online nor offline.
    /// </summary>
    private readonly Dictionary<string, bool> _onlineById = new(StringComparer.Ordinal);

    /// <summary>
    /// The status column is unbound, so it is located by this name in CellFormatting and when
    /// invalidating it.
    /// </summary>
    private const string StatusColumnName = "OnlineStatus";

    private readonly ToolTip _recentToolTip;

    /// <summary>
    /// Text built from the displayed tiles' fields; when it is unchanged, RenderRecentTiles skips
    /// rebuilding the tiles.
    /// </summary>
    private string? _recentTilesSignature;

    /// <summary>
    /// Joined list of all valid saved IDs; a change in it triggers a new status query even when the
    /// tiles themselves are reused.
    /// </summary>
    private string? _recentIdsSignature;

    private readonly ModernButton _editMachineButton;

    private readonly ModernButton _removeMachineButton;

    private readonly ModernButton _connectMachineButton;

    private readonly FlowLayoutPanel _recentPanel;

    private readonly Label _recentEmptyLabel;

    /// <summary>
    /// Navigation button and page pairs in display order: index 0 is the connect page, 1 the
    /// machine list and 2 the history page. SelectPage and the Ctrl+F shortcut use these indexes.
    /// </summary>
    private readonly List<(NavButton Button, Control Page)> _pages = [];

    private readonly LinkLabel _updateLink;

    /// <summary>
    /// Bottom sidebar panel; it grows by the update link's height the first time that link becomes
    /// visible.
    /// </summary>
    private Panel? _sidebarBottom;

    private readonly Label _activeOutgoingTitle;

    private readonly FlowLayoutPanel _activeOutgoingPanel;

    private readonly TableLayoutPanel _noticeBanner;

    private readonly Label _noticeTitle;

    private readonly Label _noticeText;

    private readonly LinkLabel _noticeLink;

    /// <summary>
    /// Notice currently shown in the banner; closing the banner records its Id as dismissed.
    /// </summary>
    private AppNotice? _notice;

    /// <summary>
    /// The close button's width is subtracted when computing the notice text width.
    /// </summary>
    private Control? _noticeClose;

    private readonly Timer _updateTimer = new();

    /// <summary>
    /// Most recent release found by the update check; HandleUpdateLink installs it.
    /// </summary>
    private AppUpdateRelease? _availableUpdate;

    /// <summary>
    /// Set while HandleUpdateLink runs, so neither a background check nor a second click starts
    /// another install.
    /// </summary>
    private bool _updateInProgress;

    /// <summary>
    /// ID this device presents. In service mode it is the service's ID, otherwise the store's; it
    /// is copied to the clipboard and passed to each viewer.
    /// </summary>
    private string? CurrentRemoteId => _serviceMode ? _serviceRemoteId : _store.RemoteId;

    /// <summary>
    /// Every readonly control is created before BuildWorkspace runs, because the page builders wire
    /// events and layout onto these existing instances.
    /// </summary>
    public Form1(LocalStore store)
    {
        _machinesGrid = BuildGrid();
        _historyGrid = BuildGrid();
        _searchTextBox = new TextBox { PlaceholderText = FormText.SearchPlaceholder, Font = Theme.Body };
        _machineCountLabel = new Label { AutoSize = true, Font = Theme.Body, ForeColor = Theme.TextMuted, Margin = new Padding(12, 10, 0, 0) };

        _idValueLabel = new Label { AutoSize = true, Font = Theme.BigId, ForeColor = Theme.Text, Margin = new Padding(0, 2, 0, 6) };
        _statusPill = new StatusPill { Margin = new Padding(0, 0, 0, 12) };
        _connectTextBox = new TextBox { MaxLength = 40, PlaceholderText = FormText.ConnectPlaceholder, Font = new Font(Theme.Body.FontFamily, 13F) };
        _targetStatusLabel = new Label { AutoSize = true, Font = Theme.Small, ForeColor = Theme.TextMuted, Visible = false };
        _targetStatusTimer = new Timer { Interval = 500 };
        _recentStatusTimer = new Timer { Interval = 30000 };
        _recentToolTip = new ToolTip();

        _editMachineButton = new ModernButton(FormText.EditButton, ButtonKind.Secondary, FormText.EditButtonTip);
        _removeMachineButton = new ModernButton(FormText.RemoveButton, ButtonKind.Danger, FormText.RemoveButtonTip);
        _connectMachineButton = new ModernButton(FormText.ConnectButton, ButtonKind.Primary, FormText.ConnectMachineButtonTip);
        _recentPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background, Padding = new Padding(0, 4, 0, 0) };
        _recentEmptyLabel = new Label
        {
            AutoSize = true,
            ForeColor = Theme.TextMuted,
            Font = Theme.Body,
            Text = FormText.RecentEmpty,
            MaximumSize = new Size(520, 0),
        };

        _updateLink = new LinkLabel
        {
            Dock = DockStyle.Bottom,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Theme.BodyBold,
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.AccentHover,
            VisitedLinkColor = Theme.Accent,
            LinkBehavior = LinkBehavior.NeverUnderline,
            Visible = false,
        };

        _activeOutgoingTitle = new Label { AutoSize = true, Font = Theme.Subtitle, ForeColor = Theme.Text, Text = FormText.ActiveSessionsHeader };
        _activeOutgoingPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = true, BackColor = Theme.Background, Margin = new Padding(0, 0, 0, 12) };

        _noticeBanner = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 3, Visible = false };
        _noticeTitle = new Label { AutoSize = true, Font = Theme.BodyBold };
        _noticeText = new Label { AutoSize = true, Font = Theme.Body };
        _noticeLink = new LinkLabel { AutoSize = true, Font = Theme.Body, Text = FormText.NoticeLink, LinkBehavior = LinkBehavior.NeverUnderline };

        _store = store;
        // The agent receives the store, this form as its UI, and CreateSessionOptions and
        // GetCallerPolicy as delegates. It can therefore obtain fresh options and the current
        // policy on each call instead of values fixed at construction.
        _agent = new HostAgent(store, this, null, null, FormText.HostCommandPipe, CreateSessionOptions, false, GetCallerPolicy);
        // InitializeComponent sets font scaling, an 800x450 client size and a placeholder title.
        // The next three lines replace the scaling mode and the title, and BuildWorkspace replaces
        // the size.
        InitializeComponent();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "BrinoRen";
        BuildWorkspace();
        // First fill of both grids and the recent tiles, now that the controls exist.
        RefreshGrids();
    }

    /// <summary>
    /// Startup work runs here because the window handle exists by now. RunOnUiThread refuses to
    /// post without a handle, and the message boxes need a visible owner.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Warns when the store was loaded from a recovered backup, showing the backup's path.
        if (_store.RecoveredBackupPath is not null)
        {
            MessageBox.Show(this,
                FormText.RecoverBackupBody + _store.RecoveredBackupPath + FormText.RecoverBackupTrail,
                FormText.AppName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        // When the store looks copied from another PC, the dialog includes the current formatted
        // remote ID.
        if (_store.CopiedFromAnotherPc)
        {
            MessageBox.Show(this,
                $"{FormText.CopiedFromAnotherPcLead}{FormText.AppName}{FormText.CopiedFromAnotherPcMiddle}{FormText.CopiedFromAnotherPcWarning}{RelayProtocol.FormatRemoteId(_store.RemoteId)}{FormText.CopiedFromAnotherPcTrail}",
                FormText.AppName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        // The tick handler is attached here; ApplyCurrentModeState below starts the timer.
        _serviceStatusTimer.Tick += delegate
        {
            ApplyCurrentMode();
        };
        // Starts 30-second polling and an immediate status query for saved machines.
        StartRecentStatusPolling();
        ApplyCurrentModeState();
        // RepairUnattendedSetup is async void, so its prompt and any elevated process run while
        // the rest of OnShown continues.
        RepairUnattendedSetup();
        StartUpdateChecks();
        // Starts the background thread that waits for the named show-window event.
        OpenEventWaitHandle();
    }

    /// <summary>
    /// Disposing the timers stops further ticks, and the pending status query is cancelled before
    /// the agent is disposed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _serviceStatusTimer.Dispose();
        _recentStatusTimer.Dispose();
        _targetStatusTimer.Dispose();
        _recentStatusQuery?.Cancel();
        _recentToolTip.Dispose();
        _agent.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Each call builds new options that point at this form as the session UI and at
    /// Elevation.TryCreate for credential elevation.
    /// </summary>
    private HostSessionOptions CreateSessionOptions()
    {
        return new HostSessionOptions { Ui = this, ElevateWithCredentials = Elevation.TryCreate };
    }

    /// <summary>
    /// The machine-wide policy takes effect only when it exists and has OnlyAllowed set; otherwise
    /// the user's store policy applies. For example, a machine policy with OnlyAllowed false is
    /// ignored even if it lists IDs. The machine configuration is reloaded on every call.
    /// </summary>
    private CallerPolicy GetCallerPolicy()
    {
        CallerPolicy? servicePolicy = MachineConfig.GetCallerPolicy(MachineConfig.Load());
        if (servicePolicy is null || !servicePolicy.OnlyAllowed)
        {
            return _store.CallerPolicy;
        }

        return servicePolicy;
    }

    /// <summary>
    /// The thread is a background thread, so an endless wait on it does not keep the process alive
    /// after the form closes.
    /// </summary>
    private void OpenEventWaitHandle()
    {
        Thread waiter = new Thread(WaitForShowSignal)
        {
            IsBackground = true,
            Name = "BrinoRen 창 표시 신호 대기"
        };
        waiter.Start();
    }

    /// <summary>
    /// Opens or creates a named auto-reset event, which any process using the same name can set.
    /// Each Set releases one WaitOne and resets the event. Because WaitOne has no timeout,
    /// IsDisposed is checked only after a signal arrives.
    /// </summary>
    private void WaitForShowSignal()
    {
        using EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset, FormText.ShowWindowSignalName);
        while (signal.WaitOne() && !IsDisposed)
        {
            // After the form is disposed or before its handle exists, RunOnUiThread returns false
            // and the restore is dropped.
            RunOnUiThread(RestoreWindow);
        }
    }

    /// <summary>
    /// Shows the window if hidden and un-minimizes it. Setting TopMost true and then false raises
    /// it above other windows without leaving it always on top, and Activate then gives it focus.
    /// </summary>
    private void RestoreWindow()
    {
        if (!Visible)
        {
            Show();
        }

        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        TopMost = true;
        TopMost = false;
        Activate();
    }

    /// <summary>
    /// Decides between service mode and local hosting and applies the result. The status timer is
    /// started on both paths, so later changes are picked up by ApplyCurrentMode.
    /// </summary>
    private void ApplyCurrentModeState()
    {
        MachineConfig.PublicData? config = MachineConfig.Load();
        bool serviceMode = ShouldUseUnattendedMode(config);
        _serviceStatusTimer.Start();
        if (serviceMode)
        {
            // In service mode the local agent is disposed, and the shown ID and status come from
            // the service configuration instead.
            _agent.Dispose();
            _serviceMode = true;
            // The null-forgiving operators rely on ShouldUseUnattendedMode returning true only
            // after config was non-null and IsValidRemoteId accepted its RemoteId.
            _serviceRemoteId = config!.RemoteId!;
            ApplyCurrentMode();
            return;
        }

        // Local mode shows the store's ID and has the agent apply the current relay and license
        // settings.
        _serviceMode = false;
        _idValueLabel.Text = RelayProtocol.FormatRemoteId(_store.RemoteId);
        _agent.ApplyCurrentNetworkSettings();
    }

    /// <summary>
    /// Service mode needs a configuration with a valid ID and a visible Windows session. It is then
    /// chosen when the service reports no session, when the service's session is this process's
    /// session, or when both IDs match. Example: the service is in session 2, this app is in
    /// session 3 and the IDs differ, so the result is false and the local agent is used.
    /// </summary>
    private bool ShouldUseUnattendedMode(MachineConfig.PublicData? config)
    {
        if (config is null || !RelayProtocol.IsValidRemoteId(config.RemoteId) || !UnattendedSetupForm.IsVisibleWindowsSession())
        {
            return false;
        }

        uint? serviceSessionId = MachineConfig.LoadStatus()?.SessionId;
        return !serviceSessionId.HasValue
            || serviceSessionId.Value == UnattendedNative.CurrentSessionIdOrInvalid()
            || string.Equals(config.RemoteId, _store.RemoteId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs every 3 seconds. When the mode decision has flipped in either direction,
    /// ApplyCurrentModeState redoes the switch. Otherwise, in service mode, it refreshes the ID and
    /// status text from the service's status data.
    /// </summary>
    private void ApplyCurrentMode()
    {
        if (!_serviceMode)
        {
            if (ShouldUseUnattendedMode(MachineConfig.Load()))
            {
                ApplyCurrentModeState();
            }
            return;
        }

        if (!ShouldUseUnattendedMode(MachineConfig.Load()))
        {
            ApplyCurrentModeState();
            return;
        }

        MachineConfig.PublicData? config = MachineConfig.Load();
        MachineConfig.StatusData? status = MachineConfig.LoadStatus();
        // Keeps the last known service ID if the configuration can no longer be read.
        _serviceRemoteId = config?.RemoteId ?? _serviceRemoteId;
        _idValueLabel.Text = RelayProtocol.FormatRemoteId(_serviceRemoteId);
        // With no status data the device is shown offline; a suffix is appended when unattended
        // access is enabled.
        bool online = status?.Online ?? false;
        string fallbackText = config?.UnattendedEnabled == true ? FormText.UnattendedButUnknown : string.Empty;
        ShowOnlineStatus(online, $"{FormText.ServiceModePrefix}{status?.Text ?? FormText.UnattendedStatusUnknown}{fallbackText}");
    }

    /// <summary>
    /// Relaunches this executable with the runas verb, which asks for elevation, and waits for it
    /// to exit. The mode is then re-evaluated because the elevated run may have changed the machine
    /// configuration. Nothing happens when the process path is unknown.
    /// </summary>
    private async Task RunElevatedTaskAsync(string arguments)
    {
        string? path = Environment.ProcessPath;
        if (path is null)
        {
            return;
        }

        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (process is not null)
            {
                // ConfigureAwait(true) resumes on the UI thread, which ApplyCurrentModeState needs
                // because it touches controls.
                await process.WaitForExitAsync().ConfigureAwait(true);
            }
        }
        catch (Win32Exception)
        {
            // Win32Exception covers failure to start the elevated process, such as a declined
            // elevation prompt; in that case the mode is not re-checked.
            return;
        }
        if (!IsDisposed)
        {
            ApplyCurrentModeState();
        }
    }

    /// <summary>
    /// async void wrapper for the settings dialog. The argument places the store's file path
    /// between two fixed pieces of text.
    /// </summary>
    private async void ConfigureUnattended()
    {
        await RunElevatedTaskAsync(FormText.ConfigureUnattendedArgsLead + _store.FilePath + FormText.Quote);
    }

    /// <summary>
    /// Checks for a legacy install first; credential repair is checked only when none is present.
    /// If either check throws InvalidOperationException, the repair is abandoned without a prompt.
    /// </summary>
    private async void RepairUnattendedSetup()
    {
        bool legacy;
        bool needsCredentialRepair;
        try
        {
            legacy = Legacy.IsInstalled();
            needsCredentialRepair = !legacy && UnattendedSetupForm.NeedsCredentialRepair();
        }
        catch (InvalidOperationException)
        {
            return;
        }

        string prompt = legacy
            ? FormText.ConfigureUnattendedLegacyAdmin
            : FormText.ConfigureUnattendedLegacyPrefix + Application.ProductVersion + FormText.ConfigureUnattendedLegacySuffix;
        // Asks only when a migration or repair is needed, then runs the elevated task with the
        // matching arguments if the user answers Yes.
        if (!(legacy || needsCredentialRepair)
            || MessageBox.Show(this,
                prompt + FormText.ConfigureUnattendedContinuePrompt,
                FormText.AppName,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        await RunElevatedTaskAsync(legacy ? FormText.MigrateLegacyArgs : FormText.RepairCredentialsArgs);
    }

    /// <summary>
    /// Handles input that parsed as a relay endpoint. A locked relay only shows a message;
    /// otherwise, after confirmation, the relay is switched and the input box is cleared.
    /// </summary>
    private void ConnectToEndpoint(string target)
    {
        if (LocalStore.RelayLocked)
        {
            MessageBox.Show(this,
                $"{FormText.Quote}{target}{FormText.CannotChangeRelayMiddle}",
                FormText.RequiredName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(this,
            $"{FormText.Quote}{target}{FormText.CannotChangeRelayTarget}",
            FormText.UseThisRelayFallback,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        UseRelay(target);
        _connectTextBox.Clear();
    }

    /// <summary>
    /// Text containing a dot or colon that TryParseEndpoint accepts is treated as a relay address,
    /// not a device ID. Anything else is normalized as an ID, and a saved machine with the same
    /// normalized ID supplies the name. Otherwise a name is built from a prefix and the formatted
    /// ID; Connect validates the ID itself.
    /// </summary>
    private void ConnectCurrentSelection()
    {
        string target = _connectTextBox.Text.Trim();
        if ((target.Contains('.') || target.Contains(':')) && RelayProtocol.TryParseEndpoint(target, out _, out _))
        {
            ConnectToEndpoint(target);
            return;
        }

        string id = RelayProtocol.NormalizeRemoteId(target);
        string? name = _store.Machines.FirstOrDefault(m => RelayProtocol.NormalizeRemoteId(m.MachineId) == id)?.Name;
        Connect(id, name ?? FormText.NewDeviceNamePrefix + RelayProtocol.FormatRemoteId(id));
    }

    /// <summary>
    /// Does nothing unless the current grid row is bound to a MachineEntry.
    /// </summary>
    private void ConnectSelectedRow()
    {
        if (_machinesGrid.CurrentRow?.DataBoundItem is MachineEntry machine)
        {
            Connect(RelayProtocol.NormalizeRemoteId(machine.MachineId), machine.Name);
        }
    }

    /// <summary>
    /// Checks run in order: ID format, then self-connection, then capacity.
    /// </summary>
    private void Connect(string id, string name)
    {
        if (!RelayProtocol.IsValidRemoteId(id))
        {
            MessageBox.Show(this, FormText.InvalidIdFormat, FormText.RequiredName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The ID is compared with the current ID, the store's ID and the service's ID, so
        // connecting to this device is refused under either identity.
        if (id == CurrentRemoteId || id == _store.RemoteId || id == MachineConfig.Load()?.RemoteId)
        {
            MessageBox.Show(this, FormText.CannotConnectSelf, FormText.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Example: with MaxConcurrentOutgoing 2 and two viewers open, a third connection is
        // refused here.
        if (_outgoingViewers.Count >= _store.MaxConcurrentOutgoing)
        {
            MessageBox.Show(this, $"{FormText.MaxConcurrentOutgoingReached}{_store.MaxConcurrentOutgoing}{FormText.MaxConcurrentOutgoingTrail}{FormText.MaxConcurrentOutgoingHint}", FormText.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        LaunchViewer(name, id);
    }

    /// <summary>
    /// The viewer receives the relay, the stored password for the ID, quality, recording folder and
    /// clipboard default. It also receives a CallerIdentity built from the store's ID, key and tag,
    /// with CurrentRemoteId passed separately. The viewer is added to _outgoingViewers before Show,
    /// so the capacity count and the active-session list include it right away.
    /// </summary>
    private void LaunchViewer(string name, string id)
    {
        ViewerForm viewer = new ViewerForm(_store.RelayServer, id, name, CurrentRemoteId, _store.GetMachinePassword(id), _store.RelayFingerprint, _store.VideoQuality, _store.RecordingFolder, _store.ClipboardEnabledByDefault, new CallerIdentity(_store.RemoteId, _store.RemoteKey, _store.MachineTag), _store);
        _outgoingViewers.Add(viewer);
        RebuildActiveOutgoing();
        // Quality changes made in the viewer are saved to the store; file and permission errors
        // are ignored so the viewer is not interrupted.
        viewer.VideoQualityChanged += delegate(VideoQuality q)
        {
            try
            {
                _store.SetVideoQuality(q);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        };
        // Removes the viewer and refreshes the active list. It then records history under the name
        // the remote reported, if any, with the viewer's result text. The remaining steps run only
        // when a session was actually established.
        viewer.FormClosed += delegate
        {
            _outgoingViewers.Remove(viewer);
            RebuildActiveOutgoing();
            string remoteName = viewer.RemoteMachineName ?? name;
            AddHistory(remoteName, id, viewer.Result);
            if (!viewer.SessionEstablished)
            {
                return;
            }

            // The used password is kept only when the viewer says to remember it. For a saved
            // machine whose password was used but not remembered, the null passed below clears the
            // stored password.
            string? passwordToRemember = viewer.UsedPassword is not null && viewer.RememberPassword ? viewer.UsedPassword : null;
            try
            {
                _store.MarkConnected(id);
                if (_store.HasMachine(id) && viewer.UsedPassword is not null)
                {
                    _store.SetMachinePassword(id, passwordToRemember);
                }

                RefreshGrids();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            // Offers to save a machine that connected but is not saved yet. BeginInvoke delays the
            // dialog until this close handler has returned, and the password to remember is passed
            // in to prefill it.
            if (_store.SuggestSaveAfterConnection && !_store.HasMachine(id))
            {
                string remoteUser = viewer.RemoteUserName ?? string.Empty;
                BeginInvoke(new Action(() => SuggestRegistration(remoteName, id, remoteUser, passwordToRemember)));
            }
        };
        viewer.Show();
    }

    /// <summary>
    /// Consent can be asked only when this process's session has an interactive user.
    /// </summary>
    public bool CanAskConsent => UnattendedNative.HasInteractiveUser(UnattendedNative.CurrentSessionIdOrInvalid());

    public string LocalUserName => Environment.UserName;

    /// <summary>
    /// Agent status report. It is ignored in service mode, where ApplyCurrentMode draws the
    /// service's status instead.
    /// </summary>
    public void SetOnlineStatus(bool online, string status)
    {
        RunOnUiThread(delegate
        {
            if (_serviceMode)
            {
                return;
            }

            _idValueLabel.Text = RelayProtocol.FormatRemoteId(_store.RemoteId);
            ShowOnlineStatus(online, status);
        });
    }

    /// <summary>
    /// Returns a task the agent can await for the user's decision. RunContinuationsAsynchronously
    /// keeps the agent's continuation from running inline on the thread that completes the
    /// decision.
    /// </summary>
    public Task<bool> AskConsent(string viewerName, string viewerId, string verificationCode, bool idVerified)
    {
        TaskCompletionSource<bool> decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool scheduled = RunOnUiThread(delegate
        {
            ConsentForm form = new ConsentForm(viewerName, viewerId, verificationCode, idVerified);
            form.Show();
            // The consent form's decision is forwarded on the default scheduler once the user
            // answers.
            form.Decision.ContinueWith(task => decision.TrySetResult(task.Result), TaskScheduler.Default);
        });
        // If the UI could not be reached (disposed or no handle), the request resolves as denied.
        if (!scheduled)
        {
            decision.TrySetResult(false);
        }

        return decision.Task;
    }

    /// <summary>
    /// Hooks the session's file, share and stop events before showing the banner, so the UI
    /// reflects each of them for this session.
    /// </summary>
    public void SessionEstablished(string viewerName, string viewerId, Action stop, HostSession session, bool unattended, bool resumed)
    {
        // Each completed file transfer adds a history entry containing just the file name.
        session.Transfers.FileReceived += delegate(string path)
        {
            RunOnUiThread(delegate
            {
                AddHistory(viewerName, viewerId, string.Concat(FormText.FileTransferCompletedPrefix, Path.GetFileName(path)));
            });
        };
        // A share that is already on screen only resizes the existing window; otherwise a new
        // window is created. Closing it by the user stops the share.
        session.ShareStarted += delegate(int width, int height)
        {
            RunOnUiThread(delegate
            {
                if (_sharedScreen is not null && !_sharedScreen.IsDisposed)
                {
                    _sharedScreen.HandleResize(new Size(width, height));
                    return;
                }

                SharedScreenForm form = new SharedScreenForm(viewerName, new Size(width, height));
                form.UserClosed += session.StopShare;
                form.FormClosed += delegate
                {
                    // Clears the field only if it still points at this form, so a newer share
                    // window is not forgotten when an older one closes.
                    if (ReferenceEquals(_sharedScreen, form))
                    {
                        _sharedScreen = null;
                    }
                };
                _sharedScreen = form;
                form.Show();
            });
        };
        // Image ownership: the image is handed to ShowFrame when a share window is open; otherwise
        // it is disposed on the UI thread, or right here when posting failed.
        session.ShareFrameReceived += delegate(Image image)
        {
            bool shown = RunOnUiThread(delegate
            {
                if (_sharedScreen is not null && !_sharedScreen.IsDisposed)
                {
                    _sharedScreen.ShowFrame(image);
                    return;
                }

                image.Dispose();
            });
            if (!shown)
            {
                image.Dispose();
            }
        };
        // Stopping the share closes the window on the UI thread.
        session.ShareStopped += delegate
        {
            RunOnUiThread(CloseSharedScreen);
        };
        RunOnUiThread(delegate
        {
            // Any previous banner is closed before the new one is shown, and an in-progress entry
            // is added to history.
            _sessionBanner?.Close();
            _sessionBanner = new SessionBanner(viewerName, stop, session.Transfers, session.Chat, unattended);
            _sessionBanner.Show();
            AddHistory(viewerName, viewerId, FormText.SessionInProgress);
        });
    }

    /// <summary>
    /// The banner field is cleared before Close, so ActiveSessionCount stops counting it at once.
    /// The shared screen is closed and the final result is written to history.
    /// </summary>
    public void SessionEnded(string viewerName, string viewerId, string result)
    {
        RunOnUiThread(delegate
        {
            SessionBanner? banner = _sessionBanner;
            _sessionBanner = null;
            banner?.Close();
            CloseSharedScreen();
            AddHistory(viewerName, viewerId, result);
        });
    }

    /// <summary>
    /// The field is cleared before CloseFromHost, so the share window's FormClosed handler finds no
    /// match and leaves the field alone.
    /// </summary>
    private void CloseSharedScreen()
    {
        SharedScreenForm? form = _sharedScreen;
        _sharedScreen = null;
        form?.CloseFromHost();
    }

    /// <summary>
    /// Posts the action asynchronously with BeginInvoke, even from the UI thread. Returns false
    /// when the form is disposed, has no handle yet, or BeginInvoke throws because the handle went
    /// away after the check. Callers use false to release resources or fall back to a default.
    /// </summary>
    private bool RunOnUiThread(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return false;
        }

        try
        {
            BeginInvoke(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The dialog checks for duplicates with HasMachine. A store InvalidOperationException is shown
    /// with its own message, and file or permission errors go through ShowStoreError. A password is
    /// stored only when the dialog produced one.
    /// </summary>
    private void AddMachine(object? sender, EventArgs e)
    {
        using AddMachineDialog dialog = new AddMachineDialog(id => _store.HasMachine(id), MachineDialogMode.Add, string.Empty, string.Empty, string.Empty, string.Empty, false, null);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            _store.AddMachine(dialog.MachineName, dialog.MachineId, dialog.Notes, dialog.UserName);
            if (dialog.NewPassword is not null)
            {
                _store.SetMachinePassword(dialog.MachineId, dialog.NewPassword);
            }

            RefreshGrids();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, FormText.MachineExistsName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStoreError(ex);
        }
    }

    /// <summary>
    /// Runs later through BeginInvoke, so it re-checks disposal and whether the machine was saved
    /// in the meantime.
    /// </summary>
    private void SuggestRegistration(string name, string id, string userName, string? password = null)
    {
        if (IsDisposed || _store.HasMachine(id))
        {
            return;
        }

        using AddMachineDialog dialog = new AddMachineDialog(candidate => _store.HasMachine(candidate), MachineDialogMode.SuggestAfterConnection, name, id, string.Empty, userName, false, password);
        DialogResult result = dialog.ShowDialog(this);
        try
        {
            // "Don't ask again" is saved even when the dialog is cancelled.
            if (dialog.DontAskAgain)
            {
                _store.SetSuggestSaveAfterConnection(false);
            }

            if (result == DialogResult.OK)
            {
                _store.AddMachine(dialog.MachineName, dialog.MachineId, dialog.Notes, dialog.UserName);
                // A newly saved machine is marked connected right away, so it appears among the
                // recent tiles with a last-connected time.
                _store.MarkConnected(dialog.MachineId);
                if (dialog.NewPassword is not null)
                {
                    _store.SetMachinePassword(dialog.MachineId, dialog.NewPassword);
                }

                RefreshGrids();
            }
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, FormText.PageMachines, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStoreError(ex);
        }
    }

    /// <summary>
    /// Edits the selected machine by passing its original ID to the store's AddMachine overload,
    /// which allows the ID itself to change.
    /// </summary>
    private void EditMachine()
    {
        string originalId;
        if (_machinesGrid.CurrentRow?.DataBoundItem is not MachineEntry machine)
        {
            return;
        }

        originalId = machine.MachineId;
        using AddMachineDialog dialog = new AddMachineDialog(id => !string.Equals(id, RelayProtocol.NormalizeRemoteId(originalId), StringComparison.OrdinalIgnoreCase) && _store.HasMachine(id), MachineDialogMode.Edit, machine.Name, RelayProtocol.NormalizeRemoteId(machine.MachineId), machine.Notes, machine.UserName, !string.IsNullOrEmpty(machine.ProtectedPassword), null);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            _store.AddMachine(originalId, dialog.MachineName, dialog.MachineId, dialog.Notes, dialog.UserName);
            // Forget takes precedence over a new password; with neither set, the stored password
            // stays. Both apply to the ID as edited.
            if (dialog.ForgetPassword)
            {
                _store.SetMachinePassword(dialog.MachineId, null);
            }
            else if (dialog.NewPassword is not null)
            {
                _store.SetMachinePassword(dialog.MachineId, dialog.NewPassword);
            }

            RefreshGrids();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, FormText.CannotEdit, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStoreError(ex);
        }
    }

    /// <summary>
    /// Removes the selected machine only after a Yes confirmation.
    /// </summary>
    private void RemoveSelectedMachine(object? sender, EventArgs e)
    {
        if (_machinesGrid.CurrentRow?.DataBoundItem is not MachineEntry machine)
        {
            return;
        }

        if (MessageBox.Show(this, FormText.RemoveConfirmLead + machine.Name + FormText.RemoveConfirmTrail,
                FormText.RemoveConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            _store.RemoveMachine(machine.MachineId);
            RefreshGrids();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStoreError(ex);
        }
    }

    /// <summary>
    /// Store write failures are ignored; the grids are not refreshed after disposal, since viewer
    /// close and session callbacks can call this late.
    /// </summary>
    private void AddHistory(string name, string id, string result)
    {
        try
        {
            _store.AddHistory(name, id, result);
            if (!IsDisposed)
            {
                RefreshGrids();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The null-forgiving operator assumes an ID is present. ExternalException covers a clipboard
    /// held by another process.
    /// </summary>
    private void CopyRemoteId()
    {
        try
        {
            Clipboard.SetText(CurrentRemoteId!);
            MessageBox.Show(this, FormText.CopiedRemoteIdHint, FormText.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (ExternalException)
        {
            MessageBox.Show(this, FormText.ClipboardBusy, FormText.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Builds the settings dialog from the store and machine configuration. When test protection is
    /// unavailable, the unattended text is the console guide. Otherwise it reports configured, with
    /// TOTP state, or not configured.
    /// </summary>
    private void OpenSettings()
    {
        MachineConfig.PublicData? machineConfig = MachineConfig.Load();
        CallerPolicy? servicePolicy = MachineConfig.GetCallerPolicy(machineConfig);
        string unattendedStatus = !UnattendedSetupForm.TestProtectionAvailable()
            ? FormText.UnattendedSetupConsoleGuide
            : machineConfig?.UnattendedEnabled == true
                ? $"{FormText.UnattendedConfigured}{(machineConfig.TotpEnabled ? FormText.TotpActive : FormText.TotpNotAdded)}{FormText.UnattendedConfiguredSuffix}"
                : FormText.UnattendedNotConfigured;
        // Same precedence as GetCallerPolicy: the machine policy is shown only when it enforces
        // OnlyAllowed, and the dialog is told when that policy is locking the setting.
        CallerPolicy? effectivePolicy = servicePolicy?.OnlyAllowed == true ? servicePolicy : _store.CallerPolicy;
        using SettingsDialog dialog = new SettingsDialog(_store.RelayServer, LocalStore.DefaultRelayServer, _store.SuggestSaveAfterConnection, _store.ClipboardEnabledByDefault, _store.MaxConcurrentOutgoing, _store.RecordingFolder, unattendedStatus, _serviceMode, effectivePolicy, servicePolicy?.OnlyAllowed == true, _store.CustomLicenseKey);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Each setting is saved only if it changed. A store error skips the settings after it, but
        // the relay change, the active-list refresh and any unattended setup request still run
        // after the catch.
        try
        {
            CallerPolicy? policy = dialog.CallerPolicy;
            if (policy is not null)
            {
                _store.SetCallerPolicy(policy.OnlyAllowed, policy.AllowedIds);
            }

            // A license change makes the agent reapply network settings in local mode. The status
            // cache is then reset and re-queried, as in UseRelay.
            if (dialog.LicenseKey != _store.CustomLicenseKey)
            {
                _store.SetLicenseKey(dialog.LicenseKey);
                if (!_serviceMode)
                {
                    _agent.ApplyCurrentNetworkSettings();
                }

                _onlineById.Clear();
                ApplyRecentStatuses();
                _ = RefreshRecentStatusesAsync();
            }

            if (dialog.SuggestSaveAfterConnection != _store.SuggestSaveAfterConnection)
            {
                _store.SetSuggestSaveAfterConnection(dialog.SuggestSaveAfterConnection);
            }

            if (dialog.ClipboardEnabledByDefault != _store.ClipboardEnabledByDefault)
            {
                _store.SetClipboardEnabledByDefault(dialog.ClipboardEnabledByDefault);
            }

            if (dialog.MaxConcurrentOutgoing != _store.MaxConcurrentOutgoing)
            {
                _store.SetMaxConcurrentOutgoing(dialog.MaxConcurrentOutgoing);
            }

            // Folder paths are compared ignoring case, so a change of case alone is not saved.
            if (!string.Equals(dialog.RecordingFolder, _store.RecordingFolder, StringComparison.OrdinalIgnoreCase))
            {
                _store.SetRecordingFolder(dialog.RecordingFolder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            ShowStoreError(ex);
        }

        UseRelay(dialog.RelayServer);
        // Refreshes the active-sessions header, whose maximum count may have changed.
        RebuildActiveOutgoing();
        if (dialog.ConfigureUnattendedRequested)
        {
            ConfigureUnattended();
        }
    }

    /// <summary>
    /// Does nothing when the server is unchanged. After a switch, cached online states from the old
    /// relay are dropped, tiles show unknown, and a new query starts without being awaited.
    /// </summary>
    private void UseRelay(string server)
    {
        if (server == _store.RelayServer)
        {
            return;
        }

        try
        {
            _store.SetRelayServer(server);
            if (!_serviceMode)
            {
                _agent.ApplyCurrentNetworkSettings();
            }

            _onlineById.Clear();
            ApplyRecentStatuses();
            _ = RefreshRecentStatusesAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStoreError(ex);
        }
    }

    /// <summary>
    /// Rebinds history newest first and updates the count label; the single-machine text is used
    /// only when the count is exactly 1, so 0 and 2 use the number and suffix form.
    /// </summary>
    private void RefreshGrids()
    {
        IReadOnlyList<MachineEntry> machines = _store.Machines;
        _historyGrid.DataSource = _store.History.OrderByDescending(h => h.OccurredAt).ToList();
        _machineCountLabel.Text = machines.Count != 1 ? $"{machines.Count}{FormText.MachineCount}" : FormText.MachineCountSingle;
        UpdateMachineGridFilter();
        RenderRecentTiles();
    }

    /// <summary>
    /// An empty query shows every machine. Otherwise name, ID, notes or user name must contain the
    /// text, ignoring case under the current culture; results are sorted by name.
    /// </summary>
    private void UpdateMachineGridFilter()
    {
        string query = _searchTextBox.Text.Trim();
        List<MachineEntry> machines = _store.Machines
            .Where(m => query.Length == 0
                || m.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || m.MachineId.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || m.Notes.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || m.UserName.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(m => m.Name)
            .ToList();
        _machinesGrid.DataSource = machines;
        // Rebinding changes the current row, so the button states are recomputed.
        UpdateMachineGridButtons();
    }

    private void UpdateMachineGridButtons()
    {
        bool selected = _machinesGrid.CurrentRow?.DataBoundItem is MachineEntry;
        _removeMachineButton.Enabled = selected;
        _editMachineButton.Enabled = selected;
        _connectMachineButton.Enabled = selected;
    }

    private void ShowStoreError(Exception ex)
    {
        MessageBox.Show(this, $"{FormText.StoreSaveFailedLead}{ex.Message}", FormText.StoreSaveFailedTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        base.ClientSize = new System.Drawing.Size(800, 450);
        this.Text = "Form1";
    }

    /// <summary>
    /// Scales a 96-DPI pixel value to the form's DeviceDpi with integer division, which truncates.
    /// At 144 DPI, S(42) = 63; at 120 DPI, S(10) = 12, since 12.5 is cut down.
    /// </summary>
    private int S(int value)
    {
        return value * DeviceDpi / 96;
    }

    private Padding S(int left, int top, int right, int bottom)
    {
        return new Padding(S(left), S(top), S(right), S(bottom));
    }

    /// <summary>
    /// Builds the whole window. The sidebar is added after the content panel, so it docks first on
    /// the left and the Fill content takes the rest.
    /// </summary>
    private void BuildWorkspace()
    {
        Theme.ApplyForm(this, true);
        MinimumSize = new Size(S(1180), S(620));
        ClientSize = new Size(S(1120), S(720));
        Panel content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = S(32, 24, 32, 24) };
        Panel sidebar = BuildSidebar(content);
        BuildNoticeBanner(content);
        Controls.Add(content);
        Controls.Add(sidebar);
        SelectPage(0);
        // KeyPreview lets the form see keys before the focused control does. F1 opens help, and
        // Ctrl+F switches to the machine page and focuses the search box.
        KeyPreview = true;
        KeyDown += delegate(object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F1)
            {
                e.Handled = true;
                HelpLauncher.Open(this, null);
                return;
            }

            if (e.Control && e.KeyCode == Keys.F)
            {
                e.Handled = true;
                SelectPage(1);
                _searchTextBox.Focus();
            }
        };
    }

    /// <summary>
    /// Builds the sidebar: a painted brand strip, navigation buttons for the three pages, and a
    /// bottom panel with help, settings, version, update and website links.
    /// </summary>
    private Panel BuildSidebar(Panel content)
    {
        Panel sidebar = new Panel
        {
            Dock = DockStyle.Left,
            Width = S(252),
            BackColor = Theme.Sidebar,
            Padding = S(4, 16, 4, 12),
        };
        Panel brand = new Panel { Dock = DockStyle.Top, Height = S(76), BackColor = Theme.Sidebar };
        brand.Paint += delegate(object? _, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The brand strip is drawn by hand, so its positions are scaled by its own DPI with
            // rounding, unlike S, which truncates.
            float scale = brand.DeviceDpi / 96F;
            int Px(float value) => (int)Math.Round(value * scale);

            Image? logo = Theme.Logo;
            if (logo is not null)
            {
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(logo, new Rectangle(Px(18), Px(14), Px(40), Px(40)));
            }

            TextRenderer.DrawText(e.Graphics, "BrinoRen", Theme.Subtitle, new Point(Px(68), Px(16)),
                Theme.Text);
            TextRenderer.DrawText(e.Graphics, FormText.Harmony, Theme.Small, new Point(Px(69), Px(40)),
                Theme.TextMuted);
        };

        (string Text, string Tip, Control Page)[] defs = new (string, string, Control)[]
        {
            (FormText.ConnectButton, FormText.ConnectMachineButtonTip, BuildConnectPage()),
            (FormText.PageMachines, FormText.MachinesNavTip, BuildMachinesPage()),
            (FormText.PageRemote, FormText.RemoteNavTip, BuildRemotePage()),
        };
        // The height makes room for one 48-pixel button per page plus 10, so for three pages
        // S(154).
        Panel navBar = new Panel { Dock = DockStyle.Top, Height = S(defs.Length * 48 + 10), BackColor = Theme.Sidebar, Padding = S(0, 10, 0, 0) };
        // The loop runs backwards and inserts at the front of _pages, so _pages ends up in defs
        // order, with index 0 as the connect page.
        for (int i = defs.Length - 1; i >= 0; i--)
        {
            string text = defs[i].Text;
            string tip = defs[i].Tip;
            Control page = defs[i].Page;
            NavButton button = new NavButton(text, tip) { Height = S(48) };
            int pageIndex = i;
            button.Click += delegate
            {
                SelectPage(pageIndex);
            };
            navBar.Controls.Add(button);
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            content.Controls.Add(page);
            _pages.Insert(0, (button, page));
        }

        Panel settingsPanel = new Panel { Dock = DockStyle.Bottom, Height = S(154), BackColor = Theme.Sidebar };
        // The version shown is the informational version's text before the first '+'; if the
        // attribute is missing, only the prefix is shown.
        Label versionLabel = new Label { Dock = DockStyle.Bottom, Height = S(30), TextAlign = ContentAlignment.MiddleLeft, Text = FormText.VersionLabelPrefix + typeof(Form1).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0], ForeColor = Theme.TextMuted, Font = Theme.Small, Padding = S(24, 0, 0, 4) };
        NavButton helpBtn = new NavButton(FormText.HelpButton, FormText.HelpButtonTip) { Height = S(48) };
        helpBtn.Click += delegate { HelpLauncher.Open(this, null); };
        NavButton settingsBtn = new NavButton(FormText.PageSettings, FormText.SettingsButtonTip) { Height = S(48) };
        settingsBtn.Click += delegate { OpenSettings(); };
        settingsPanel.Controls.Add(helpBtn);
        settingsPanel.Controls.Add(settingsBtn);
        settingsPanel.Controls.Add(versionLabel);
        _updateLink.Height = S(24);
        _updateLink.Padding = S(24, 0, 0, 0);
        _updateLink.LinkClicked += delegate { HandleUpdateLink(); };
        settingsPanel.Controls.Add(_updateLink);
        // Kept so ShowUpdate can grow this panel when the update link appears.
        _sidebarBottom = settingsPanel;
        LinkLabel websiteLink = new LinkLabel { Dock = DockStyle.Bottom, Height = S(24), TextAlign = ContentAlignment.TopLeft, Text = FormText.WebsiteLinkText, Font = Theme.Small, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentHover, VisitedLinkColor = Theme.Accent, LinkBehavior = LinkBehavior.NeverUnderline, Padding = S(24, 0, 0, 0) };
        websiteLink.LinkClicked += delegate { Brand.OpenWebsite(this); };
        new ToolTip().SetToolTip(websiteLink, FormText.WebsiteLinkTip);
        settingsPanel.Controls.Add(websiteLink);
        sidebar.Controls.Add(settingsPanel);
        sidebar.Controls.Add(navBar);
        sidebar.Controls.Add(brand);
        return sidebar;
    }

    /// <summary>
    /// Shows only the page at index and marks its button; on the connect page, focus moves to the
    /// ID box.
    /// </summary>
    private void SelectPage(int index)
    {
        for (int i = 0; i < _pages.Count; i++)
        {
            _pages[i].Button.Selected = i == index;
            _pages[i].Page.Visible = i == index;
        }

        if (index == 0)
        {
            _connectTextBox.Focus();
        }
    }

    /// <summary>
    /// Six rows: header, the two cards, active-session title and list, recent title, and the recent
    /// tiles, which take all remaining height.
    /// </summary>
    private Control BuildConnectPage()
    {
        TableLayoutPanel page = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 6,
            BackColor = Theme.Background,
            Margin = new Padding(0),
        };
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        page.Controls.Add(PageHeader(FormText.ConnectButton, FormText.ConnectInstructions), 0, 0);
        TableLayoutPanel topPanel = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Fill,
            MaximumSize = new Size(S(1120), 0),
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Background,
            Margin = S(0, 0, 0, 20),
        };
        // The device card and the connect card each get half the width.
        ColumnStyle column1 = new ColumnStyle(SizeType.Percent, 50f);
        ColumnStyle column2 = new ColumnStyle(SizeType.Percent, 50f);
        topPanel.ColumnStyles.Add(column1);
        topPanel.ColumnStyles.Add(column2);
        topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        topPanel.Controls.Add(BuildMyDeviceCard(), 0, 0);
        topPanel.Controls.Add(BuildConnectToRemoteCard(), 1, 0);
        page.Controls.Add(topPanel, 0, 1);
        _activeOutgoingTitle.Margin = new Padding(0, 0, 0, 6);
        page.Controls.Add(_activeOutgoingTitle, 0, 2);
        page.Controls.Add(_activeOutgoingPanel, 0, 3);
        Label recentTitle = new Label { Text = FormText.RecentHistory, AutoSize = true, Font = Theme.Subtitle, ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 8) };
        page.Controls.Add(recentTitle, 0, 4);
        page.Controls.Add(_recentPanel, 0, 5);
        RebuildActiveOutgoing();
        return page;
    }

    /// <summary>
    /// Rebuilds the buttons for open outgoing viewers. Old controls are disposed, which also drops
    /// their click handlers that capture the viewers.
    /// </summary>
    private void RebuildActiveOutgoing()
    {
        _activeOutgoingPanel.SuspendLayout();
        // Iterates over a copy, because disposing a control removes it from the panel's
        // collection.
        foreach (Control control in _activeOutgoingPanel.Controls.Cast<Control>().ToList())
        {
            control.Dispose();
        }
        _activeOutgoingPanel.Controls.Clear();
        // The header shows the open count against the configured maximum.
        _activeOutgoingTitle.Text = $"{FormText.ActiveSessionsCountLead}{_outgoingViewers.Count}{FormText.ActiveSessionsHeaderSeparator}{_store.MaxConcurrentOutgoing}{FormText.ActiveSessionsHeaderTrail}";
        if (_outgoingViewers.Count == 0)
        {
            _activeOutgoingPanel.Controls.Add(new Label { AutoSize = true, Text = FormText.ActiveSessionsEmpty, ForeColor = Theme.TextMuted, Font = Theme.Small, Margin = new Padding(0, 2, 0, 0) });
        }
        else
        {
            foreach (ViewerForm viewer in _outgoingViewers.ToArray())
            {
                ModernButton button = new ModernButton(viewer.TargetName, ButtonKind.Secondary, FormText.ActiveSessionsButtonTip) { AutoSize = true, Margin = new Padding(0, 0, 8, 6) };
                // Clicking a button restores the viewer if minimized and activates it; a viewer
                // already disposed is ignored.
                button.Click += delegate
                {
                    if (viewer.IsDisposed)
                    {
                        return;
                    }

                    if (viewer.WindowState == FormWindowState.Minimized)
                    {
                        viewer.WindowState = FormWindowState.Normal;
                    }
                    viewer.Activate();
                };
                _activeOutgoingPanel.Controls.Add(button);
            }
        }
        _activeOutgoingPanel.ResumeLayout();
    }

    /// <summary>
    /// Card showing this device's ID, a status pill that stays pending until the agent or service
    /// reports, and a copy button.
    /// </summary>
    private Card BuildMyDeviceCard()
    {
        Card card = new Card { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = S(0, 0, 10, 0), Padding = S(24, 20, 24, 18) };
        FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        card.Controls.Add(flow);
        flow.Controls.Add(SectionLabel(FormText.MyRemoteId));
        _idValueLabel.Text = RelayProtocol.FormatRemoteId(_store.RemoteId);
        // Matches the card's fill so the label has no visible box.
        _idValueLabel.BackColor = card.FillColor;
        flow.Controls.Add(_idValueLabel);
        _statusPill.SetOnline(false, FormText.StatusPending);
        flow.Controls.Add(_statusPill);
        ModernButton copyButton = new ModernButton(FormText.CopyRemoteIdButton, ButtonKind.Secondary, FormText.CopyRemoteIdTip);
        copyButton.Click += delegate { CopyRemoteId(); };
        flow.Controls.Add(copyButton);
        return card;
    }

    private Card BuildConnectToRemoteCard()
    {
        Card card = new Card { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = S(10, 0, 0, 0), Padding = S(24, 20, 24, 18) };
        FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        card.Controls.Add(flow);
        flow.Controls.Add(SectionLabel(FormText.ConnectToRemoteDevice));
        flow.Controls.Add(new Label { Text = FormText.ConnectFieldHint, AutoSize = true, MaximumSize = new Size(S(360), 0), ForeColor = Theme.TextMuted, Font = Theme.Body, BackColor = card.FillColor, Margin = S(0, 4, 0, 14) });
        ModernTextBox textBoxHost = new ModernTextBox(_connectTextBox, FormText.ActiveSessionsButtonTip, S(44)) { Width = S(360), Margin = S(0, 0, 0, 6) };
        // Enter connects; SuppressKeyPress keeps the key from reaching the text box.
        _connectTextBox.KeyDown += delegate(object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                ConnectCurrentSelection();
            }
        };
        flow.Controls.Add(textBoxHost);
        _targetStatusLabel.BackColor = card.FillColor;
        _targetStatusLabel.Margin = S(2, 0, 0, 10);
        flow.Controls.Add(_targetStatusLabel);
        // Every edit cancels any pending lookup and hides the status. The debounce timer restarts
        // only when the text normalizes to a valid ID.
        _connectTextBox.TextChanged += delegate
        {
            _targetStatusTimer.Stop();
            _targetStatusQuery?.Cancel();
            _targetStatusLabel.Visible = false;
            if (RelayProtocol.IsValidRemoteId(RelayProtocol.NormalizeRemoteId(_connectTextBox.Text)))
            {
                _targetStatusTimer.Start();
            }
        };
        // The timer stops itself first, so the lookup runs once per typing pause.
        _targetStatusTimer.Tick += async delegate
        {
            _targetStatusTimer.Stop();
            await RefreshTargetStatusAsync();
        };
        ModernButton connectButton = new ModernButton(FormText.ConnectButton, ButtonKind.Primary, FormText.ConnectButtonTip) { Height = S(40) };
        connectButton.Bold();
        connectButton.Click += delegate { ConnectCurrentSelection(); };
        flow.Controls.Add(connectButton);
        return card;
    }

    /// <summary>
    /// Re-reads and validates the box, since the text may have changed after the timer fired.
    /// </summary>
    private async Task RefreshTargetStatusAsync()
    {
        string target = RelayProtocol.NormalizeRemoteId(_connectTextBox.Text);
        if (!RelayProtocol.IsValidRemoteId(target))
        {
            return;
        }

        _targetStatusQuery?.Cancel();
        // The local copy lets the check after the await compare this lookup's own token, even if a
        // later edit replaced the field.
        CancellationTokenSource query = _targetStatusQuery = new CancellationTokenSource();
        // Unknown text shows while waiting. A null answer hides the label, and a cancelled or
        // disposed state discards the answer.
        ShowTargetStatus(Theme.TextMuted, FormText.TileUnknown);
        bool? online = await DirectConnection.IsPeerOnlineAsync(_store.RelayServer, _store.RelayFingerprint, target, query.Token);
        if (query.IsCancellationRequested || IsDisposed)
        {
            return;
        }

        if (online == true)
        {
            ShowTargetStatus(Theme.Success, FormText.DeviceStatusOnline);
        }
        else if (online == false)
        {
            ShowTargetStatus(Theme.Danger, FormText.DeviceStatusOffline);
        }
        else
        {
            _targetStatusLabel.Visible = false;
        }
    }

    private void ShowTargetStatus(Color color, string text)
    {
        _targetStatusLabel.ForeColor = color;
        _targetStatusLabel.Text = text;
        _targetStatusLabel.Visible = true;
    }

    /// <summary>
    /// Shows up to 8 saved machines, most recently connected first. Never-connected machines sort
    /// last through DateTime.MinValue, and ties are ordered by name ignoring case. Example: A
    /// connected yesterday, B and C never, gives A, then B and C alphabetically.
    /// </summary>
    private void RenderRecentTiles()
    {
        List<MachineEntry> recentMachines = _store.Machines
            .OrderByDescending(m => m.LastConnectedAt ?? DateTime.MinValue)
            .ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(8)
            .ToList();
        string signature = string.Join('\n',
            recentMachines.Select(m => $"{m.Name}{FormText.SignatureSeparator}{m.MachineId}{FormText.SignatureSeparator}{m.UserName}{FormText.SignatureSeparator}{m.LastConnectedAt?.ToString(FormText.SignatureDateFormat)}"));
        // This signature covers every valid saved ID, not just the 8 shown, so adding or removing
        // any saved machine triggers a new status query.
        string idSignature = string.Join(',', BuildRecentIdList());
        bool idsChanged = idSignature != _recentIdsSignature;
        _recentIdsSignature = idSignature;
        // When the displayed fields are unchanged and tiles already exist, the rebuild is skipped.
        // The first call always builds, because the panel starts empty.
        if (signature == _recentTilesSignature && _recentPanel.Controls.Count > 0)
        {
            if (idsChanged)
            {
                _ = RefreshRecentStatusesAsync();
            }
            return;
        }

        _recentTilesSignature = signature;

        _recentPanel.SuspendLayout();
        foreach (Control control in _recentPanel.Controls.Cast<Control>().ToList())
        {
            // The empty-state label is reused, so it is removed from the panel but never disposed.
            if (!ReferenceEquals(control, _recentEmptyLabel))
            {
                control.Dispose();
            }
        }
        _recentPanel.Controls.Clear();
        if (recentMachines.Count == 0)
        {
            _recentPanel.Controls.Add(_recentEmptyLabel);
        }
        foreach (MachineEntry machine in recentMachines)
        {
            string note = machine.LastConnectedAt is DateTime when
                ? FormText.RecentEntryLastConnected + when.ToString(FormText.DateYearMonthDayTimeFormat)
                : FormText.RecentNeverConnected;
            if (!string.IsNullOrEmpty(machine.UserName))
            {
                note = machine.UserName + FormText.RecentEntryUserNameSeparator + note;
            }
            DeviceTile tile = new DeviceTile(machine.Name, RelayProtocol.NormalizeRemoteId(machine.MachineId), note);
            // A rebuilt tile takes its cached status at once, so known states do not fall back to
            // unknown.
            tile.Online = _onlineById.TryGetValue(tile.DeviceId, out bool cached) ? cached : null;
            tile.Click += delegate { ConnectRecent(tile); };
            ApplyRecentTileTooltip(tile);
            _recentPanel.Controls.Add(tile);
        }
        _recentPanel.ResumeLayout();
        if (idsChanged)
        {
            _ = RefreshRecentStatusesAsync();
        }
    }

    /// <summary>
    /// Normalized, valid, distinct IDs sorted ordinally. Sorting keeps the joined signature stable
    /// whatever order the store returns.
    /// </summary>
    private List<string> BuildRecentIdList() => _store.Machines
        .Select(m => RelayProtocol.NormalizeRemoteId(m.MachineId))
        .Where(RelayProtocol.IsValidRemoteId)
        .Distinct(StringComparer.Ordinal)
        .Order(StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Asks for confirmation only when the tile is known offline, with No as the default button; an
    /// unknown status connects without asking.
    /// </summary>
    private void ConnectRecent(DeviceTile tile)
    {
        if (tile.Online == false && MessageBox.Show(this, $"{FormText.Quote}{tile.DeviceName}{FormText.ConnectRecentOfflineSuffix}{FormText.AppName}{FormText.ConnectRecentOfflineNewline}", FormText.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        Connect(tile.DeviceId, tile.DeviceName);
    }

    /// <summary>
    /// Called once from OnShown. It attaches the tick handler, starts the 30-second timer and runs
    /// a first query immediately.
    /// </summary>
    private void StartRecentStatusPolling()
    {
        _recentStatusTimer.Tick += async delegate
        {
            await RefreshRecentStatusesAsync();
        };
        _recentStatusTimer.Start();
        _ = RefreshRecentStatusesAsync();
    }

    /// <summary>
    /// Tooltip shows the device name and online, offline or unknown status.
    /// </summary>
    private void ApplyRecentTileTooltip(DeviceTile tile)
    {
        string status = tile.Online switch
        {
            true => FormText.TileOnline,
            false => FormText.TileOffline,
            _ => FormText.TileUnknown
        };
        _recentToolTip.SetToolTip(tile, FormText.RecentTileTipLead + tile.DeviceName + FormText.RecentTileTipSep + status);
    }

    private async Task RefreshRecentStatusesAsync()
    {
        // A new source replaces the old one before the early-return checks, so even a skipped call
        // cancels an older query still running.
        _recentStatusQuery?.Cancel();
        CancellationTokenSource query = _recentStatusQuery = new CancellationTokenSource();
        List<string> ids = BuildRecentIdList();
        // Skipped when no valid IDs are saved or the form is not visible.
        if (ids.Count == 0 || !Visible)
        {
            return;
        }

        Dictionary<string, bool> result;
        try
        {
            result = await DirectConnection.GetBatchPeerStatusAsync(_store.RelayServer, _store.RelayFingerprint, ids, query.Token);
        }
        catch (Exception ex) when (HostAgent.IsCancellationOrShutdown(ex))
        {
            return;
        }

        if (query.IsCancellationRequested || IsDisposed)
        {
            return;
        }

        // The cache is rebuilt from scratch, and an ID missing from the result counts as offline,
        // not unknown. Example: ids [A, B] with result {A: true} gives A online and B offline.
        _onlineById.Clear();
        foreach (string id in ids)
        {
            _onlineById[id] = result.TryGetValue(id, out bool online) && online;
        }
        ApplyRecentStatuses();
    }

    /// <summary>
    /// Updates existing tiles in place and invalidates the status column, so CellFormatting runs
    /// again with the new cache.
    /// </summary>
    private void ApplyRecentStatuses()
    {
        foreach (DeviceTile tile in _recentPanel.Controls.OfType<DeviceTile>())
        {
            tile.Online = _onlineById.TryGetValue(tile.DeviceId, out bool online) ? online : null;
            ApplyRecentTileTooltip(tile);
        }
        DataGridViewColumn? statusColumn = _machinesGrid.Columns[StatusColumnName];
        if (statusColumn is not null)
        {
            _machinesGrid.InvalidateColumn(statusColumn.Index);
        }
    }

    /// <summary>
    /// The status column is unbound, so its text and color come from the cache here; header rows
    /// (index -1) and other columns are left alone.
    /// </summary>
    private void MachinesGrid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || _machinesGrid.Columns[e.ColumnIndex].Name != StatusColumnName
            || _machinesGrid.Rows[e.RowIndex].DataBoundItem is not MachineEntry machine)
        {
            return;
        }

        bool? online = _onlineById.TryGetValue(RelayProtocol.NormalizeRemoteId(machine.MachineId), out bool cached)
            ? cached : null;
        e.Value = online switch
        {
            true => FormText.StatusOnline,
            false => FormText.StatusOffline,
            _ => FormText.StatusUnknown,
        };
        Color color = online switch
        {
            true => Theme.Success,
            false => Theme.Danger,
            _ => Theme.TextMuted,
        };
        // The selection color is set too, so the status color stays visible on the selected row;
        // FormattingApplied stops any further formatting of the value.
        e.CellStyle!.ForeColor = color;
        e.CellStyle.SelectionForeColor = color;
        e.FormattingApplied = true;
    }

    private Control BuildMachinesPage()
    {
        TableLayoutPanel page = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, BackColor = Theme.Background };
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        page.Controls.Add(PageHeader(FormText.PageMachines, FormText.MachineListInstructions), 0, 0);

        FlowLayoutPanel toolbar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, BackColor = Theme.Background, Margin = S(0, 0, 0, 14) };
        ModernTextBox filterTextBox = new ModernTextBox(_searchTextBox, FormText.MachineSearchPlaceholder, S(36)) { Width = S(320), Margin = S(0, 0, 16, 0) };
        ModernButton addMachineButton = new ModernButton(FormText.AddMachineButton, ButtonKind.Secondary, FormText.AddMachineButtonTip);
        addMachineButton.Click += AddMachine;
        // The connect, edit and remove buttons start disabled and follow the selection through
        // UpdateMachineGridButtons.
        _connectMachineButton.Enabled = false;
        _connectMachineButton.Click += delegate
        {
            ConnectSelectedRow();
        };
        _editMachineButton.Enabled = false;
        _editMachineButton.Click += delegate { EditMachine(); };
        _removeMachineButton.Enabled = false;
        _removeMachineButton.Click += RemoveSelectedMachine;
        toolbar.Controls.AddRange([filterTextBox, _connectMachineButton, addMachineButton, _editMachineButton, _removeMachineButton, _machineCountLabel]);
        page.Controls.Add(toolbar, 0, 1);
        BuildMachinesColumn();
        _machinesGrid.CellDoubleClick += delegate (object? _,DataGridViewCellEventArgs e)
        {
            // Double-clicking a column header (row -1) does not connect.
            if (e.RowIndex >= 0)
            {
                ConnectSelectedRow();
            }
        };
        _machinesGrid.SelectionChanged += delegate { UpdateMachineGridButtons(); };
        _searchTextBox.TextChanged += delegate { UpdateMachineGridFilter(); };
        page.Controls.Add(CardOf(_machinesGrid), 0, 2);
        return page;
    }

    private Control BuildRemotePage()
    {
        TableLayoutPanel page = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, BackColor = Theme.Background };
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, BackColor = Theme.Background, Margin = new Padding(0) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.Controls.Add(PageHeader(FormText.PageRemote, FormText.RemoteConnectionHistoryInstructions), 0, 0);
        ModernButton openRecordingsButton = new ModernButton(FormText.OpenRecordedSessionButton, ButtonKind.Secondary, FormText.OpenRecordedSessionTip) { Anchor = AnchorStyles.Right };
        openRecordingsButton.Click += delegate { OpenRecordedSession(); };
        header.Controls.Add(openRecordingsButton, 1, 0);
        page.Controls.Add(header, 0, 0);
        BuildHistoryGrid();
        page.Controls.Add(CardOf(_historyGrid), 0, 1);
        return page;
    }

    /// <summary>
    /// Opens a recording in a player window; the recording folder is used as the start directory
    /// only if it exists. Read and format errors are shown in a message.
    /// </summary>
    private void OpenRecordedSession()
    {
        using OpenFileDialog dialog = new OpenFileDialog
        {
            Title = FormText.RecordedSessionTitle,
            Filter = FormText.RecordedSessionFilter,
            InitialDirectory = Directory.Exists(_store.RecordingFolder) ? _store.RecordingFolder : string.Empty,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            new RecordingPlayerForm(dialog.FileName).Show(this);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, FormText.RecordedSessionFailed + ex.Message, FormText.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static Control PageHeader(string title, string description)
    {
        return new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.Background,
            Margin = new Padding(0, 0, 0, 18),
            Controls =
            {
                new Label { Text = title, AutoSize = true, Font = Theme.Title, ForeColor = Theme.Text, Margin = new Padding(0) },
                new Label { Text = description, AutoSize = true, Font = Theme.Body, ForeColor = Theme.TextMuted, Margin = new Padding(2, 2, 0, 0) },
            },
        };
    }

    private static Label SectionLabel(string text)
    {
        return new Label { Text = text, AutoSize = true, Font = new Font(Theme.Small, FontStyle.Bold), ForeColor = Theme.TextMuted, BackColor = Theme.Surface, Margin = new Padding(0) };
    }

    private static Card CardOf(DataGridView grid)
    {
        return new Card { Dock = DockStyle.Fill, Padding = new Padding(2, 8, 2, 8), Margin = new Padding(0), Controls = { grid } };
    }

    /// <summary>
    /// Static, so the row and header heights are unscaled; BuildMachinesColumn and BuildHistoryGrid
    /// set them again through S. AutoGenerateColumns is off, so only explicitly added columns
    /// appear.
    /// </summary>
    private static DataGridView BuildGrid()
    {
        return new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoGenerateColumns = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            BackgroundColor = Theme.Surface,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
            GridColor = Theme.Border,
            EnableHeadersVisualStyles = false,
            RowTemplate = { Height = 42 },
            ColumnHeadersHeight = 40,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersDefaultCellStyle = { BackColor = Theme.Surface, ForeColor = Theme.TextMuted, SelectionBackColor = Theme.Surface, Font = new Font(Theme.Small, FontStyle.Bold), Padding = new Padding(12, 0, 0, 0) },
            DefaultCellStyle = { BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Body, Padding = new Padding(12, 0, 6, 0), SelectionBackColor = Theme.AccentSoft, SelectionForeColor = Theme.Text },
        };
    }

    /// <summary>
    /// Fill weights are relative: they total 117, so the name column's 21 gets about 18% of the
    /// width. The status column comes first and is filled by CellFormatting.
    /// </summary>
    private void BuildMachinesColumn()
    {
        _machinesGrid.RowTemplate.Height = S(42);
        _machinesGrid.ColumnHeadersHeight = S(40);

        _machinesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = StatusColumnName,
            HeaderText = FormText.GridHeaderStatus,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 15,
            MinimumWidth = S(96),
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _machinesGrid.CellFormatting += MachinesGrid_CellFormatting;
        _machinesGrid.Columns.Add(Column(nameof(MachineEntry.Name), FormText.GridHeaderName, 21));
        _machinesGrid.Columns.Add(Column(nameof(MachineEntry.MachineId), FormText.GridHeaderRemoteId, 16));
        _machinesGrid.Columns.Add(Column(nameof(MachineEntry.UserName), FormText.GridHeaderUserName, 15));
        _machinesGrid.Columns.Add(Column(nameof(MachineEntry.Notes), FormText.GridHeaderNotes, 22));
        _machinesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(MachineEntry.LastConnectedAt),
            HeaderText = FormText.GridHeaderLastConnected,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 18,
            DefaultCellStyle = new DataGridViewCellStyle { Format = FormText.DateYearMonthDayTimeGridFormat, NullValue = FormText.NeverConnectedGridCell },
        });
        _machinesGrid.Columns.Add(Column(nameof(MachineEntry.GroupName), FormText.GridHeaderTag, 10));
    }

    /// <summary>
    /// History column weights add up to 100, so each weight is directly the column's percentage of
    /// the width.
    /// </summary>
    private void BuildHistoryGrid()
    {
        _historyGrid.RowTemplate.Height = S(42);
        _historyGrid.ColumnHeadersHeight = S(40);

        _historyGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(HistoryEntry.OccurredAt),
            HeaderText = FormText.GridHeaderHistoryOccurredAt,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 18,
            DefaultCellStyle = new DataGridViewCellStyle { Format = FormText.HistoryDateGridFormat },
        });
        _historyGrid.Columns.Add(Column(nameof(HistoryEntry.MachineName), FormText.GridHistoryHeaderMachineName, 20));
        _historyGrid.Columns.Add(Column(nameof(HistoryEntry.MachineId), FormText.GridHistoryHeaderRemoteId, 16));
        _historyGrid.Columns.Add(Column(nameof(HistoryEntry.Result), FormText.GridHeaderHistoryResult, 46));
    }

    private static DataGridViewTextBoxColumn Column(string propertyName, string headerText, float fillWeight)
    {
        return new DataGridViewTextBoxColumn
        {
            DataPropertyName = propertyName,
            HeaderText = headerText,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = fillWeight,
        };
    }

    private void ShowOnlineStatus(bool online, string status)
    {
        _statusPill.SetOnline(online, status);
    }

    /// <summary>
    /// Caps the notice title and text width so they wrap inside the banner. The width is the
    /// parent's inner width minus the close button, the banner padding and a 24-pixel gap, but at
    /// least S(200). Example at 96 DPI: 900 client minus 64 padding is 836; minus an 80-pixel
    /// button, 24 padding and 24 gap gives 708.
    /// </summary>
    private void ApplyNoticeLayout()
    {
        Control? shell = _noticeBanner.Parent;
        // Subtraction binds tighter than ??, so the banner's own width is used only when there is
        // no parent.
        int banner = shell?.ClientSize.Width - shell?.Padding.Horizontal ?? _noticeBanner.Width;
        int width = Math.Max(S(200), banner
            - (_noticeClose?.Width ?? 0)
            - _noticeBanner.Padding.Horizontal
            - S(24));
        Size size = new Size(width, 0);
        // Runs from the banner's Resize event, so the assignment is skipped when the size is
        // unchanged.
        if (_noticeText.MaximumSize != size)
        {
            _noticeTitle.MaximumSize = _noticeText.MaximumSize = size;
        }
    }

    /// <summary>
    /// Two columns: the text fills the first, and the close button sits in an auto-sized second
    /// column spanning all three rows.
    /// </summary>
    private void BuildNoticeBanner(Panel shell)
    {
        _noticeBanner.Padding = S(16, 12, 8, 12);
        _noticeBanner.Margin = Padding.Empty;
        _noticeBanner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _noticeBanner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ModernButton closeButton = new ModernButton(FormText.CloseButton, ButtonKind.Secondary, null) { Margin = S(12, 0, 0, 0) };
        closeButton.Click += delegate { CloseNotice(); };
        _noticeLink.LinkClicked += delegate { OpenNoticeLink(); };
        _noticeTitle.Margin = S(0, 0, 0, 2);
        _noticeText.Margin = S(0, 0, 0, 4);
        _noticeBanner.Controls.Add(_noticeTitle, 0, 0);
        _noticeBanner.Controls.Add(_noticeText, 0, 1);
        _noticeBanner.Controls.Add(_noticeLink, 0, 2);
        _noticeBanner.Controls.Add(closeButton, 1, 0);
        _noticeBanner.SetRowSpan(closeButton, 3);
        _noticeClose = closeButton;
        _noticeBanner.Resize += delegate { ApplyNoticeLayout(); };

        Panel gap = new Panel
        {
            Dock = DockStyle.Top,
            Height = S(16),
            BackColor = Theme.Background,
            Visible = false,
        };
        // The spacer under the banner is shown and hidden together with it.
        _noticeBanner.VisibleChanged += delegate { gap.Visible = _noticeBanner.Visible; };
        shell.Controls.Add(gap);
        shell.Controls.Add(_noticeBanner);
        // Both are sent to the back so they dock before the page content. The banner goes back
        // last, so it docks first at the very top, with the gap just below it.
        gap.SendToBack();
        _noticeBanner.SendToBack();
    }

    /// <summary>
    /// Fetch failures leave the banner as it is; a missing or already dismissed notice hides it.
    /// </summary>
    private async Task RefreshNoticeAsync()
    {
        AppNotice? notice;
        try
        {
            notice = await AppNoticeChecker.FetchAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            return;
        }
        if (IsDisposed)
        {
            return;
        }
        if (notice is null || _store.SeenNotice(notice.Id))
        {
            _notice = null;
            _noticeBanner.Visible = false;
        }
        else
        {
            ShowNotice(notice);
        }
    }

    /// <summary>
    /// Fills and colors the banner, with security notices in danger colors.
    /// </summary>
    internal void ShowNotice(AppNotice notice)
    {
        _notice = notice;
        _noticeTitle.Text = (notice.IsSecurity ? FormText.SecurityNoticePrefix : string.Empty) + notice.Title;
        _noticeText.Text = notice.Text;
        _noticeLink.Visible = notice.Url is not null;
        _noticeBanner.BackColor = notice.IsSecurity ? Theme.DangerSoft : Theme.AccentSoft;
        _noticeTitle.ForeColor = notice.IsSecurity ? Theme.Danger : Theme.Text;
        _noticeText.ForeColor = Theme.Text;
        _noticeLink.ActiveLinkColor = _noticeLink.VisitedLinkColor = _noticeLink.LinkColor =
            notice.IsSecurity ? Theme.Danger : Theme.Accent;
        ApplyNoticeLayout();
        _noticeBanner.Visible = true;
        _noticeBanner.PerformLayout();

        // Security notices also pop up a message box once per notice. That is tracked under a
        // separate prefixed key, so closing the banner, which records the plain Id, does not
        // affect it. The key is recorded before the dialog shows, and a minimized window is
        // restored first.
        string displayKey = FormText.PreviouslyClosedNoticePrefix + notice.Id;
        if (notice.IsSecurity && !_store.SeenNotice(displayKey))
        {
            _store.DismissNotice(displayKey);
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            MessageBox.Show(this, notice.Title + FormText.SecurityAlertNewline + notice.Text
                + (notice.Url is null ? string.Empty : FormText.SecurityAlertNewline + notice.Url),
                FormText.SecurityMessageTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Records the notice's Id as dismissed, so RefreshNoticeAsync hides it from then on.
    /// </summary>
    private void CloseNotice()
    {
        if (_notice is not null)
        {
            _store.DismissNotice(_notice.Id);
        }
        _notice = null;
        _noticeBanner.Visible = false;
    }

    /// <summary>
    /// Opens the notice's link in a browser; start failures show the URL in a message instead.
    /// </summary>
    private void OpenNoticeLink()
    {
        Uri? url = _notice?.Url;
        if (url is null)
        {
            return;
        }

        try
        {
            AppMode.StartBrowser(url.AbsoluteUri);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this, FormText.CannotOpenLink + url, FormText.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Does nothing when update checking is not configured; notices are then never fetched either,
    /// because both share this tick.
    /// </summary>
    private void StartUpdateChecks()
    {
        if (!AppUpdateChecker.IsConfigured)
        {
            return;
        }

        _updateTimer.Interval = (int)FirstUpdateCheckDelay.TotalMilliseconds;
        _updateTimer.Tick += async delegate
        {
            // The interval changes at the start of the first tick, so every later check runs 24
            // hours apart.
            _updateTimer.Interval = (int)UpdateCheckInterval.TotalMilliseconds;
            await RefreshUpdateAsync().ConfigureAwait(true);
            await RefreshNoticeAsync().ConfigureAwait(true);
        };

        _updateTimer.Start();
    }

    /// <summary>
    /// Skipped while an install is running. The listed network, parsing and I/O errors are ignored,
    /// and a null result leaves the link as it was.
    /// </summary>
    private async Task RefreshUpdateAsync()
    {
        if (_updateInProgress)
        {
            return;
        }

        try
        {
            AppUpdateRelease? release = await AppUpdateChecker.CheckAsync(default);
            if (IsDisposed || release is null)
            {
                return;
            }

            ShowUpdate(release);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException or InvalidOperationException or OperationCanceledException or IOException)
        {
        }
    }

    internal void ShowUpdate(AppUpdateRelease release)
    {
        _availableUpdate = release;
        _updateLink.Text = FormText.AppUpdateLinkText + release.Version.ToString(3);
        ToolTip tip = new ToolTip();
        tip.SetToolTip(_updateLink, $"{FormText.AppUpdateLinkTooltip1}{FormText.AppName}{FormText.AppUpdateLinkTooltip2}{release.Version.ToString(3)}{FormText.AppUpdateLinkTooltip3}");
        if (!_updateLink.Visible && _sidebarBottom is not null)
        {
            _sidebarBottom.Height += _updateLink.Height;
        }
        _updateLink.Visible = true;
    }

    /// <summary>
    /// Outgoing viewers plus one for an incoming session whose banner is still open. Example: two
    /// viewers and one incoming session give 3; this is passed to the installer prompt.
    /// </summary>
    internal int ActiveSessionCount => _outgoingViewers.Count + (_sessionBanner is { IsDisposed: false } ? 1 : 0);

    /// <summary>
    /// The in-progress flag covers the whole confirm-and-install call. If installation proceeds,
    /// the form closes. The finally block restores the link text and clears the flag only when the
    /// form still exists.
    /// </summary>
    private async void HandleUpdateLink()
    {
        AppUpdateRelease? release = _availableUpdate;
        if (release is null || _updateInProgress)
        {
            return;
        }

        _updateInProgress = true;
        string originalText = _updateLink.Text;
        try
        {
            if (await AppUpdateUi.ConfirmAndInstallAsync(this, release, ActiveSessionCount, ShowDownloadProgress))
            {
                Close();
            }
        }
        finally
        {
            if (!IsDisposed)
            {
                _updateLink.Text = originalText;
                _updateInProgress = false;
            }
        }
    }

    /// <summary>
    /// Progress callback from the installer; it shows the remaining value in the link text until
    /// HandleUpdateLink restores it.
    /// </summary>
    private void ShowDownloadProgress(int remaining)
    {
        _updateLink.Text = $"{FormText.DownloadingUpdate}{remaining}{FormText.DownloadingUpdateSuffix}";
    }
}
