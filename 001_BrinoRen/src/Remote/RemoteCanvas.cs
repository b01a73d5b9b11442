using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>
/// Shows the host's screen (whole frames or changed tiles, composed on one bitmap) and turns mouse,
/// wheel and keys over it into events in host screen pixels. Frames may arrive on any thread.
/// </summary>
internal sealed class RemoteCanvas : Control
{
    // Keys Windows marks as extended; the host needs the flag to tell e.g. arrows from the keypad.
    private static readonly HashSet<Keys> ExtendedKeys =
    [
        Keys.Insert, Keys.Delete, Keys.Home, Keys.End, Keys.PageUp, Keys.PageDown,
        Keys.Left, Keys.Up, Keys.Right, Keys.Down, Keys.NumLock, Keys.Divide, Keys.Apps,
        Keys.LWin, Keys.RWin, Keys.PrintScreen, Keys.RControlKey, Keys.RMenu
    ];

    private readonly object _gate = new();
    private Bitmap? _frame;
    private int _paintQueued;
    private bool _stretchToFill = true;

    public RemoteCanvas()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        BackColor = Color.Black;
    }

    /// <summary>Host pointer moved to (x, y).</summary>
    public event Action<int, int>? RemoteMouseMove;
    /// <summary>A button went down (true) or up (false).</summary>
    public event Action<RemoteMouseButton, bool>? RemoteMouseButtonChanged;
    public event Action<int>? RemoteMouseWheel;
    /// <summary>Virtual key, down (true) or up (false), extended.</summary>
    public event Action<int, bool, bool>? RemoteKey;

    /// <summary>Whether input is turned into events; off until the host's screen size is known.</summary>
    public bool InputEnabled { get; set; }

    /// <summary>The host's streamed screen in its own pixels; input coordinates are in this space.</summary>
    public Size RemoteSize { get; set; }

    /// <summary>True: the screen is scaled to fit the window (aspect kept). False: shown 1:1.</summary>
    public bool StretchToFill
    {
        get => _stretchToFill;
        set
        {
            _stretchToFill = value;
            Invalidate();
        }
    }

    /// <summary>Shows a whole frame; takes ownership of the image.</summary>
    public void ShowFrame(Image image)
    {
        using (image)
        lock (_gate)
        {
            var frame = EnsureFrame(image.Width, image.Height);
            using var graphics = Graphics.FromImage(frame);
            graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
        }
        RequestPaint();
    }

    /// <summary>Draws changed regions onto a frame of the given size; takes ownership of the images.</summary>
    public void ShowFrame(int width, int height, IReadOnlyList<(Rectangle Region, Image Image)> tiles)
    {
        try
        {
            lock (_gate)
            {
                var frame = EnsureFrame(width, height);
                // Images are opaque, so the default blending copies them; libgdiplus' SourceCopy would
                // also clear everything outside the tile.
                using var graphics = Graphics.FromImage(frame);
                foreach (var (region, image) in tiles)
                    graphics.DrawImage(image, region);
            }
        }
        finally
        {
            foreach (var tile in tiles) tile.Image.Dispose();
        }
        RequestPaint();
    }

    /// <summary>Maps a point in this control to host pixels; false when it is off the shown screen.</summary>
    public bool MapDropPoint(Point client, out Point remote)
    {
        var shown = ShownBounds();
        var size = Remote();
        remote = Point.Empty;
        if (shown.IsEmpty || !shown.Contains(client)) return false;
        remote = new Point((client.X - shown.X) * size.Width / shown.Width,
            (client.Y - shown.Y) * size.Height / shown.Height);
        return true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        lock (_gate)
        {
            if (_frame is null) return;
            var shown = ShownBounds();
            e.Graphics.InterpolationMode = shown.Size == _frame.Size ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear;
            e.Graphics.DrawImage(_frame, shown);
        }
    }

    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        SendKey(e, true);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        SendKey(e, false);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!InputEnabled) return;
        var shown = ShownBounds();
        if (shown.IsEmpty) return;
        // Outside the shown screen the pointer is held at its edge.
        var x = Math.Clamp(e.X, shown.Left, shown.Right - 1);
        var y = Math.Clamp(e.Y, shown.Top, shown.Bottom - 1);
        if (MapDropPoint(new Point(x, y), out var remote))
            RemoteMouseMove?.Invoke(remote.X, remote.Y);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Focused) Focus();
        SendButton(e.Button, true);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        SendButton(e.Button, false);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (InputEnabled && e.Delta != 0) RemoteMouseWheel?.Invoke(e.Delta);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        // The wheel goes to the focused control.
        if (InputEnabled && !Focused && Form.ActiveForm == FindForm()) Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_gate)
            {
                _frame?.Dispose();
                _frame = null;
            }
        }
        base.Dispose(disposing);
    }

    private void SendKey(KeyEventArgs e, bool down)
    {
        if (!InputEnabled) return;
        e.Handled = true;
        e.SuppressKeyPress = true;
        var key = e.KeyCode;
        if (key is Keys.None or > (Keys)255) return;
        RemoteKey?.Invoke((int)key, down, ExtendedKeys.Contains(key));
    }

    private void SendButton(MouseButtons button, bool down)
    {
        if (!InputEnabled) return;
        RemoteMouseButton? remote = button switch
        {
            MouseButtons.Left => RemoteMouseButton.Left,
            MouseButtons.Right => RemoteMouseButton.Right,
            MouseButtons.Middle => RemoteMouseButton.Middle,
            _ => null
        };
        if (remote is { } pressed) RemoteMouseButtonChanged?.Invoke(pressed, down);
    }

    /// <summary>Input space: the announced screen size, else the frame's own.</summary>
    private Size Remote()
    {
        if (!RemoteSize.IsEmpty) return RemoteSize;
        lock (_gate) return _frame?.Size ?? Size.Empty;
    }

    /// <summary>Where the frame is drawn in this control: fitted and centred, or 1:1 centred.</summary>
    private Rectangle ShownBounds()
    {
        Size frame;
        lock (_gate) frame = _frame?.Size ?? RemoteSize;
        var area = ClientSize;
        if (frame.Width <= 0 || frame.Height <= 0 || area.Width <= 0 || area.Height <= 0) return Rectangle.Empty;
        if (!_stretchToFill)
            return new Rectangle(Math.Max(0, (area.Width - frame.Width) / 2), Math.Max(0, (area.Height - frame.Height) / 2),
                frame.Width, frame.Height);
        var scale = Math.Min((double)area.Width / frame.Width, (double)area.Height / frame.Height);
        var width = Math.Max(1, (int)Math.Round(frame.Width * scale));
        var height = Math.Max(1, (int)Math.Round(frame.Height * scale));
        return new Rectangle((area.Width - width) / 2, (area.Height - height) / 2, width, height);
    }

    private Bitmap EnsureFrame(int width, int height)
    {
        if (_frame is { } frame && frame.Width == width && frame.Height == height) return frame;
        _frame?.Dispose();
        _frame = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        return _frame;
    }

    /// <summary>One repaint queued at a time, however fast frames arrive.</summary>
    private void RequestPaint()
    {
        if (!IsHandleCreated || IsDisposed || Interlocked.Exchange(ref _paintQueued, 1) == 1) return;
        try
        {
            BeginInvoke(() =>
            {
                Volatile.Write(ref _paintQueued, 0);
                Invalidate();
            });
        }
        catch (InvalidOperationException)
        {
            Volatile.Write(ref _paintQueued, 0);
        }
    }
}
