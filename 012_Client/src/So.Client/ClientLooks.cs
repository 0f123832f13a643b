using So.Client.Gfx;
using So.Contracts;
using So.UI;
using Vortice.Direct3D11;

namespace So.Client;

/// <summary>
/// How the client turns what it knows into looks: the chrome a worn hud
/// theme gives, the sky a backdrop style becomes, the hangar backdrop an
/// asset shows.
/// </summary>
internal static class ClientLooks
{
    /// <summary>A public theme's panel as the drawing kit reads it (<see cref="ThemeChrome"/>).</summary>
    public static ThemeChrome Chrome(HudTheme t) => new(
        ThemeChrome.FromRgba(t.Panel), ThemeChrome.FromRgba(t.PanelEdge), ThemeChrome.FromRgba(t.Accent),
        ThemeChrome.FromRgba(t.Button), ThemeChrome.FromRgba(t.ButtonHover), ThemeChrome.FromRgba(t.ButtonDown),
        ThemeChrome.FromRgba(t.ButtonEdge), ThemeChrome.FromRgba(t.ButtonDisabled), ThemeChrome.FromRgba(t.ButtonEdgeDisabled),
        ThemeChrome.FromRgba(t.TextDim), ThemeChrome.FromRgba(t.TextDisabled));

    /// <summary>
    /// What the pilot wears on a target slot: the asset of the owned skin
    /// chosen there, or null where nothing is worn.
    /// </summary>
    public static string? Worn(OwnedSkins? skins, string target, string slot)
    {
        if (skins is null) return null;
        // The first choice for this hull type and slot wins. The slot is normalised before
        // comparing, and a choice with an empty item id is passed over.
        var c = skins.Choices.FirstOrDefault(c =>
            c.HullType == target && StoreSlots.Normal(c.Slot) == slot && c.ItemId != "");
        return c?.AssetRef;
    }

    /// <summary>The chrome the pilot's worn hud theme asks for.</summary>
    public static ThemeChrome ThemeFor(OwnedSkins? skins)
    {
        var theme = HudThemes.Find(Worn(skins, "hud", "hud"));
        // With no worn theme, or a name HudThemes cannot find, the default chrome is used.
        return theme is null ? ThemeChrome.Default : Chrome(theme);
    }

    /// <summary>A public backdrop's numbers as the pure backdrop's sky reads them.</summary>
    public static SkyLook Sky(BackdropStyle b)
    {
        // Unpacks 0xRRGGBB into 0..1 channels: 0xFF8000 gives (1, about 0.502, 0).
        static System.Numerics.Vector3 V(uint rgb) => new(
            (rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        // Starts from the default sky so fields not set here keep their defaults; the haze alpha
        // carries its strength.
        return SkyLook.Default with
        {
            TintA = V(b.TintA), TintB = V(b.TintB),
            NebulaStrength = b.Nebula, BandStrength = b.Band, StarDensity = b.Stars, Seed = b.Seed,
            Haze = new System.Numerics.Vector4(V(b.Haze), b.HazeStrength),
        };
    }

    /// <summary>
    /// The picture name a catalogue key becomes: dots to underscores.
    /// </summary>
    public static string PictureName(string id) => id.Replace('.', '_');

    /// <summary>
    /// The hangar's worn backdrop: a catalogue look's sky, with its picture
    /// from the backdrops art where there is one; for an asset the
    /// catalogue has no look for, the skin folder's backdrop picture.
    /// </summary>
    public static HangarBackdrop? Backdrop(string asset, Renderer? renderer = null)
    {
        if (string.IsNullOrEmpty(asset)) return null;
        var entry = ProfileLooks.Backdrop(asset);
        var look = entry is null ? null : Sky(entry);
        ID3D11ShaderResourceView? picture = null;
        // Without a renderer, or with art images disabled, no picture loads and only a catalogue
        // look can produce a backdrop.
        if (renderer is not null && !ArtImages.Disabled)
        {
            try
            {
                // The backdrops art is tried only for assets with a catalogue look, and the skin
                // folder only for those without.
                if (look is not null && GameArt.Find("backdrops", PictureName(asset)) is { } a)
                    picture = a.Dds ? renderer.Textures.FromDds(a.Path) : renderer.Textures.FromFile(a.Path);
                else if (look is null && ProfileFrames.SkinFolder?.Invoke(asset) is { } folder)
                {
                    var file = Path.Combine(folder, ProfileLooks.PictureFile("backdrop"));
                    if (File.Exists(file)) picture = renderer.Textures.FromFile(file);
                }
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException or FormatException)
            {
                // Only these exception types fall back to the sky; any other still propagates.
                Console.Error.WriteLine($"Backdrop {asset}: picture unreadable ({e.Message}); its sky shows.");
            }
        }
        // Either a sky or a picture alone is enough; null only when both are missing.
        return look is null && picture is null ? null : new HangarBackdrop(look, picture);
    }
}
