using System;
using System.Linq;
using System.Numerics;
using So.Client.Gfx;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>
/// The frame and backdrop the pilot wears, as their server keys. Empty in
/// either slot is the stock look.
/// </summary>
internal readonly record struct ProfileLook(string? Frame, string? Background)
{
    /// <summary>
    /// Null and "" both count as unset in either slot.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(Frame) && string.IsNullOrEmpty(Background);

    /// <summary>
    /// What the pilot has chosen for the profile frame and backdrop.
    /// </summary>
    public static ProfileLook Own(OwnedSkins? skins) => new(
        Wanted(skins, "frame"), Wanted(skins, "portrait_bg"));

    /// <summary>
    /// Null skins give null. Only a profile choice in this slot with a non-empty item id counts,
    /// and the first such one wins.
    /// </summary>
    static string? Wanted(OwnedSkins? skins, string slot) =>
        skins?.Choices.FirstOrDefault(c => c.HullType == "profile"
            && c.Slot == slot && c.ItemId.Length > 0)?.AssetRef;

    /// <summary>One line carrying the portrait and the look, as
    /// portrait|frame|background; just the portrait when the look is empty.</summary>
    public static string Token(string? portrait, ProfileLook look) =>
        look.IsEmpty ? portrait ?? "" : $"{portrait}|{look.Frame}|{look.Background}";

    /// <summary>Back a <see cref="Token"/>; a line without one is a plain
    /// portrait.</summary>
    public static (string? Portrait, ProfileLook Look) FromToken(string token)
    {
        // Only exactly three parts read as a token. Anything else comes back whole as the
        // portrait. The portrait part is not passed through Empty, so an empty one returns as "",
        // not null.
        var p = token.Split('|');
        return p.Length == 3
            ? (p[0], new ProfileLook(Empty(p[1]), Empty(p[2])))
            : (token, None);
    }

    /// <summary>
    /// Token writes a null slot as nothing between the bars, so this turns it back into null.
    /// </summary>
    internal static string? Empty(string s) => s.Length == 0 ? null : s;

    public static readonly ProfileLook None = new(null, null);
}

/// <summary>
/// Paints a pilot's frame and backdrop as a box of rectangles, giving the
/// seamless pictures back their edges in place.
/// </summary>
internal static class ProfileFrames
{
    /// <summary>
    /// Null until Attach runs. Until then Picture always answers with no texture.
    /// </summary>
    static UiRenderer? _ui;
    /// <summary>Mat between frame and picture, as a share of the ring, so
    /// nothing sits flush against the border.</summary>
    public const float Mat = 0.10f;

    // The frame pictures decode once and stay; a missing file is remembered too.
    static readonly System.Collections.Generic.Dictionary<string, (int Texture, int Width, int Height)> Pictures = new(StringComparer.Ordinal);
    /// <summary>
    /// One pending decode per asset/slot key. It is removed once its result is taken.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, System.Threading.Tasks.Task<StbImageSharp.ImageResult?>> Loading = new(StringComparer.Ordinal);
    /// <summary>Where a look's art lies on disk. A null answer means it has
    /// no art there.</summary>
    public static System.Func<string, string?>? SkinFolder { get; set; }

    public static void Attach(UiRenderer ui)
    {
        _ui = ui;
        // A renderer handed in afresh owns fresh textures, so the pictures
        // drawn beneath may carry ids the new one has never seen.
        Pictures.Clear();
    }

    /// <summary>Where the picture sits inside its ring, so it never reaches
    /// the border.</summary>
    public static UiRect PortraitRect(ProfileLook look, UiRect r)
    {
        // With no backdrop there is no mat, and the picture fills the ring.
        if (string.IsNullOrEmpty(look.Background)) return r;
        // At least one pixel. For example, W = 80 gives 8 px each side, and the picture is 64
        // wide.
        var mat = MathF.Max(1f, MathF.Round(r.W * Mat));
        return new UiRect(r.X + mat, r.Y + mat, r.W - 2 * mat, r.H - 2 * mat);
    }

    /// <summary>Paints a look's picture, or a flat card where none is on
    /// disk. <paramref name="alpha"/> fades the whole thing, for screens
    /// that step aside.</summary>
    public static void DrawBackground(DrawList d, string? asset, UiRect r,
        float radius, float alpha = 1f)
    {
        // No asset draws nothing, not even the flat card.
        if (string.IsNullOrEmpty(asset)) return;
        // A backdrop the data describes wins over any picture on disk.
        if (ProfileLooks.Background(asset) is { } bg)
        {
            Background(d, bg, r, radius, alpha);
            return;
        }
        var art = Picture(asset, "portrait_bg");
        // Texture 0 covers both a decode still running and a missing file. The flat card shows
        // until the picture is uploaded.
        if (art.Texture > 0) d.Image(art.Texture, r, Fade(uint.MaxValue, alpha));
        else d.RoundRect(r, radius, Fade(Theme.Rgba(11, 18, 28, 230), alpha));
    }

    /// <summary>Paints the ring around a round picture: a picture on disk
    /// laid with a small bleed, since its artwork stops short of its own
    /// frame, or what the data says where there is none.</summary>
    public static void DrawFrame(DrawList d, string? asset, UiRect r, float scale, float alpha = 1f)
    {
        if (string.IsNullOrEmpty(asset)) return;
        // A data-described frame style wins over the shared art and over pictures on disk.
        if (ProfileLooks.Frame(asset) is { } style)
        {
            Frame(d, style, r, scale, alpha);
            return;
        }
        // Earned frames wear the shared art when it is on disk, else their
        // drawn style.
        if (ProfileLooks.EarnedFrame(asset) is { } earned)
        {
            // While the shared art is missing or still decoding, the drawn style stands in.
            if (!TastedArt(d, r, alpha)) Frame(d, earned, r, scale, alpha);
            return;
        }
        var art = Picture(asset, "frame");
        // Nothing is drawn while the picture decodes or when it is missing.
        if (art.Texture <= 0) return;
        // An 8% bleed on each side. For example, W = 100 gives 8 px, so the image is laid 116 px
        // wide.
        var bleed = MathF.Round(r.W * 0.08f);
        d.Image(art.Texture,
            new UiRect(r.X - bleed, r.Y - bleed, r.W + 2 * bleed, r.H + 2 * bleed),
            Fade(uint.MaxValue, alpha));
    }

    /// <summary>Banded from top to bottom, pattern drawn over it.</summary>
    static void Background(DrawList d, BackgroundStyle bg, UiRect r, float radius, float alpha)
    {
        // Clipped so the bands and patterns never spill past the box. Every path reaches PopClip.
        d.PushClip(r);
        const int steps = 12;
        for (var i = 0; i < steps; i++)
        {
            // t samples each band's middle, so the first band is 0.5/12 of the way from Top to
            // Bottom. Flooring the top and ceiling the bottom makes neighbours overlap rather than
            // leave rounding gaps.
            float t = (i + 0.5f) / steps, top = r.Y + r.H * i / steps, bottom = r.Y + r.H * (i + 1) / steps;
            d.Rect(new UiRect(r.X, MathF.Floor(top), r.W, MathF.Ceiling(bottom) - MathF.Floor(top)),
                Fade(Lerp(bg.Top, bg.Bottom, t), alpha));
        }
        // The pattern's lines use the ink at alpha 90.
        var line = Fade(Rgb(bg.Ink, 90), alpha);
        switch (bg.Pattern)
        {
            case BackgroundPattern.Grid:
                // Five lines each way cut the box into a 6 by 6 grid.
                for (var i = 1; i < 6; i++)
                {
                    d.Rect(new UiRect(r.X + r.W * i / 6, r.Y, 1, r.H), line);
                    d.Rect(new UiRect(r.X, r.Y + r.H * i / 6, r.W, 1), line);
                }
                break;
            case BackgroundPattern.Scanlines:
                // Lines are at least 3 px apart, however short the box.
                for (var y = r.Y + 1; y < r.Bottom; y += MathF.Max(3f, r.H / 16))
                    d.Rect(new UiRect(r.X, MathF.Round(y), r.W, 1), line);
                break;
            case BackgroundPattern.Stars:
                for (var i = 0; i < 14; i++)
                {
                    // A fixed seed per index keeps the stars in the same place on every paint.
                    var seed = (uint)(i * 2654435761u + 40503u);
                    float x = r.X + (seed % 997) / 997f * r.W;
                    float y = r.Y + ((seed / 997) % 991) / 991f * r.H;
                    // Sizes cycle through 1, 2 and 3 times W/48, never under 1 px. Alphas cycle
                    // through 110, 145, 180 and 215.
                    var size = MathF.Max(1f, r.W / 48f * (1 + i % 3));
                    d.Rect(new UiRect(MathF.Round(x), MathF.Round(y), size, size),
                        Fade(Rgb(bg.Ink, (byte)(110 + i % 4 * 35)), alpha));
                }
                break;
            case BackgroundPattern.Vignette:
            {
                // Three bands at bite, 2/3 bite and 1/3 bite stack their alpha-40 shade, so the
                // edge is darkest.
                var bite = MathF.Max(2f, r.W * 0.12f);
                for (var i = 0; i < 3; i++)
                {
                    var depth = bite * (3 - i) / 3;
                    var shade = Fade(Rgb(0, 40), alpha);
                    d.Rect(new UiRect(r.X, r.Y, r.W, depth), shade);
                    d.Rect(new UiRect(r.X, r.Bottom - depth, r.W, depth), shade);
                    d.Rect(new UiRect(r.X, r.Y + depth, depth, r.H - 2 * depth), shade);
                    d.Rect(new UiRect(r.Right - depth, r.Y + depth, depth, r.H - 2 * depth), shade);
                }
                break;
            }
        }
        d.PopClip();
    }

    static void Frame(DrawList d, FrameStyle f, UiRect r, float scale, float alpha)
    {
        // Never thinner than 1 px at any scale.
        var w = MathF.Max(1f, MathF.Round(f.Width * scale));
        var edge = Fade(Rgb(f.Edge, 255), alpha);
        var shade = Fade(Theme.Rgba(0, 0, 0, 200), alpha);
        switch (f.Shape)
        {
            // A shape with no case draws nothing.
            default: return;
            case FrameShape.Line: d.Border(r, w, edge); break;
            case FrameShape.Double:
                d.Border(r, w, edge);
                // The inner shadow ring is inset one width. The last edge ring is inset again and
                // drawn at 0.6 of the width.
                var inner = new UiRect(r.X + w, r.Y + w, r.W - 2 * w, r.H - 2 * w);
                d.Border(inner, w, shade);
                d.Border(new UiRect(inner.X + w, inner.Y + w, inner.W - 2 * w, inner.H - 2 * w),
                    MathF.Max(1f, w * 0.6f), edge);
                break;
            case FrameShape.Brackets:
            {
                // Each corner draws two arms 30% of the width long. Box turns negative extents
                // into positive rectangles.
                var arm = MathF.Round(r.W * 0.30f);
                foreach (var (cx, cy, dx, dy) in new[] {
                    (r.X, r.Y, 1, 1), (r.Right, r.Y, -1, 1),
                    (r.X, r.Bottom, 1, -1), (r.Right, r.Bottom, -1, -1) })
                {
                    d.Rect(Box(cx, cy, dx * arm, dy * w), edge);
                    d.Rect(Box(cx, cy, dx * w, dy * arm), edge);
                }
                break;
            }
            case FrameShape.Notched:
            {
                // Corners are cut 16% of the width. The triangles shade the cut-off corners, then
                // the outline is laid over them.
                var cut = MathF.Round(r.W * 0.16f);
                var ring = new Vector2[] { new(r.X + cut, r.Y), new(r.Right - cut, r.Y),
                    new(r.Right, r.Y + cut), new(r.Right, r.Bottom - cut),
                    new(r.Right - cut, r.Bottom), new(r.X + cut, r.Bottom),
                    new(r.X, r.Bottom - cut), new(r.X, r.Y + cut) };
                for (var i = 0; i < 4; i++)
                {
                    float cx, cy, dx, dy;
                    switch (i)
                    {
                        case 0: (cx, cy, dx, dy) = (r.X, r.Y, 1, 1); break;
                        case 1: (cx, cy, dx, dy) = (r.Right, r.Y, -1, 1); break;
                        case 2: (cx, cy, dx, dy) = (r.Right, r.Bottom, -1, -1); break;
                        default: (cx, cy, dx, dy) = (r.X, r.Bottom, 1, -1); break;
                    }
                    d.ConvexFill(new[] { new Vector2(cx, cy), new(cx + dx * cut, cy),
                        new(cx, cy + dy * cut) }, shade);
                }
                d.Polyline(ring, true, w, edge);
                break;
            }
            case FrameShape.Studded:
            {
                d.Border(r, w, edge);
                // Eight dots, at the corners and the edge midpoints, each at least 2 px in radius.
                var dot = MathF.Max(2f, MathF.Round(w * 1.8f));
                foreach (var (a, b) in new[] { (0f, 0f), (.5f, 0f), (1f, 0f), (0f, .5f), (1f, .5f),
                    (0f, 1f), (.5f, 1f), (1f, 1f) })
                    d.RoundRect(new UiRect(r.X + a * r.W - dot, r.Y + b * r.H - dot, dot * 2, dot * 2), dot, edge);
                break;
            }
            case FrameShape.Teeth:
            {
                d.Border(r, w, edge);
                const int n = 6;
                // Six teeth along the top and six along the bottom, each 9% of the height deep.
                var step = r.W / n;
                var depth = MathF.Round(r.H * 0.09f);
                for (var i = 0; i < n; i++)
                {
                    var x = r.X + i * step;
                    d.ConvexFill(new[] { new Vector2(x, r.Y), new(x + step, r.Y),
                        new(x + step / 2, r.Y + depth) }, edge);
                    d.ConvexFill(new[] { new Vector2(x, r.Bottom), new(x + step / 2, r.Bottom - depth),
                        new(x + step, r.Bottom) }, edge);
                }
                break;
            }
            case FrameShape.Drip:
                Drips(d, f, r, w, edge, alpha);
                break;
            case FrameShape.Etched:
                d.Border(r, w, edge);
                // A glow of 0 means there is no inner line.
                if (f.Glow != 0)
                {
                    var inset = new UiRect(r.X + 2 * w, r.Y + 2 * w, r.W - 4 * w, r.H - 4 * w);
                    d.Border(inset, MathF.Max(1f, w * 0.5f), Fade(Rgb(f.Glow, 200), alpha));
                }
                break;
        }
    }

    /// <summary>Drops hanging from the top edge, placed by a fixed hash so
    /// they stay put between paints.</summary>
    static void Drips(DrawList d, FrameStyle f, UiRect r, float w, uint edge, float alpha)
    {
        d.Border(r, w, edge);
        var glow = Fade(Rgb(f.Glow, 235), alpha);
        var shade = Fade(Rgb(f.Edge, 170), alpha);
        for (var i = 0; i < 7; i++)
        {
            // A fixed seed per index keeps each drip in place between paints.
            var seed = (uint)((i + 3) * 0x9E3779B1);
            // Kept within the border's inner edge, with 3 px spare so the drip stays inside.
            float x = MathF.Round(r.X + w + (seed % 1000) / 1000f * (r.W - 2 * w - 3));
            // Drips 0, 3 and 6 reach up to 0.49 of the height. The others reach up to 0.24.
            var length = r.H * (0.07f + ((seed >> 10) % 1000) / 1000f * (i % 3 == 0 ? 0.42f : 0.17f));
            var quill = MathF.Max(1.5f, r.W * (0.012f + ((seed >> 20) % 100) / 100f * 0.016f));
            d.Rect(new UiRect(x, r.Y + w, quill, length), edge);
            d.Rect(new UiRect(x + quill, r.Y + w, MathF.Max(1f, quill * 0.4f), length * 0.75f), shade);
            d.RoundRect(new UiRect(x - quill * 0.35f, r.Y + w + length - quill * 0.8f,
                quill * 1.7f, quill * 2.1f), quill * 0.85f, glow);
        }
        // The top bar is drawn last so it covers where the drips start.
        d.Rect(new UiRect(r.X, r.Y, r.W, MathF.Max(2f, w * 1.6f)), edge);
    }

    /// <summary>The art earned frames wear when it is present.</summary>
    public const string TastedArtFolder = "frame_portrait_tasted";

    /// <summary>
    /// False while the art decodes or is missing, so the caller draws the fallback style.
    /// </summary>
    static bool TastedArt(DrawList d, UiRect r, float alpha)
    {
        var art = Picture(TastedArtFolder, "frame");
        if (art.Texture <= 0) return false;
        var bleed = MathF.Round(r.W * 0.08f);
        d.Image(art.Texture,
            new UiRect(r.X - bleed, r.Y - bleed, r.W + 2 * bleed, r.H + 2 * bleed),
            Fade(uint.MaxValue, alpha));
        return true;
    }

    static UiRect Box(float x, float y, float dx, float dy) =>
        new(MathF.Min(x, x + dx), MathF.Min(y, y + dy), MathF.Abs(dx), MathF.Abs(dy));

    static (int Texture, int Width, int Height) Picture(string asset, string slot)
    {
        // The default has texture 0, which every caller reads as "draw the fallback".
        if (_ui is null || ArtImages.Disabled) return default;
        // Keyed by asset and slot, so one asset's frame and backdrop are cached apart.
        var key = asset + "/" + slot;
        if (Pictures.TryGetValue(key, out var hit))
        {
            // A cached miss (texture 0 or less) stays a miss until Attach clears the cache.
            if (hit.Texture <= 0 || _ui.HasImage(hit.Texture)) return hit;
            // The renderer was replaced since this one decoded: the id it
            // stored names whatever owns that slot now, so decode this one's.
        }
        var dir = SkinFolder?.Invoke(asset);
        // No folder is not cached, so it is asked again on the next paint.
        if (dir is null) return default;
        // Decoding runs off the paint. Only the upload happens here, on the caller's thread.
        if (!Loading.TryGetValue(key, out var task))
            Loading[key] = task = System.Threading.Tasks.Task.Run(() => Load(System.IO.Path.Combine(dir, ProfileLooks.PictureFile(slot))));
        // The card shows the fallback for every paint until the decode finishes.
        if (!task.IsCompleted) return default;
        Loading.Remove(key);
        try
        {
            // A load that threw something Load does not catch surfaces here through task.Result
            // and is handled by the catch below.
            hit = task.Result is { } img
                ? (_ui.AddImage(img.Width, img.Height, img.Data), img.Width, img.Height)
                : default;
        }
        catch (Exception ex)
        {
            // A failed upload must not throw out of a paint: the drawn look
            // stands in.
            Console.Error.WriteLine($"Profile picture {key} skipped: {ex.Message}");
            hit = default;
        }
        // Stored even when empty, so a missing or broken file is not read again.
        return Pictures[key] = hit;
    }

    static StbImageSharp.ImageResult? Load(string path)
    {
        try
        {
            // A missing file is quietly no picture.
            if (!System.IO.File.Exists(path)) return null;
            var img = StbImageSharp.ImageResult.FromMemory(System.IO.File.ReadAllBytes(path), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            // Bound the memory a skin picture takes.
            var (w, h, data) = So.Assets.ArtMaps.Shrink(img.Width, img.Height, img.Data, 256);
            // Reported as RGBA, since that is what was decoded and shrunk.
            return new StbImageSharp.ImageResult { Width = w, Height = h, Data = data,
                Comp = StbImageSharp.ColorComponents.RedGreenBlueAlpha, SourceComp = img.SourceComp };
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            Console.Error.WriteLine($"Profile picture {path} unreadable: {ex.Message}");
            return null;
        }
    }

    /// <summary>Colours are 0xRRGGBB.</summary>
    internal static uint Rgb(uint rgb, byte a) => Theme.Rgba(
        (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, a);

    static uint Lerp(uint a, uint b, float t, byte alpha = 255)
    {
        // Each channel is mixed on its own: t = 0 gives a, t = 1 gives b. The inputs' alpha bytes
        // are ignored.
        byte Mix(int shift) => (byte)MathF.Round(((a >> shift) & 255) * (1 - t) + ((b >> shift) & 255) * t);
        return Theme.Rgba(Mix(16), Mix(8), Mix(0), alpha);
    }

    static uint Fade(uint rgba, float alpha)
    {
        // Scales the alpha already there, clamped to 0 to 1. For example, 230 at 0.5 becomes 115.
        var a = (byte)MathF.Round((rgba >> 24) * Math.Clamp(alpha, 0f, 1f));
        // The colour bytes are kept and only the top byte is replaced.
        return (rgba & 0x00FFFFFF) | (uint)a << 24;
    }
}
