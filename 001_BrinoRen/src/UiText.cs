using BrinoRen.UI;

namespace BrinoRen;

/// <summary>
/// Text of the viewer window and the machine dialog. Members ending in "Prefix", "Suffix" or
/// "Sep" are the pieces the window joins around a value; the "...Hint" members handed to
/// ModernButton are the glyphs drawn before the label.
/// </summary>
internal static class UiText
{
    public const string AppName = FormText.AppName;
    public const string Empty = "";

    public static string FontFace => Theme.FontName;

    // Machine dialog.
    public const string MachineNameLabel = "Name";
    public const string MachineIdLabel = "Remote ID";
    public const string UserNameLabel = "User name";
    public const string NotesLabel = "Notes";
    public const string PasswordLabel = "Password";
    public const string OptionalPlaceholder = "Optional";
    public const string PasswordReplaceHint = "Leave empty to keep the saved password";
    public const string CancelButton = "Cancel";
    public const string NoThanksButton = "No thanks";
    public const string MachineRequiredTitle = "Missing information";
    public const string MachineRequiredBody = "Enter a name and a remote ID.";
    public const string MachineIdInvalidTitle = "Invalid remote ID";
    public const string MachineIdInvalidBody = FormText.InvalidIdFormat;
    public const string DuplicateMachineTitle = FormText.MachineExistsName;
    public const string DuplicateMachineBody = "A machine with this ID is already saved.";

    // Toolbar glyphs.
    public const string MonitorHint = "\u25AD";
    public const string FilesHint = "\u21C5";
    public const string ToolsGroupHint = "\u2692";
    public const string ClipboardHint = "\u2750";
    public const string QualityHint = "\u25D0";

    // Toolbar and menus.
    public const string Screen = "Screen";
    public const string Monitor = "Display";
    public const string AllScreens = "All screens";
    public const string AllDisplays = AllScreens;
    public const string ScreenPrefix = "Screen ";
    public const string ActualSize = "Actual size";
    public const string ActualSizeOn = "Shown at actual size";
    public const string ActualSizeOff = "Fitted to the window";
    public const string Files = "Files";
    public const string FileManager = "File manager\u2026";
    public const string SendFile = "Send files\u2026";
    public const string WinFolder = "Open received files";
    public const string SelectFilesTitle = "Choose files to send";
    public const string ToolsGroup = "Tools";
    public const string Chat = "Chat";
    public const string HostSound = "Remote sound";
    public const string ShareScreen = "Share my screen";
    public const string ShareMyScreen = ShareScreen;
    public const string StopSharing = "Stop sharing";
    public const string HostServices = "Send Ctrl+Alt+Del";
    public const string BlockRemote = "Block the remote keyboard and mouse";
    public const string RecordSession = "Record session";
    public const string OpenRecordingsFolder = "Open recordings folder";
    public const string AdminLogin = "Restart as administrator\u2026";
    public const string RestartHost = "Restart remote computer\u2026";
    public const string ClipboardOn = "Share clipboard";
    public const string ClipboardOff = "Stop sharing clipboard";

    // Quality.
    public const string Quality = "Quality";
    public const string QualityMenu = Quality;
    public const string QualityPrefix = "Quality: ";
    public const string Automatic = "Automatic";
    public const string AutomaticPrefix = "Quality: Automatic (";
    public const string AutomaticRecommended = "Automatic (recommended)";
    public const string SpeedFirst = "Speed";
    public const string SpeedFirstItem = "Speed: smoothest motion";
    public const string Balanced = "Balanced";
    public const string BalancedMode = Balanced;
    public const string BalancedDefault = "Balanced: smooth and sharp";
    public const string Clarity = "Clarity";
    public const string ClarityMode = Clarity;
    public const string ClarityDefault = "Clarity: sharpest picture";

    // Status line and transfer label.
    public const string OneWayMode = "Drop files on the screen to send them.";
    public const string SessionDegradedMixedElevation = "Running as administrator: files cannot be dragged in from Explorer.";
    public const string AskingForAccess = "Waiting for the one-time code\u2026";
    public const string WaitingForPassword = "Waiting for the password\u2026";
    public const string VerifyingHostKey = "Checking the remote computer's identity\u2026";
    public const string ConnectedToPrefix = "Connected to ";
    public const string VerificationCodeLabel = " \u00B7 code ";
    public const string SessionRouteLabel = " \u00B7 ";
    public const string SessionShortcutLocal = "direct";
    public const string SessionShortcutRelay = "through the relay";

    /// <summary>The word a direct route's description contains.</summary>
    public const string DirectKeyword = "direct";

    public const string ConnectedViaPrefix = "Route: ";
    public const string ConnectedViaNoteSep = " \u2014 ";
    public const string ConnectedViaVerifySuffix = "\nThe code must match the one shown on the remote computer.";
    public const string UserActiveOnHost = "The remote user is moving the mouse.";
    public const string SharingScreenLabel = "Your screen is being shared.";
    public const string HostStoppedSharing = "The remote computer stopped your screen share.";
    public const string SoundPlaying = "Playing the remote sound.";
    public const string SoundUnavailable = "Remote sound is not available.";
    public const string SendingToDroppedLocation = "Sending to the folder under the pointer\u2026";
    public const string CouldNotReadDroppedFile = "The dropped files could not be read.";
    public const string HostRestarting = "The remote computer is restarting\u2026";

    // Recording.
    public const string RecordingOn = "Recording to ";
    public const string RecordingOnChat = "This session is being recorded.";
    public const string CouldNotStartRecording = "Recording could not start: ";
    public const string RecordingSavedPrefix = "Recording saved: ";
    public const string RecordingSavedChat = "The recording of this session has stopped.";
    public const string RecordingStoppedPrefix = "Recording stopped: ";
    public const string RecordingStoppedChat = "The recording of this session stopped because of an error.";
    public const string RecordingFolderUnusable = "The recordings folder cannot be used: ";

    // Restart and the end of a session.
    public const string RestartHostConfirmPrefix = "Restart \"";
    public const string RestartHostConfirmSuffix = "\" now? The session reconnects when it is back.";
    public const string RestartWaitPrefix = "Waiting for ";
    public const string RestartWaitHostSuffix = " to come back";
    public const string RestartWaitMinutesPrefix = " (up to ";
    public const string RestartWaitMinutesSuffix = " min; last: ";
    public const string HostNotBackPrefix = " did not come back within ";
    public const string HostNotBackMinutes = " minutes.";
    public const string LastErrorPrefix = "\nLast error: ";
    public const string SessionResultNone = "Not connected";
    public const string ConnectionEndedPrefix = "Ended: ";
    public const string PasswordCancelled = "No password was entered, so the connection was closed.";
    public const string PasswordCancelledResult = "Cancelled: no password";
    public const string HostKeyTitle = "Remote computer identity";
    public const string HostSignatureInvalid = "The remote computer could not prove its identity, so the connection was closed.";
    public const string HostSignatureInvalidHint = "Refused: identity not proven";
    public const string ConnectionCancelled = "The connection was cancelled because the remote computer's identity was not confirmed.";
    public const string ConnectionCancelledHint = "Cancelled: identity not confirmed";
}
