/*
 * Set is what drives the capsule: it picks the soft fill and stronger ink for the good or warning
 * case, stores the text, resizes to fit it and repaints, and OnPaint draws everything from those
 * two colours.
 */
using System.Drawing.Drawing2D;

namespace BrinoRen.UI;

/// <summary>
///     Rounded capsule with a colored dot, showing either a good or a warning status.
/// </summary>
internal sealed class StatusPill : Control
{
    /// <summary>
    /// Warning colours until Set is first called.
    /// </summary>
    private Color _fill = Theme.WarningSoft;
    private Color _ink = Theme.Warning;

    public StatusPill()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        Font = Theme.Small;
        Height = 26;
    }

    public void Set(bool good, string text)
    {
        _fill = good ? Theme.SuccessSoft : Theme.WarningSoft;
        _ink = good ? Theme.Success : Theme.Warning;
        Text = text;
        using var g = CreateGraphics();
        // Measured text plus 34: 24 before the text and 10 after, e.g. 60 wide gives 94.
        Width = TextRenderer.MeasureText(g, text, Font).Width + 34;
        Invalidate();
    }

    /// <summary>Same as <see cref="Set"/>.</summary>
    public void SetOnline(bool online, string text) => Set(online, text);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A radius of half the height rounds the ends fully, 13 at the default 26.
        using var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Height / 2f);
        using var fill = new SolidBrush(_fill);
        using var dot = new SolidBrush(_ink);
        g.FillPath(fill, path);
        // An 8 pixel dot from 11 to 19, vertically centred, leaving a 5 pixel gap before the text
        // at 24.
        g.FillEllipse(dot, 11, Height / 2f - 4, 8, 8);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(24, 0, Width - 28, Height), _ink, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
    }
}
