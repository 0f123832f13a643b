using System.Globalization;
using System.Numerics;
using So.Assets;
using So.Client.Gfx;
using So.Contracts;

namespace So.Client;

/// <summary>
/// One craft's markings: who owns it (its people), its name, its hull number and its kill record, with
/// one marking style per decal slot.
/// </summary>
internal sealed class ShipMarkings
{
    // Cell advance for text slots, and for the kill-mark row.
    public const float TextAdvance = 0.62f;
    /// <summary>
    /// Kill marks sit closer than full cells. The tally form uses 0.8 instead (see Constants).
    /// </summary>
    public const float MarkAdvance = 0.9f;

    /// <summary>
    /// Default fade band in pixels of on-screen size. Markings are invisible below 40 and fully
    /// shown at 80.
    /// </summary>
    public const double FadeFromPixels = 40;
    public const double FadeFullPixels = 80;

    public string People { get; }
    public string Name { get; }
    public int Number { get; }
    public int Kills { get; }
    public int PlayerKills { get; }
    public int Seed { get; }

    private readonly MarkingStyle[] _styles;

    public ShipMarkings(string people, Func<string, string> worn, string name, int number,
        int kills, int playerKills, int seed)
    {
        People = people;
        Name = name;
        Number = number;
        Kills = kills;
        // Player kills never exceed total kills, and a negative total gives 0.
        PlayerKills = Math.Clamp(playerKills, 0, Math.Max(0, kills));
        Seed = seed;
        // One style per decal slot, indexed by the slot's position in DecalPlacer.Slots.
        _styles = DecalPlacer.Slots.Select(slot => MarkingStyles.For(people, slot, worn(slot))).ToArray();
    }

    /// <summary>A race team's markings for this name and hull, or null where no team matches.</summary>
    public static ShipMarkings? Racer(string name, string hull, int seed)
    {
        RaceTeam? team = RaceTeams.Of(name, hull);
        if (team == null) return null;
        return new ShipMarkings("sol", team.Style, team.Ship, team.Number, 0, 0, seed);
    }

    public MarkingStyle Style(string slot)
    {
        int slotIndex = Array.IndexOf(DecalPlacer.Slots, slot);
        // An unknown slot gives null, which Cells and Constants check before use.
        return slotIndex >= 0 ? _styles[slotIndex] : null!;
    }

    /// <summary>The cell indices to set on this slot's projection, in order.</summary>
    public int Cells(string slot, Span<byte> cells, out int playerCells)
    {
        playerCells = 0;
        MarkingStyle style = Style(slot);
        if (style == null) return 0;
        int n = 0;
        switch (slot)
        {
            case "nameplate":
                if (Name.Length == 0) return 0;
                // A lead mark is followed by a space before the name.
                if (style.Lead != MarkShape.Blank) { Put(cells, ref n, (byte)style.Lead); Put(cells, ref n, (byte)' '); }
                foreach (char ch in Name.ToUpperInvariant()) Put(cells, ref n, MarkingAtlas.CellOf(ch));
                return n;
            case "number":
            {
                string digits = HullNumbers.Format(style, Number);
                foreach (char ch in digits) Put(cells, ref n, MarkingAtlas.CellOf(ch));
                return n;
            }
            case "emblem":
                if (style.Pattern) return 0; // A pattern is not a row of cells: the emblem panel carries the mode.
                int count = style.VariantRepeats.Length != 0
                    ? style.VariantRepeats[Variant(style)] : style.Repeat;
                for (int i = 0; i < count; i++) Put(cells, ref n, (byte)style.Shape);
                return n;
            case "killmarks":
                (int own, int other, int? total) = KillTally.Marks(Kills, PlayerKills);
                // When the tally collapses to a count, it reads shape, 'x', digits. For example,
                // 37 kills might read shape x 3 7.
                if (total is int t)
                {
                    Put(cells, ref n, (byte)style.Shape);
                    Put(cells, ref n, (byte)'x');
                    foreach (char ch in t.ToString(CultureInfo.InvariantCulture)) Put(cells, ref n, (byte)ch);
                    return n;
                }
                // Player kills come first in their own shape, and playerCells tells the shader how
                // many lead the row.
                for (int i = 0; i < own; i++) Put(cells, ref n, (byte)style.PlayerShape);
                for (int i = 0; i < other; i++) Put(cells, ref n, (byte)style.Shape);
                playerCells = own;
                return n;
        }
        return 0;
    }

    /// <summary>
    /// Cells past the span's end are dropped, so text longer than the caller's buffer is cut.
    /// </summary>
    private static void Put(Span<byte> cells, ref int n, byte c) { if (n < cells.Length) cells[n++] = c; }

    public int Variant(MarkingStyle style) => style.Variants.Length > 0
        ? (int)(((uint)Seed * 2654435761u) >> 16) % style.Variants.Length : 0;

    /// <summary>Feature point lights: five to nine by seed plus one per kill, at most 24.</summary>
    public int Photophores => Math.Min(24, 5 + (int)((uint)Seed % 5u) + Kills);

    /// <summary>The decal constants for one projection, or null where the slot has no style, has faded
    /// out at this size, or has nothing to draw.</summary>
    public DecalConstants? Constants(DecalBox box, double pixels)
    {
        MarkingStyle style = Style(box.Slot);
        if (style == null) return null;
        float fade = Fade(pixels, style);
        if (fade <= 0) return null;
        Span<byte> cells = stackalloc byte[32];
        int count = Cells(box.Slot, cells, out int playerCells);
        bool badge = box.Slot == "emblem" && style.Pattern;
        // A pattern emblem draws with no cells. Any other empty slot draws nothing.
        if (count == 0 && !badge) return null;
        int variant = Variant(style);
        var ink = Linear(style.Variants.Length > 0 ? style.Variants[variant] : style.Ink)
            * (style.Mode == MarkMode.Glow ? style.Gain : 1f);
        // A style may declare ONE plate for every face, or one per variant.
        uint plateRgb = style.VariantPlates.Length > variant ? style.VariantPlates[variant]
            : (style.Plate ?? 0);
        // 0 means no plate is declared, 1 is a plate, and 2 is a text plate that always shows.
        int plate = style.Plate == null && style.VariantPlates.Length == 0 ? 0
            : style.IsText ? (style.AlwaysPlate ? 2 : 1) : 1;
        float advance = style.IsText ? TextAdvance
            : box.Slot == "killmarks" && count > 0 && cells[Math.Min(1, count - 1)] >= 32 ? 0.8f
            : box.Slot == "killmarks" ? MarkAdvance : 1f;
        var c = new DecalConstants
        {
            Origin = new Vector4(box.Centre, (float)style.Mode),
            AxisU = new Vector4(box.U, box.HalfU),
            AxisV = new Vector4(box.V, box.HalfV),
            AxisN = new Vector4(box.N, box.HalfN),
            Ink = new Vector4(ink, Math.Clamp(fade, 0f, 1f)),
            Plate = new Vector4(Linear(plateRgb), plate),
            Layout = new Vector4(Math.Max(count, 1), advance, style.Slant, badge ? 1 : 0),
            Extra = new Vector4(Seed % 997 + 0.5f, badge ? Photophores : 0, playerCells, 0),
            // The player's own kill marks: their own ink, or the main ink where none is set.
            PlayerInk = new Vector4(Linear(style.PlayerInk == 0 ? style.Ink : style.PlayerInk)
                * (style.Mode == MarkMode.Glow ? style.Gain : 1f), 0f),
        };
        // Only the cells actually written are copied.
        c.SetCells(cells[..count]);
        return c;
    }

    private static Vector3 Linear(uint rgb) => WeaponLooks.Linear(new Vector3(
        (rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f));

    /// <summary>The 40 to 80 pixel fade over which the markings resolve.</summary>
    public static float Fade(double pixels) => (float)Math.Clamp((pixels - FadeFromPixels) / FadeFromPixels, 0, 1);

    /// <summary>A slot's own fade: styles with their own cut (MarkingStyle.FadePixels) fade in over 40% of
    /// that size; the rest use the default fade.</summary>
    public static float Fade(double pixels, MarkingStyle style) => style.FadePixels > 0
        ? (float)Math.Clamp((pixels - style.FadePixels) / (style.FadePixels * 0.4), 0, 1)
        : Fade(pixels);
}
