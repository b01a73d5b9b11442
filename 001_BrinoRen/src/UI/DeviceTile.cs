using System.ComponentModel;
using System.Drawing.Drawing2D;
using BrinoRen.Shared;

namespace BrinoRen.UI;

/// <summary>
///     A clickable card for one recently used computer: its name, its ID, a note line and a dot for
///     its online state. Drawn by hand.
/// </summary>
internal sealed class DeviceTile : Control
{
    private readonly string _note;
    private bool? _online;
    private bool _hover;

    public DeviceTile(string deviceName, string deviceId, string note)
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        DeviceName = deviceName;
        DeviceId = deviceId;
        _note = note;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(244, 88);
        Margin = new Padding(0, 0, 12, 12);
    }

    public string DeviceName { get; }

    /// <summary>The normalized ID the tile connects to.</summary>
    public string DeviceId { get; }

    /// <summary>True online, false offline, null not known yet.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool? Online
    {
        get => _online;
        set
        {
            _online = value;
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10))
        using (var fill = new SolidBrush(_hover ? Theme.SurfaceHover : Theme.Surface))
        using (var pen = new Pen(_hover ? Theme.Accent : Theme.Border))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }

        var dotColor = _online switch
        {
            true => Theme.Success,
            false => Theme.Danger,
            _ => Theme.Border,
        };
        using (var dot = new SolidBrush(dotColor))
        {
            g.FillEllipse(dot, 16, 20, 9, 9);
        }

        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        var textWidth = Width - 48;
        TextRenderer.DrawText(g, DeviceName, Theme.BodyBold, new Rectangle(32, 12, textWidth, 24), Theme.Text, flags | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, RelayProtocol.FormatRemoteId(DeviceId), Theme.Small, new Rectangle(32, 36, textWidth, 18), Theme.TextMuted, flags);
        TextRenderer.DrawText(g, _note, Theme.Small, new Rectangle(32, 56, textWidth, 18), Theme.TextMuted, flags);
    }
}
