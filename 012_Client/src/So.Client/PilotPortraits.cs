using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using So.Client.Gfx;
using So.UI;
using StbImageSharp;

namespace So.Client;

/// <summary>
/// Profile pictures are <b>small</b> images, served content-addressed and immutable from
/// the API origin (<c>/profile-pictures/&lt;sha256&gt;.png</c>). This is the client side
/// of that, kept deliberately apart from the world-art pipeline:
/// <list type="bullet">
///   <item>It runs only when a face is <i>shown</i> (admin review, a profile, a pilot card) —
///         never for the world, and <b>never while <see cref="ArtImages.Disabled"/></b>, so headless
///         runs and the snapshot tests stay network-free.</item>
///   <item>The hash comes off the server, is lowercase-hex (64 chars) and URL-bounded before
///         it reaches a URL, so it cannot smuggle a path or a scheme.</item>
///   <item>A face is drawn <b>inside</b> the frame (ADR 0068), with the player's background
///         behind it and the frame around it.</item>
///   <item>Failures cache too, so refreshing a card in a list does not hammer a broken
///         deployment — one attempt per <see cref="RetryAfter"/>, then the silhouette.</item>
/// </list>
/// The fetch and the decode run on the thread pool; <see cref="Attach"/> and the texture
/// creation happen on the UI thread, because that is where the device is.
/// </summary>
internal static class PilotPortraits
{
    /// <summary>Same ceiling as the server's <c>Avatar.MaxImageBytes</c>: a face on a card
    /// is tens of kilobytes, and anything bigger is not one of ours.</summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>The largest side, in pixels, of an image the client accepts.</summary>
    public const int MaxSide = 1024;

    /// <summary>A failed lookup is retried after this long at most. A <i>success</i> never
    /// is — a hash names one image for ever, so nothing about it can go stale.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(300);

    /// <summary>How many portraits stay uploaded at once; when the cache is full it is
    /// emptied and refilled, so the cache survives across screens within this cap.</summary>
    public const int MaxKept = 96;

    /// <summary>Up to <see cref="MaxKept"/> uploaded textures, all released together when the
    /// cap is reached. A failed upload is remembered as Id 0.</summary>
    private static readonly Dictionary<string, (int Id, int W, int H)> Ids = new(StringComparer.Ordinal);
    /// <summary>
    /// This holds one task per hash while a fetch is in flight. Later frames see the same task and
    /// draw nothing until it finishes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<ImageResult?>> Loading = new(StringComparer.Ordinal);
    /// <summary>
    /// This stores when each hash last failed. It is compared with RetryAfter before any new fetch.
    /// </summary>
    private static readonly Dictionary<string, DateTimeOffset> Failed = new(StringComparer.Ordinal);
    private static readonly Lazy<HttpClient> Http = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(10) });
    private static UiRenderer? _ui;

    /// <summary>The API origin — <b>null</b> means portraits are off and every face draws as a
    /// silhouette.</summary>
    public static Uri? Origin { get; set; }

    public static void Attach(UiRenderer ui)
    {
        _ui = ui;
        Ids.Clear();            // hashes are immutable; nothing to invalidate, and the ids
                                // above were indexes into a renderer that is gone now.
    }

    /// <summary>Where a portrait with this hash lives, or <b>null</b> when there is no origin.</summary>
    public static Uri? UrlOf(string hash)
    {
        // The hash must be exactly 64 characters of 0-9 or a-f. Uppercase hex, empty or null input
        // all give null.
        if (Origin is null || hash is null || hash.Length != 64 || !hash.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9'))
            return null;        // a lookup by name lands in the URL here, so it must be the hash alone
        return new Uri(Origin, "/profile-pictures/" + hash + ".png");
    }

    /// <summary>Draw a rounded portrait, or nothing when the hash is unknown. The caller owns
    /// the <i>fallback</i>, because "no face" is a different picture on a pilot card than on a
    /// ring of buddies, and a fallback that assumed either would be wrong for the other.</summary>
    public static void Draw(DrawList d, string? hash, UiRect r, float radius = 0, float alpha = 1) =>
        Draw(d, hash, ProfileLook.None, r, radius, alpha);

    /// <summary>A portrait <i>with its frame</i> (ADR 0068): the player's own background goes
    /// <i>behind</i> the head, the frame <i>around</i> it, and all of it is laid out inside
    /// <paramref name="r"/>. Every caller funnels through here, which is what makes the card,
    /// the leaderboard and the profile agree.</summary>
    public static void Draw(DrawList d, string? hash, ProfileLook look, UiRect r, float radius = 0, float alpha = 1)
    {
        if (r.W < 1 || r.H < 1)
            return;
        ProfileFrames.DrawBackground(d, look.Background, r, radius, alpha);
        UiRect face = ProfileFrames.PortraitRect(look, r);
        var (id, w, h) = Texture(hash);
        if (id > 0 && w > 0 && h > 0)
        {
            d.Image(id, face, Fade(0xFFFFFFFF, alpha));
            d.RoundBorder(face, radius, 1, Fade(Theme.Rgba(90, 120, 150, 140), alpha));
        }
        else
        {
            // The silhouette keeps its own panel (the old full-cell look) when there is no
            // portrait background to supply one, so a pilot with a frame but no face does not
            // lose the card behind it.
            Silhouette(d, face, radius, alpha, string.IsNullOrEmpty(look.Background));
        }
        // The frame line width follows the rect width with a 1 px minimum, so a 96 px rect gets a
        // 2 px frame.
        ProfileFrames.DrawFrame(d, look.Frame, r, MathF.Max(1, r.W / 48f), alpha);
    }

    /// <summary>
    /// Alpha is the top byte and only it is scaled; RGB stays as is. For example, alpha 0.5 on an
    /// alpha of 255 rounds to 128, and out-of-range alphas are clamped first.
    /// </summary>
    private static uint Fade(uint rgba, float alpha) =>
        (rgba & 0x00FFFFFFu) | ((uint)MathF.Round((rgba >> 24) * Math.Clamp(alpha, 0f, 1f)) << 24);

    /// <summary>The fallback head-and-shoulders silhouette, drawn <i>within</i> the rect it is
    /// given.</summary>
    public static void Silhouette(DrawList d, UiRect r, float radius = 0, float alpha = 1, bool card = true)
    {
        if (card)
            d.RoundRect(r, radius, Fade(Theme.Rgba(11, 18, 28, 230), alpha));
        uint body = Fade(Theme.Rgba(74, 93, 114, 255), alpha);
        float headW = r.W * 0.36f;
        d.RoundRect(new UiRect(r.X + (r.W - headW) / 2, r.Y + r.H * 0.18f, headW, headW), headW / 2, body);
        float shW = r.W * 0.70f;
        d.RoundRect(new UiRect(r.X + (r.W - shW) / 2, r.Y + r.H * 0.62f, shW, r.H * 0.38f), shW * 0.3f, body);
        d.RoundBorder(r, radius, 1, Fade(Theme.Rgba(90, 120, 150, 140), alpha));
    }

    private static (int Id, int W, int H) Texture(string? hash)
    {
        // With no renderer attached or art disabled there is no URL, so nothing below touches the
        // network.
        Uri? url = _ui is null || ArtImages.Disabled ? null : UrlOf(hash ?? "");
        if (url is null)
            return default;
        // A cached texture is used only if the current renderer still holds that id. A remembered
        // Id 0 short-circuits without checking.
        if (Ids.TryGetValue(hash!, out var cached) && (cached.Id <= 0 || _ui!.HasImage(cached.Id)))
            return cached;          // a known <i>failure</i> (Id 0) is remembered just the same

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Inside RetryAfter after a failure, no new fetch is started and the caller draws its
        // fallback.
        if (Failed.TryGetValue(hash!, out DateTimeOffset failedAt) && now - failedAt < RetryAfter)
            return default;

        var task = Loading.GetOrAdd(hash!, _ => Task.Run(() => FetchAsync(url, null, hash)));
        if (!task.IsCompleted)
            return default;
        // The finished task is removed before its result is judged, so a later retry starts a
        // fresh fetch.
        Loading.TryRemove(hash!, out _);
        // A faulted task and a null result both count as a failure and start the retry clock.
        if (!task.IsCompletedSuccessfully || task.Result is not { } image)
        {
            Failed[hash!] = now;
            return default;
        }
        Failed.Remove(hash!);
        // At the cap every texture is released and the map cleared before the new one is added, so
        // the 97th upload starts from an empty cache.
        if (Ids.Count >= MaxKept)
        {
            foreach (var (gid, _, _) in Ids.Values)
                _ui!.RemoveImage(gid);
            Ids.Clear();
        }
        try
        {
            cached = (_ui!.AddImage(image.Width, image.Height, image.Data), image.Width, image.Height);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Portrait skipped: " + e.Message);
            // A failed upload is stored as Id 0 and is not put in Failed, so it is not attempted
            // again while this entry stays in Ids.
            cached = default;
        }
        Ids[hash!] = cached;
        return cached;
    }

    /// <summary>Fetch and decode one face. Any failure — offline, a bad host, an oversized or
    /// mis-served body, an image that will not decode — is <b>null</b>, and a card falls back
    /// to its silhouette; the client is an optional enhancement (architecture.md, failure modes).</summary>
    internal static async Task<ImageResult?> FetchAsync(Uri url, HttpClient? http = null, string? sha256 = null)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("image/png"));
            using HttpResponseMessage resp = await (http ?? Http.Value).SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return null;
            if (!string.Equals(resp.Content.Headers.ContentType?.MediaType, "image/png", StringComparison.OrdinalIgnoreCase))
                return null;        // we only ever asked for a PNG; anything else is not coming back through here
            // Only a declared length is checked here. A response without Content-Length passes on
            // to the bounded read loop below.
            if (resp.Content.Headers.ContentLength is > MaxBytes)
                return null;
            await using Stream body = await resp.Content.ReadAsStreamAsync();
            // The buffer is one byte larger than MaxBytes, so a body with even one byte too many
            // fills past the limit and is rejected. The reads never run past the array.
            byte[] data = new byte[MaxBytes + 1];
            int length = 0, read;
            while ((read = await body.ReadAsync(data.AsMemory(length))) > 0)
                if ((length += read) > MaxBytes)
                    return null;
            if (length == 0)
                return null;
            Array.Resize(ref data, length);
            ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);     // throws on corrupt/unreadable
            // Both sides must be in 1..MaxSide. Anything larger decodes but is still dropped.
            return image.Width is > 0 and <= MaxSide && image.Height is > 0 and <= MaxSide ? image : null;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Portrait lookup failed: " + e.Message);
            return null;
        }
    }
}
