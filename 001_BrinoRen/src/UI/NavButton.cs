using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace BrinoRen.UI;

/// <summary>
///     One row of the navigation sidebar. Drawn by hand.
/// </summary>
internal sealed class NavButton : Control
{
    private bool _hover;

    private bool _selected;

    public const int RowHeight = 48;

    public NavButton(string text, string glyph)
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Text = text;
        Glyph = glyph;
        Height = RowHeight;
        Dock = DockStyle.Top;
        Cursor = Cursors.Hand;
        Font = Theme.NavItem;
        BackColor = Theme.Sidebar;
        Margin = new Padding(0);
    }

    /// <summary>
    ///     The icon drawn at the left of the row, centred in the band between the indent and the label.
    ///     It reinforces the text and never replaces it.
    /// </summary>
    public string Glyph
    {
        get;
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Selected
    {
        // The setter always repaints, even when the value does not change.
        get => _selected;
        set
        {
            _selected = value;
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
        // The whole row is cleared first because the highlight covers only a rounded inner band.
        g.Clear(BackColor);

        // Sizes are written in device-independent pixels and scaled to the control's DPI.
        var scale = DeviceDpi / 96f;
        var inset = Px(5f);
        // The highlight is inset 10 DIP at the sides and 5 DIP at the top and bottom. At 120 DPI
        // the scale is 1.25, so the insets are 13 and 6 pixels.
        var rowRect = new RectangleF(Px(10f), inset, Width - Px(20f), Height - inset * 2);

        if (_selected || _hover)
        {
            using var path = Theme.Rounded(rowRect, 7);
            using var brush = new SolidBrush(_selected ? Theme.Surface : Theme.SurfaceHover);
            g.FillPath(brush, path);
        }

        // The selected row gets a short rounded accent bar instead of a single hard pixel.
        if (_selected)
        {
            // The bar is 3 by 20 DIP, centred vertically on the left edge of the highlight.
            using var bar = Theme.Rounded(new RectangleF(Px(10f), Height / 2f - Px(10f), Px(3f), Px(20f)), 1.5f);
            using var brush = new SolidBrush(Theme.Accent);
            g.FillPath(brush, bar);
        }

        var color = _selected ? Theme.Text : Theme.TextMuted;

        using var glyphFont = Theme.At(15f);
        // The glyph band runs from 24 to 52 DIP and the label starts at 62 DIP, so long labels end
        // with an ellipsis and never overlap the glyph.
        TextRenderer.DrawText(g, Glyph, glyphFont, new Rectangle(Px(24f), 0, Px(28f), Height), _selected ? Theme.Accent : color, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);

        var label = _selected ? Theme.NavItemBold : Theme.NavItem;
        TextRenderer.DrawText(g, Text, label, new Rectangle(Px(62f), 0, Width - Px(70f), Height), color, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        // Rounding, rather than truncation, keeps fractional scales from shifting every offset
        // down.
        int Px(float value) => (int)Math.Round(value * scale);
    }
}
