using System.Drawing;
using System.Windows.Forms;
using BrinoRen.UI;
using Xunit;

namespace BrinoRen.Tests;

/// <summary>The one theming routine: it reaches controls nested at any depth and keeps what a window chose itself.</summary>
public sealed class ThemeTests
{
    [Fact]
    public void ThemeReachesNestedControlsAndKeepsChosenLooks()
    {
        using var form = new Form();
        var plain = new Button { Text = "Plain" };
        var chosen = new Button { FlatStyle = FlatStyle.Flat, BackColor = Color.Red };
        var box = new TextBox();
        var inner = new FlowLayoutPanel();
        inner.Controls.AddRange(new Control[] { plain, chosen, box });
        var outer = new Panel();
        outer.Controls.Add(inner);
        form.Controls.Add(outer);

        // Every name the windows call it by is the same routine.
        Theme.StyleFormAndChildren(form);

        Assert.Equal(Theme.Background, form.BackColor);
        Assert.Equal(Theme.Body, form.Font);
        Assert.Equal(FlatStyle.Flat, plain.FlatStyle);
        Assert.Equal(Theme.Border, plain.FlatAppearance.BorderColor);
        Assert.Equal(Theme.Text, box.ForeColor);
        Assert.Equal(Color.Red, chosen.BackColor);

        using var dialog = new Form { BackColor = Color.White };
        Theme.Style(dialog, dark: false);
        Assert.Equal(Color.White, dialog.BackColor);
    }
}
