using System.Diagnostics;
using System.Drawing.Drawing2D;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>
/// Plays a <c>.nmrec</c> session recording: the frames in their recorded timing, with play/pause
/// and a position bar. The constructor throws <see cref="InvalidDataException"/> for a file that
/// is not a recording.
/// </summary>
internal sealed class RecordingPlayerForm : Form
{
    private readonly RecordingReader _reader;
    private readonly PlaybackView _view = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    private readonly Button _playButton = new() { Text = "Pause", AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly TrackBar _position = new() { Dock = DockStyle.Fill, TickStyle = TickStyle.None };
    private readonly Label _timeLabel = new() { AutoSize = true, Anchor = AnchorStyles.Right };
    private readonly Label _chatLabel = new() { Dock = DockStyle.Bottom, Height = 22, AutoEllipsis = true };
    /// <summary>
    /// 30 ms gives about 33 ticks per second; each tick reads the clock instead of counting ticks.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    private readonly Stopwatch _clock = new();
    private Bitmap? _frame;
    // Index of the next record to show, and the position the clock counts from.
    private int _next;
    /// <summary>
    /// Position at the last start, pause or seek. PositionMs adds the stopwatch's elapsed time to
    /// it.
    /// </summary>
    private long _baseMs;
    /// <summary>
    /// Set by the bar and consumed on the next tick, so a drag costs at most one replay per tick,
    /// not one per scroll event.
    /// </summary>
    private long? _seekTo;

    public RecordingPlayerForm(string path)
    {
        _reader = new RecordingReader(path);
        Text = Path.GetFileName(path) + " — BrinoRen";
        ClientSize = new Size(1024, 680);
        StartPosition = FormStartPosition.CenterScreen;

        // The bar counts tenths of a second.
        _position.Maximum = (int)Math.Max(1, Math.Min(int.MaxValue, _reader.DurationMs / 100));
        // Bar units back to milliseconds: 437 becomes 43,700 ms.
        _position.Scroll += (_, _) => _seekTo = _position.Value * 100L;
        _playButton.Click += (_, _) => SetPlaying(!_clock.IsRunning);
        _view.Paint += OnPaintView;
        _timer.Tick += (_, _) => OnTick();

        var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 48, ColumnCount = 3, RowCount = 1 };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.Controls.Add(_playButton, 0, 0);
        bar.Controls.Add(_position, 1, 0);
        bar.Controls.Add(_timeLabel, 2, 0);
        Controls.Add(_view);
        Controls.Add(_chatLabel);
        Controls.Add(bar);

        // The clock starts only once the window is visible, so load time does not eat into
        // playback.
        Shown += (_, _) =>
        {
            _timer.Start();
            SetPlaying(true);
        };
        FormClosed += (_, _) =>
        {
            _timer.Dispose();
            _reader.Dispose();
            _frame?.Dispose();
        };
        ShowTime(0);
    }

    private long PositionMs => _baseMs + _clock.ElapsedMilliseconds;

    private void SetPlaying(bool play)
    {
        // Folds the elapsed time into the base before the reset. A pause therefore freezes the
        // position, and a resume continues from it.
        _baseMs = PositionMs;
        _clock.Reset();
        // Play at the end starts over.
        if (play && _next >= _reader.Entries.Count) Seek(0);
        if (play) _clock.Start();
        _playButton.Text = play ? "Pause" : "Play";
    }

    private void OnTick()
    {
        if (_seekTo is { } target)
        {
            _seekTo = null;
            Seek(target);
        }
        // Clamped so the time label never passes the total.
        var position = Math.Min(PositionMs, _reader.DurationMs);
        if (ShowUntil(position)) _view.Invalidate();
        // Kept within Maximum, because a TrackBar value beyond it throws.
        _position.Value = (int)Math.Min(_position.Maximum, position / 100);
        ShowTime(position);
        // Stops once the last record has been applied; SetPlaying(true) then starts over.
        if (_clock.IsRunning && _next >= _reader.Entries.Count) SetPlaying(false);
    }

    /// <summary>Frames build on earlier ones, so a jump redraws from the start up to the target.</summary>
    private void Seek(long target)
    {
        // Clears the picture and chat so the replay from record 0 rebuilds both.
        _frame?.Dispose();
        _frame = null;
        _next = 0;
        _chatLabel.Text = "";
        ShowUntil(target);
        _baseMs = target;
        // A paused player stays paused at the target; a running one counts on from it.
        if (_clock.IsRunning) _clock.Restart();
        _view.Invalidate();
    }

    private bool ShowUntil(long position)
    {
        var changed = false;
        var entries = _reader.Entries;
        // Records are taken to be in time order; the loop stops at the first one later than the
        // position. A record exactly at the position is shown.
        while (_next < entries.Count && entries[_next].TimeMs <= position)
        {
            Apply(entries[_next++]);
            changed = true;
        }
        return changed;
    }

    private void Apply(RecordEntry entry)
    {
        try
        {
            var body = _reader.ReadBody(entry);
            switch (entry.Type)
            {
                case MessageType.ScreenInfo:
                {
                    var (width, height) = MessageCodec.DecodeSize(body);
                    // Sizes outside 1..16384 are ignored and the current frame is kept.
                    if (width > 0 && width <= 16384 && height > 0 && height <= 16384) EnsureSize(width, height);
                    break;
                }
                case MessageType.Frame:
                {
                    var image = ScreenStreamer.Decode(body);
                    // An undecodable frame leaves the previous picture on screen.
                    if (image is null) break;
                    _frame?.Dispose();
                    _frame = image;
                    break;
                }
                case MessageType.FrameTiles:
                {
                    var (width, height, tiles) = TileEncoder.Decode(body);
                    // An empty tile list neither resizes nor touches the frame.
                    if (tiles.Count == 0) break;
                    // Tiles paint onto the current picture. Only a size change replaces it with a
                    // black one.
                    var frame = EnsureSize(width, height);
                    using var graphics = Graphics.FromImage(frame);
                    foreach (var (area, tile) in tiles)
                    {
                        using var image = ScreenStreamer.Decode(tile);
                        if (image is not null) graphics.DrawImage(image, area);
                    }
                    break;
                }
                case MessageType.Chat:
                    // Only the latest chat line is shown.
                    _chatLabel.Text = "Chat: " + MessageCodec.DecodeText(body);
                    break;
            }
        }
        catch (InvalidDataException)
        {
            // A damaged record is skipped; playback goes on.
        }
    }

    private Bitmap EnsureSize(int width, int height)
    {
        if (_frame is null || _frame.Width != width || _frame.Height != height)
        {
            _frame?.Dispose();
            // Cleared to black so areas no tile has covered yet show black.
            _frame = new Bitmap(width, height);
            using var graphics = Graphics.FromImage(_frame);
            graphics.Clear(Color.Black);
        }
        return _frame;
    }

    private void OnPaintView(object? sender, PaintEventArgs e)
    {
        if (_frame is null) return;
        // Fitted into the window with its proportions kept.
        var scale = Math.Min((float)_view.ClientSize.Width / _frame.Width, (float)_view.ClientSize.Height / _frame.Height);
        var width = (int)(_frame.Width * scale);
        var height = (int)(_frame.Height * scale);
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        e.Graphics.DrawImage(_frame, new Rectangle((_view.ClientSize.Width - width) / 2, (_view.ClientSize.Height - height) / 2, width, height));
    }

    private void ShowTime(long position) =>
        _timeLabel.Text = $"{Format(position)} / {Format(_reader.DurationMs)}";

    /// <summary>
    /// Hours appear from one hour on: 3,725,000 ms shows 1:02:05, and 125,000 ms shows 2:05.
    /// </summary>
    private static string Format(long ms) => TimeSpan.FromMilliseconds(ms).ToString(ms >= 3600_000 ? @"h\:mm\:ss" : @"m\:ss");

    private sealed class PlaybackView : Panel
    {
        public PlaybackView()
        {
            // Double buffering avoids flicker on every tick, and ResizeRedraw repaints the whole
            // view so the centring follows the window size.
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
