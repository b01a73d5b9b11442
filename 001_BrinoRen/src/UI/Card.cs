using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace BrinoRen.UI;

/// <summary>
///     Rounded surface with a thin border, used wherever a screen needs to group related controls.
///     Any <see cref="Label" /> added is repainted with the card's own fill so it never paints the page background over it.
/// </summary>
internal class Card : Panel
{
    public Card()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        // The card's own background is the page colour, so the area outside the rounded corners
        // blends with the page.
        BackColor = Theme.Background;
        Padding = new Padding(20, 16, 20, 16);
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color FillColor
    {
        get;
        set;
    } = Theme.Surface;

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10);
        using var fill = new SolidBrush(FillColor);
        using var pen = new Pen(Theme.Border);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(pen, path);
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);

        // Children that paint themselves with a solid BackColor (plain labels) would leave a square highlight over the card.
        // A nested card keeps its own colour.
        if (e.Control is Label or FlowLayoutPanel or TableLayoutPanel or Panel and not Card)
        {
            // The colour is copied once when the child is added, so a later change to FillColor
            // does not reach existing children.
            e.Control.BackColor = FillColor;
        }
    }
}
