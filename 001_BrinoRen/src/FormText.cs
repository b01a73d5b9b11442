using BrinoRen.Unattended;

namespace BrinoRen;

/// <summary>
/// The main window's text. Members ending in "Lead", "Middle", "Trail", "Prefix" or "Suffix" are
/// the pieces the window joins around a value. The "...Tip" members handed to ModernButton,
/// NavButton and ModernTextBox are the glyphs drawn before the label, not tooltips.
/// </summary>
internal static class FormText
{
    public const string AppName = "BrinoRen";

    // Not display text: names and command lines other processes must agree on.

    /// <summary>The event a second launch sets to bring this window forward (Program sets it).</summary>
    public const string ShowWindowSignalName = UnattendedNative.ControllerShowEventName;

    /// <summary>The pipe the host agent takes commands on.</summary>
    public const string HostCommandPipe = "BrinoRen.HostCommand";

    /// <summary>Program's setup command with the store path to start from; the path and a closing <see cref="Quote"/> follow.</summary>
    public const string ConfigureUnattendedArgsLead = UnattendedNative.SetupCommand + " " + UnattendedNative.FromArgument + " \"";

    /// <summary>Program's migration command; it shows its own result when done.</summary>
    public const string MigrateLegacyArgs = UnattendedNative.MigrateLegacyCommand;

    /// <summary>Program's setup command, which repairs the saved service credentials.</summary>
    public const string RepairCredentialsArgs = UnattendedNative.SetupCommand;

    /// <summary>Round-trip date format of the recent-tiles signature.</summary>
    public const string SignatureDateFormat = "O";

    /// <summary>Separates the fields of the recent-tiles signature; no name or ID contains it.</summary>
    public const string SignatureSeparator = "\u001F";

    /// <summary>Key prefix that records a security notice's pop-up as shown.</summary>
    public const string PreviouslyClosedNoticePrefix = "security-popup:";

    public const string Quote = "\"";

    // Sidebar and pages.
    public const string Harmony = "Remote assistance";
    public const string PageMachines = "Machines";
    public const string PageRemote = "History";
    public const string PageSettings = "Settings";
    public const string HelpButton = "Help";
    public const string VersionLabelPrefix = "Version ";
    public const string WebsiteLinkText = "Website";
    public const string WebsiteLinkTip = "Open the " + AppName + " website";
    public const string ConnectInstructions = "Give your ID to someone who helps you, or enter the ID of another computer to connect to it.";
    public const string MachineListInstructions = "The computers you saved, with their user name and notes.";
    public const string RemoteConnectionHistoryInstructions = "Every connection to and from this computer, newest first.";

    // Glyphs.
    public const string ConnectMachineButtonTip = "\u2192";
    public const string ConnectButtonTip = ConnectMachineButtonTip;
    public const string MachinesNavTip = "\u2630";
    public const string RemoteNavTip = "\u21BA";
    public const string HelpButtonTip = "?";
    public const string SettingsButtonTip = "\u2699";
    public const string EditButtonTip = "\u270E";
    public const string RemoveButtonTip = "\u2715";
    public const string AddMachineButtonTip = "+";
    public const string CopyRemoteIdTip = "\u2750";
    public const string OpenRecordedSessionTip = "\u25B6";
    public const string ActiveSessionsButtonTip = "\u25A3";
    public const string MachineSearchPlaceholder = "\u26B2";

    // Connect page.
    public const string MyRemoteId = "YOUR ID";
    public const string ConnectToRemoteDevice = "CONNECT TO ANOTHER COMPUTER";
    public const string ConnectFieldHint = "Enter the ID shown in the " + AppName + " window of the computer you want to reach.";
    public const string ConnectPlaceholder = "Remote ID";
    public const string ConnectButton = "Connect";
    public const string CopyRemoteIdButton = "Copy ID";
    public const string CopiedRemoteIdHint = "Your ID has been copied. Give it to the person who will connect to this computer.";
    public const string ClipboardBusy = "The clipboard is in use by another program. Try again in a moment.";
    public const string StatusPending = "Connecting\u2026";
    public const string StatusOnline = "Online";
    public const string StatusOffline = "Offline";
    public const string StatusUnknown = "Unknown";
    public const string DeviceStatusOnline = StatusOnline;
    public const string DeviceStatusOffline = StatusOffline;
    public const string ActiveSessionsHeader = "Open sessions";
    public const string ActiveSessionsCountLead = "Open sessions (";
    public const string ActiveSessionsHeaderSeparator = " of ";
    public const string ActiveSessionsHeaderTrail = ")";
    public const string ActiveSessionsEmpty = "No session is open.";
    public const string RecentHistory = "Recent computers";
    public const string RecentEmpty = "The computers you connect to will appear here.";
    public const string RecentEntryLastConnected = "Last connected ";
    public const string RecentNeverConnected = "Never connected";
    public const string RecentEntryUserNameSeparator = " \u00B7 ";
    public const string DateYearMonthDayTimeFormat = "yyyy-MM-dd HH:mm";
    public const string TileOnline = StatusOnline;
    public const string TileOffline = StatusOffline;
    public const string TileUnknown = "Status unknown";
    public const string RecentTileTipLead = "Connect to ";
    public const string RecentTileTipSep = " \u2014 ";
    public const string ConnectRecentOfflineSuffix = "\" seems to be switched off or not running ";
    public const string ConnectRecentOfflineNewline = ".\n\nTry to connect anyway?";
    public const string NewDeviceNamePrefix = "Computer ";

    // Messages of the connect box.
    public const string RequiredName = "Check the entry";
    public const string InvalidIdFormat = "This is not a valid ID. An ID has 9 digits, for example 123 456 789.";
    public const string CannotConnectSelf = "This is the ID of this computer. Enter the ID of the computer you want to connect to.";
    public const string CannotChangeRelayMiddle = "\" looks like a relay server address, but the relay server of this computer is set by your organization and cannot be changed here.";
    public const string CannotChangeRelayTarget = "\" looks like a relay server address.\n\nUse it as the relay server of this computer?";
    public const string UseThisRelayFallback = "Use this relay server?";
    public const string MaxConcurrentOutgoingReached = "You already have ";
    public const string MaxConcurrentOutgoingTrail = " sessions open, the most allowed at once.";
    public const string MaxConcurrentOutgoingHint = "\n\nClose one of them, or raise the limit in Settings.";

    // Machines page.
    public const string SearchPlaceholder = "Search by name, ID, user or notes";
    public const string AddMachineButton = "Add machine";
    public const string EditButton = "Edit";
    public const string RemoveButton = "Remove";
    public const string MachineCount = " machines";
    public const string MachineCountSingle = "1 machine";
    public const string MachineExistsName = "Machine already saved";
    public const string CannotEdit = "The machine could not be changed";
    public const string RemoveConfirmTitle = "Remove machine";
    public const string RemoveConfirmLead = "Remove \"";
    public const string RemoveConfirmTrail = "\" from your machines? Its saved password is removed too.";
    public const string GridHeaderStatus = "Status";
    public const string GridHeaderName = "Name";
    public const string GridHeaderRemoteId = "ID";
    public const string GridHeaderUserName = "User name";
    public const string GridHeaderNotes = "Notes";
    public const string GridHeaderLastConnected = "Last connected";
    public const string GridHeaderTag = "Group";
    public const string DateYearMonthDayTimeGridFormat = DateYearMonthDayTimeFormat;
    public const string NeverConnectedGridCell = "Never";

    // History page.
    public const string OpenRecordedSessionButton = "Open recording";
    public const string RecordedSessionTitle = "Open a recorded session";
    public const string RecordedSessionFilter = "Session recordings (*.nmrec)|*.nmrec|All files (*.*)|*.*";
    public const string RecordedSessionFailed = "The recording could not be opened: ";
    public const string GridHeaderHistoryOccurredAt = "When";
    public const string HistoryDateGridFormat = "yyyy-MM-dd HH:mm:ss";
    public const string GridHistoryHeaderMachineName = "Computer";
    public const string GridHistoryHeaderRemoteId = GridHeaderRemoteId;
    public const string GridHeaderHistoryResult = "Result";
    public const string SessionInProgress = "Session started";
    public const string FileTransferCompletedPrefix = "File received: ";

    // Start-up messages.
    public const string RecoverBackupBody = "The saved data of this program could not be read. It was set aside as\n\n";
    public const string RecoverBackupTrail = "\n\nand the program started with empty data. Your saved machines and history are in that file.";
    public const string CopiedFromAnotherPcLead = "This ";
    public const string CopiedFromAnotherPcMiddle = " data was made on another computer or user account. ";
    public const string CopiedFromAnotherPcWarning = "So that two computers never share one ID, this computer now has a new ID: ";
    public const string CopiedFromAnotherPcTrail = ".\n\nGive the new ID to anyone who saved the old one.";
    public const string StoreSaveFailedTitle = "Could not save";
    public const string StoreSaveFailedLead = "Your changes could not be saved: ";

    // Unattended access and the service.
    public const string ServiceModePrefix = "Service: ";
    public const string UnattendedStatusUnknown = "status unknown";
    public const string UnattendedButUnknown = " (unattended access is on)";
    public const string UnattendedSetupConsoleGuide = "Unattended access cannot be set up from this window. Run \"" + AppName + " " + UnattendedNative.SetupCommand + "\" from an administrator command prompt.";
    public const string UnattendedConfigured = "Unattended access is set up, ";
    public const string TotpActive = "with a one-time code";
    public const string TotpNotAdded = "without a one-time code";
    public const string UnattendedConfiguredSuffix = ".";
    public const string UnattendedNotConfigured = "Unattended access is not set up.";
    public const string ConfigureUnattendedLegacyAdmin = "An older unattended-access service is installed on this computer. It has to be moved to this version.";
    public const string ConfigureUnattendedLegacyPrefix = "The saved sign-in of the unattended-access service must be repaired for version ";
    public const string ConfigureUnattendedLegacySuffix = ".";
    public const string ConfigureUnattendedContinuePrompt = "\n\nContinue? This needs administrator rights.";

    // Notices and updates.
    public const string NoticeLink = "More information";
    public const string CloseButton = "Close";
    public const string SecurityNoticePrefix = "Security: ";
    public const string SecurityMessageTitle = "Security notice";
    public const string SecurityAlertNewline = "\n\n";
    public const string CannotOpenLink = "The link could not be opened. Open it in your browser: ";
    public const string AppUpdateLinkText = "Update to ";
    public const string AppUpdateLinkTooltip1 = "A new version of ";
    public const string AppUpdateLinkTooltip2 = " is available (";
    public const string AppUpdateLinkTooltip3 = "). Click to download and install it.";
    public const string DownloadingUpdate = "Downloading update\u2026 ";
    public const string DownloadingUpdateSuffix = "%";
}
