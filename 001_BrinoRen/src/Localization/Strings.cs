using System.Globalization;
using BrinoRen;
using BrinoRen.UI;

namespace Localization;

/// <summary>
/// Text of the consent and chat windows, and the one table of keyed messages: <see cref="C"/> is
/// what <see cref="BrinoRen.Remote.LanHost"/> and <see cref="BrinoRen.Remote.Translate"/> look up too.
/// </summary>
internal static class Strings
{
    private static readonly Dictionary<string, string> Keyed = new(StringComparer.Ordinal)
    {
        // Host-key pinning dialog ({0} is the computer's name, or the two key fingerprints).
        ["pin.missing"] = "{0} no longer proves its identity, although it did on earlier connections. Another computer may be answering in its place.",
        ["pin.changed"] = "The identity key of {0} is not the one saved on earlier connections. Another computer may be answering in its place, or it was reinstalled.",
        ["pin.fp"] = "Saved key: {0}\nNew key: {1}",
        ["pin.ask"] = "\n\nConnect anyway?",
        // One-time code prompt; the title is this key's text followed by the computer's name.
        ["BrinoRen"] = FormText.AppName + " \u2014 ",
        ["ConnectionCode"] = "One-time code",
        ["AskFollowingCodeSuffix"] = " asks for a one-time code. Enter the code your authenticator app shows.",
        ["Connect"] = FormText.ConnectButton,
        ["Cancel"] = UiText.CancelButton,
        // Clipboard sharing.
        ["StatusClipboardUpdateFailed"] = "The clipboard could not be updated: ",
        ["StatusClipboardReadFailed"] = "The clipboard could not be read.",
        // Media Foundation video.
        ["WebPlayer_MfUnavailable"] = "Media Foundation video is not available on this computer.",
        ["WebPlayer_MftInit"] = "The H.264 encoder could not be set up",
        ["WebPlayer_MftDecoder"] = "The H.264 decoder could not be set up",
        ["WebPlayer_MftMediaType"] = "The video format could not be set",
        ["WebPlayer_MftInputSample"] = "A frame could not be passed to the video codec",
        ["WebPlayer_MftOutputSample"] = "A frame could not be read from the video codec",
    };

    /// <summary>The keyed message, with <paramref name="args"/> put in its {0}, {1}...; an unknown key comes back as itself.</summary>
    public static string C(string key, params object[] args)
    {
        var text = Keyed.TryGetValue(key, out var value) ? value : key;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    public static string App() => FormText.AppName;

    public static string FontFamily() => Theme.FontName;

    /// <summary>Consolas, or the fixed-width font the system puts in its place.</summary>
    public static string MonoFamily() => "Consolas";

    public static string UnknownValue() => "unknown";

    // Consent window. The message reads: start, name, ID lead, ID with the verified/unverified
    // note, ID end, body, the note, end.
    public static string ConsentTitle() => "Incoming connection";
    public static string ConsentMessageStart() => "\"";
    public static string ConsentMessageIdLead() => "\" (ID ";
    public static string ConsentRemoteSession() => ", verified";
    public static string ConsentPasswordRequest() => ", not verified";
    public static string ConsentMessageIdEnd() => ")";
    public static string ConsentMessageBody() => " wants to connect to this computer. ";
    public static string ConsentStatusOnlyNote() => "The relay server confirmed the caller's ID. ";
    public static string ConsentControlNote() => "The caller's ID could not be confirmed: accept only if you expect this call. ";
    public static string ConsentMessageEnd() => "If you accept, the caller sees your screen and can use your mouse and keyboard.";
    public static string ConsentApprovalNotice() => "Compare the code below with the one the caller sees. Accept only if they match.";
    public static string ConsentPasswordLabel() => "Code: ";
    public static string ConsentAcceptPrefix() => "Accept (";
    public static string ConsentAcceptBare() => "Accept";
    public static string ConsentRejectPrefix() => "Reject (";
    public static string SecondsSuffix() => " s)";

    public static string GpuCaptureReinit() => "Screen capture is restarting after a capture error";

    // Chat window.
    public const string ChatWindowTitle = "Chat with {0}";
    public const string ChatInputPlaceholder = "Type a message";
    public const string ChatSend = "Send";
    public const string ChatYou = "You";
    public const string ChatNoLongerDelivered = "The session has ended, so this message was not delivered.";
}
