namespace So.UI;

/// <summary>So.UI's one shared palette, named by role. Colours are 32-bit
/// ABGR (red in the low byte), so callers pass them straight through. The chrome roles are
/// STATIC ACCESSORS that resolve against the active theme's <see cref="Chrome"/>, so a
/// theme switch repaints the running shell mid-frame. The status roles swap to a
/// colour-blind-safe palette under <see cref="ColourBlind"/>.</summary>
public static class Theme
{
    /// <summary>Packs the channels into the ABGR layout; alpha defaults to opaque.</summary>
    public static uint Rgba(byte r, byte g, byte b, byte a = 255) =>
        r | (uint)g << 8 | (uint)b << 16 | (uint)a << 24;

    // ── The active theme's chrome ──

    /// <summary>The chrome palette the chrome accessors below read.</summary>
    public static ThemeChrome Chrome { get; set; } = ThemeChrome.Default;

    // ── Chrome ───────────────────────────────────────────────────────────────
    /// <summary>Panel body fill.</summary>
    public static uint Panel => Chrome.Panel;
    /// <summary>Panel border.</summary>
    public static uint PanelEdge => Chrome.PanelEdge;
    /// <summary>Primary text.</summary>
    public static readonly uint Text = Rgba(222, 230, 240, 255);
    /// <summary>Secondary text.</summary>
    public static uint TextDim => Chrome.TextDim;
    /// <summary>Active tab/title.</summary>
    public static uint Accent => Chrome.Accent;
    /// <summary>A button's resting fill.</summary>
    public static uint Button => Chrome.Button;
    /// <summary>A button under the pointer.</summary>
    public static uint ButtonHover => Chrome.ButtonHover;
    /// <summary>A pressed (active) button.</summary>
    public static uint ButtonDown => Chrome.ButtonDown;
    /// <summary>A button's hairline edge.</summary>
    public static uint ButtonEdge => Chrome.ButtonEdge;
    /// <summary>A disabled button's fill.</summary>
    public static uint ButtonDisabled => Chrome.ButtonDisabled;
    /// <summary>A disabled button's edge.</summary>
    public static uint ButtonEdgeDisabled => Chrome.ButtonEdgeDisabled;
    /// <summary>Disabled text.</summary>
    public static uint TextDisabled => Chrome.TextDisabled;
    /// <summary>Armour-family gauge label.</summary>
    public static readonly uint Armour = Rgba(176, 210, 236, 255);
    /// <summary>Translucent white gauge track.</summary>
    public static readonly uint Track = Rgba(255, 255, 255, 28);

    /// <summary>How far <see cref="WindowWell"/> raises a window's fill toward opaque:
    /// 255 (default) makes it fully opaque, 0 leaves the requested alpha unchanged.</summary>
    public static byte WindowBacking { get; set; } = 255;

    /// <summary>A recessed well fill at the given alpha: a fixed dark blue under the
    /// default chrome, otherwise the panel colour darkened.</summary>
    public static uint Well(byte alpha) => Chrome == ThemeChrome.Default
        ? Rgba(3, 6, 12, alpha)
        : Shade(Chrome.Panel, 0.35f, alpha);

    /// <summary>A backing fill behind content: a fixed dark blue under the default
    /// chrome, otherwise the panel colour darkened.</summary>
    public static uint Backing(byte alpha = 235) => Chrome == ThemeChrome.Default
        ? Rgba(6, 10, 18, alpha)
        : Shade(Chrome.Panel, 0.66f, alpha);

    /// <summary>A window's <see cref="Well"/>, its alpha raised toward opaque by
    /// <see cref="WindowBacking"/>.</summary>
    public static uint WindowWell(byte alpha) =>
        Well((byte)(alpha + (255 - alpha) * WindowBacking / 255));

    /// <summary>A bar's empty track: fixed under the default chrome, otherwise the
    /// disabled button edge darkened.</summary>
    public static uint BarTrack => Chrome == ThemeChrome.Default
        ? Rgba(30, 40, 56, 255)
        : Shade(Chrome.ButtonEdgeDisabled, 0.75f, 255);

    /// <summary>Darkening overlay (black, alpha 150).</summary>
    public static readonly uint Scrim = Rgba(0, 0, 0, 150);
    /// <summary>Lighter darkening overlay (black, alpha 120).</summary>
    public static readonly uint ScrimLight = Rgba(0, 0, 0, 120);

    // ── Resource neutrals ──
    /// <summary>The research resource colour.</summary>
    public static readonly uint Research = Rgba(180, 140, 255, 255);

    // ── Colour-blind-safe re-skin channel ──
    /// <summary>The WHOLE-UI colour-blind switch. <c>true</c> re-skins every status
    /// role below through a colour-blind-safe palette.</summary>
    public static bool ColourBlind { get; set; }

    /// <summary><paramref name="colourBlind"/> under <see cref="ColourBlind"/>,
    /// otherwise <paramref name="normal"/>.</summary>
    public static uint Swap(uint normal, uint colourBlind) => ColourBlind ? colourBlind : normal;

    /// <summary>Shield columns. Sky blue under <see cref="ColourBlind"/>.</summary>
    public static uint Shield => ColourBlind ? Rgba(86, 180, 233, 255) : Rgba(70, 200, 245, 255);
    /// <summary>Hull condition tint. Bluish green under <see cref="ColourBlind"/>.</summary>
    public static uint Hull => ColourBlind ? Rgba(0, 170, 125, 255) : Rgba(120, 214, 170, 255);
    /// <summary>Fuel gauge colour. Yellow under <see cref="ColourBlind"/>.</summary>
    public static uint Fuel => ColourBlind ? Rgba(240, 228, 66, 255) : Rgba(236, 196, 100, 255);

    /// <summary>Friendly ship cues. Sky blue under <see cref="ColourBlind"/>.</summary>
    public static uint Friendly => ColourBlind ? Rgba(86, 180, 233, 255) : Rgba(80, 196, 255, 255);
    /// <summary>Hostile ship cues. Orange under <see cref="ColourBlind"/>.</summary>
    public static uint Hostile => ColourBlind ? Rgba(230, 110, 20, 255) : Rgba(240, 80, 70, 255);
    /// <summary>Neutral ship cues. Light grey under <see cref="ColourBlind"/>.</summary>
    public static uint Neutral => ColourBlind ? Rgba(225, 225, 225, 255) : Rgba(200, 206, 214, 255);
    /// <summary>Positive status. Bluish green under <see cref="ColourBlind"/>.</summary>
    public static uint Good => ColourBlind ? Rgba(0, 170, 125, 255) : Rgba(110, 220, 130, 255);

    /// <summary>Link legs whose destination is another machine. Bluish green under
    /// <see cref="ColourBlind"/>.</summary>
    public static uint Related => Swap(Rgba(120, 200, 150, 255), Rgba(0, 170, 125, 255));
    /// <summary>Machine line colour. Sky blue under <see cref="ColourBlind"/>.</summary>
    public static uint MachineLine => ColourBlind ? Rgba(86, 180, 233, 255) : Rgba(60, 150, 255, 255);
    /// <summary>Lifeform line colour. Bluish green under <see cref="ColourBlind"/>.</summary>
    public static uint LivingLine => Swap(Rgba(130, 205, 40, 255), Rgba(0, 158, 115, 255));
    /// <summary>Piracy classification tint. Reddish purple under <see cref="ColourBlind"/>.</summary>
    public static uint PiracyClass => Swap(Rgba(235, 60, 175, 255), Rgba(204, 121, 167, 255));
    /// <summary>Non-fatal warnings. Yellow under <see cref="ColourBlind"/>.</summary>
    public static uint Warning => ColourBlind ? Rgba(240, 228, 66, 255) : Rgba(240, 170, 60, 255);
    /// <summary>Hacking classification labels. Deep teal under <see cref="ColourBlind"/>.</summary>
    public static uint HackingClass => ColourBlind ? Rgba(0, 210, 230, 255) : Rgba(0, 228, 210, 255);

    // ── The pure blends ──

    /// <summary>Linear mix of two colours by <paramref name="k"/> (0 = all
    /// <paramref name="a"/>, 1 = all <paramref name="b"/>), alpha opaque.</summary>
    public static uint Mix(uint a, uint b, float k)
    {
        // Each channel is read at its bit offset, blended linearly and rounded to the nearest
        // byte. MathF.Round rounds halves to even: mixing Rgba(0, 0, 0) with Rgba(255, 255, 255)
        // at k = 0.5 gives 127.5 per channel, which rounds to 128. The alpha bytes of both inputs
        // are never read.
        byte Ch(int shift) => (byte)MathF.Round(((a >> shift) & 0xFF) * (1f - k)
            + ((b >> shift) & 0xFF) * k);
        // Only the red, green and blue offsets are mixed. Rgba's default alpha makes the result
        // opaque whatever alpha the inputs carry, so reapply alpha with WithAlpha afterwards when
        // a translucent mix is wanted.
        return Rgba(Ch(0), Ch(8), Ch(16));
    }

    /// <summary>The colour with its alpha scaled by <paramref name="factor"/> (<see cref="DrawList.WithAlpha"/>).</summary>
    public static uint WithAlpha(this uint colour, float factor) => DrawList.WithAlpha(colour, factor);

    /// <summary>Darken (<c>k</c> &lt; 1) a colour's RGB by scalar multiply
    /// (not a mix) at the given alpha; each channel rounds separately.</summary>
    public static uint Shade(uint colour, float k, byte alpha = 255) => Rgba(
        (byte)MathF.Round((colour & 0xFF) * k),
        (byte)MathF.Round(((colour >> 8) & 0xFF) * k),
        (byte)MathF.Round(((colour >> 16) & 0xFF) * k),
        alpha);
}
