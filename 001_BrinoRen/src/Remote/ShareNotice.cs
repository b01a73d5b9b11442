using BrinoRen.UI;

namespace BrinoRen.Remote;

/// <summary>A small always-on-top notice while this screen is shared with a host; closing it stops the share.</summary>
internal sealed class ShareNotice : Form
{
    private readonly Action _stop;

    public ShareNotice(string targetName, Action stop)
    {
        _stop = stop;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Screen sharing";
        FormBorderStyle = FormBorderStyle.FixedToolWindow; StartPosition = FormStartPosition.Manual;
        TopMost = true; ShowInTaskbar = false; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowLayoutPanel layout = new() { AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        layout.Controls.Add(new Label { Text = "Your screen is visible to " + targetName, AutoSize = true, Margin = new Padding(0, 8, 12, 0) });
        Button stopButton = new() { Text = "Stop sharing", AutoSize = true, MinimumSize = new Size(100, 30) };
        stopButton.Click += (_, _) => Close();
        layout.Controls.Add(stopButton);
        Controls.Add(layout);
        Theme.Apply(this);
    }

    protected override bool ShowWithoutActivation => true;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Top centre of the working area.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + 8);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // The viewer clears its share before closing this notice, so stopping twice does nothing.
        _stop();
    }
}
