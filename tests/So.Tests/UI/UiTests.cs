using System.Numerics;
using So.UI;

namespace So.Tests.UI;

public class UiTests
{
    /// <summary>
    /// The font is read from a fixed system path. TextureId 7 lets its draw commands be told apart
    /// from WhiteTexture ones.
    /// </summary>
    static readonly UiFont Font = new(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), 16f) { TextureId = 7 };

    [Fact]
    public void FontBakesGlyphsIntoItsAtlas()
    {
        Assert.True(Font.AtlasWidth > 0 && Font.AtlasHeight > 0);
        Assert.Contains(Font.Atlas, b => b != 0);
        var a = Font.GetGlyph('A');
        Assert.True(a.Width > 0 && a.Height > 0 && a.Advance > 0);
        Assert.True(a.U1 > a.U0 && a.V1 > a.V0);
        Assert.Equal(0f, Font.GetGlyph(' ').Width);
        Assert.True(Font.Measure("AB") > Font.Measure("A"));
        Assert.True(Font.LineHeight >= Font.PixelHeight * 0.9f);
    }

    /// <summary>
    /// Every frame builds the same window, so only the mouse state differs between calls.
    /// </summary>
    static bool Frame(UiContext ui, Vector2 mouse, bool down)
    {
        ui.BeginFrame(800, 600, 1f, mouse, down);
        var rect = new UiRect(100, 100, 300, 200);
        bool clicked;
        using (ui.Window("test", ref rect, 24))
        {
            ui.Label(Font, rect.X + 10, rect.Y + 30, "Cargo hold", Theme.Text);
            clicked = ui.Button("sell", new UiRect(rect.X + 10, rect.Y + 60, 120, 30), "Sell", Font, 4f);
        }
        return clicked;
    }

    [Fact]
    public void WindowWithLabelAndButtonLaysOutIntoTheDrawListAndClicks()
    {
        var ui = new UiContext { Audit = true };
        ui.Draw.TextLog = new();
        // This point falls inside the button, which spans 110 to 230 across and 160 to 190 down.
        var onButton = new Vector2(150, 175);

        Assert.False(Frame(ui, onButton, false));
        var button = Assert.Single(ui.Controls, c => c.Role == "button");
        Assert.Equal(new UiRect(110, 160, 120, 30), button.Rect);
        Assert.Contains(ui.Draw.TextLog, t => t.Text == "Cargo hold" && t.Box.X == 110);
        Assert.Contains(ui.Draw.TextLog, t => t.Text == "Sell");
        Assert.NotEmpty(ui.Draw.Vertices.ToArray());
        Assert.Contains(ui.Draw.Commands, c => c.TextureId == Font.TextureId);
        Assert.Contains(ui.Draw.Commands, c => c.TextureId == DrawList.WhiteTexture);
        Assert.Empty(ui.Overflows);

        Assert.False(Frame(ui, onButton, true));   // pressed
        // A click is reported only on a release that follows a press over the button.
        Assert.True(Frame(ui, onButton, false));   // released over it: a click
        Assert.False(Frame(ui, new Vector2(10, 10), false));
    }
}
