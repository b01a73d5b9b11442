namespace BrinoRen.Remote;

/// <summary>
/// Shows the screen a viewer shares with this computer. Closing it here raises
/// <see cref="UserClosed"/> (the viewer is asked to stop); <see cref="CloseFromHost"/> closes it
/// without that, when the share or the session ended.
/// </summary>
internal sealed class SharedScreenForm : Form
{
    private readonly PictureBox _picture = new()
    {
        Dock = DockStyle.Fill,
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.Black
    };
    private bool _closingFromHost;

    public SharedScreenForm(string viewerName, Size size)
    {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = viewerName + " is sharing their screen";
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;
        Controls.Add(_picture);
        HandleResize(size);
    }

    /// <summary>The local user closed the window.</summary>
    public event Action? UserClosed;

    /// <summary>Fits the window to the shared screen's proportions, within most of the working area.</summary>
    public void HandleResize(Size size)
    {
        Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        double scale = Math.Min(1.0, Math.Min(area.Width * 0.8 / Math.Max(1, size.Width), area.Height * 0.8 / Math.Max(1, size.Height)));
        ClientSize = new Size(Math.Max(160, (int)(size.Width * scale)), Math.Max(120, (int)(size.Height * scale)));
    }

    /// <summary>Shows the next frame; this window owns it from now on.</summary>
    public void ShowFrame(Image image)
    {
        Image? previous = _picture.Image;
        _picture.Image = image;
        previous?.Dispose();
    }

    public void CloseFromHost()
    {
        if (IsDisposed)
        {
            return;
        }
        _closingFromHost = true;
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (!_closingFromHost)
        {
            UserClosed?.Invoke();
        }
        Image? last = _picture.Image;
        _picture.Image = null;
        last?.Dispose();
        base.OnFormClosed(e);
    }
}
