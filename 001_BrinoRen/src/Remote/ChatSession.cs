using System.Text;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>One chat line as shown in the transcript.</summary>
internal sealed record ChatLine(bool IsMine, string Text, DateTime Time);

/// <summary>
/// A minimal text chat between the two ends of one session, carried on the session's
/// <see cref="SecureChannel"/> as <see cref="MessageType.Chat"/> messages.
/// </summary>
internal sealed class ChatSession
{
    /// <summary>Maximum characters accepted from either side; longer text is truncated.</summary>
    public const int MaxMessageLength = 2000;

    private readonly SecureChannel _channel;
    /// <summary>
    /// Guarded by _gate; LineAdded is raised outside it.
    /// </summary>
    private readonly List<ChatLine> _lines = [];
    private readonly Lock _gate = new();

    public ChatSession(SecureChannel channel)
    {
        _channel = channel;
    }

    /// <summary>Raised for every line added, mine or theirs.</summary>
    public event Action<ChatLine>? LineAdded;

    /// <summary>A snapshot of the transcript recorded so far, oldest first.</summary>
    public IReadOnlyList<ChatLine> Lines
    {
        // Returns a copy so callers can enumerate without holding the lock.
        get { using (_gate.EnterScope()) return _lines.ToList(); }
    }

    public async Task SendMessageAsync(string text, CancellationToken cancellationToken = default)
    {
        // Trimmed first, so whitespace-only text becomes empty and the cap counts only kept
        // characters.
        text = text.Trim();
        if (text.Length == 0)
        {
            return; // Nothing to say - never emit an empty frame.
        }

        if (text.Length > MaxMessageLength)
        {
            // E.g. 2500 characters keep the first 2000.
            text = text[..MaxMessageLength];
        }

        await _channel.SendAsync(MessageType.Chat, Encoding.UTF8.GetBytes(text), cancellationToken).ConfigureAwait(false);
        // Recorded only after SendAsync completes, so a failed send never appears as sent.
        AddLine(new ChatLine(IsMine: true, text, DateTime.Now));
    }

    /// <summary>
    /// Feeds a received message in; returns <c>true</c> when it was a chat message (recorded), so the
    /// calling reader can keep routing everything else as before.
    /// </summary>
    public bool HandleIncoming(ChannelMessage message)
    {
        if (message.Type != MessageType.Chat)
        {
            return false;
        }

        // The peer is untrusted UTF-8 - cap it before it hits the UI, where an unbounded transcript
        // would be a memory lever on the operator's machine.
        var text = Encoding.UTF8.GetString(message.Body).Trim();
        if (text.Length > MaxMessageLength)
        {
            text = text[..MaxMessageLength];
        }

        // Whitespace-only chat is still consumed (returns true) but not recorded.
        if (text.Length > 0)
        {
            AddLine(new ChatLine(IsMine: false, text, DateTime.Now));
        }

        return true;
    }

    /// <summary>Same as <see cref="HandleIncoming"/>.</summary>
    public bool Handle(ChannelMessage message) => HandleIncoming(message);

    /// <summary>A line this side generates (e.g. "recording started"): sent to the peer and shown as mine.</summary>
    public Task SendSystemLocalAsync(string text, CancellationToken cancellationToken) => SendMessageAsync(text, cancellationToken);

    private void AddLine(ChatLine line)
    {
        using (_gate.EnterScope())
        {
            _lines.Add(line);
        }

        // Handlers run on the caller's thread, outside the lock.
        LineAdded?.Invoke(line);
    }
}
