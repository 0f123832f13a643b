using System.Collections.Concurrent;
using StbImageSharp;
using So.Assets;
using So.Client.Gfx;
using So.UI;

namespace So.Client;

/// <summary>
/// Illustrations decoded from the game's assets and handed to the UI as textures.
/// Decoded on a background task, read once and kept resident.
/// </summary>
internal static class ArtImages
{
    /// <summary>
    /// Key is kind + "/" + name; an Id of 0 or less records a miss, so a missing picture is not
    /// looked up every frame.
    /// </summary>
    static readonly Dictionary<string, (int Id, int Width, int Height)> Ids = new(StringComparer.Ordinal);
    /// <summary>
    /// Decodes in flight, by the same key.
    /// </summary>
    static readonly ConcurrentDictionary<string, Task<object?>> Loading = new(StringComparer.Ordinal);
    static UiRenderer? _ui;

    /// <summary>
    /// True decodes on the calling thread instead of a background task.
    /// </summary>
    public static bool Synchronous { get; set; }

    /// <summary>True turns pictures off: every request gets nothing.</summary>
    public static bool Disabled { get; set; }

    public const int PortraitPng = 256, PicturePng = 1024;
    public static readonly ConcurrentQueue<string> Problems = new();

    static void Problem(string line)
    {
        // Problems stop at 200 lines; later ones are only written to the error stream.
        if (Problems.Count < 200) Problems.Enqueue(line);
    }

    /// <summary>
    /// Counts successful uploads only, for keys starting with kind + "/".
    /// </summary>
    public static int Loaded(string kind) =>
        Ids.Count(kv => kv.Value.Id > 0 && kv.Key.StartsWith(kind + "/", StringComparison.Ordinal));

    public static void Attach(UiRenderer ui)
    {
        _ui = ui;
        // Ids belong to the previous renderer, so everything is looked up again on this one.
        Ids.Clear();
    }

    /// <summary>An already decoded RGBA picture, uploaded as is; 0 without a renderer.</summary>
    public static int Upload(int width, int height, byte[] rgba) => _ui?.AddImage(width, height, rgba) ?? 0;

    public static void Release(int id)
    {
        if (id > 0) _ui?.RemoveImage(id);
    }

    /// <summary>
    /// False once the renderer no longer holds the picture: the caller should forget it and reload.
    /// </summary>
    public static bool Held(int id) => id > 0 && _ui?.HasImage(id) == true;

    /// <summary>
    /// Drops the recorded misses so those pictures are looked up again.
    /// </summary>
    public static void ForgetMisses()
    {
        // Materialised first, so removing does not change the dictionary being enumerated.
        foreach (var k in Ids.Where(kv => kv.Value.Id <= 0).Select(kv => kv.Key).ToList())
            Ids.Remove(k);
    }

    /// <summary>
    /// The decoded picture for an asset, uploaded on first request, or nothing while it is loading
    /// (the caller draws its vector fallback and asks again next frame).
    /// </summary>
    public static (int Id, int Width, int Height) Texture(string kind, string name, int pngSize)
    {
        if (_ui == null || Disabled) return default;
        var key = kind + "/" + name;
        // A miss, or a hit the renderer still holds, returns at once; a hit the renderer dropped
        // falls through and is decoded again.
        if (Ids.TryGetValue(key, out var known) && (known.Id <= 0 || _ui.HasImage(known.Id))) return known;

        // In synchronous mode the task is already complete, so the upload below happens in the
        // same call.
        var task = Loading.GetOrAdd(key, _ => Synchronous
            ? Task.FromResult(Decode(kind, name, pngSize))
            : Task.Run(() => Decode(kind, name, pngSize)));
        // Still decoding: the caller gets nothing this frame.
        if (!task.IsCompleted) return default;
        // Removed before the upload, so a later reload after the renderer drops the image starts a
        // fresh decode.
        Loading.TryRemove(key, out _);
        try
        {
            // A null decode (not found or unreadable) falls to default, recorded as a miss.
            Ids[key] = task.Result switch
            {
                DdsFile d => (_ui.AddImage(d), d.Width, d.Height),
                ImageResult r => (_ui.AddImage(r.Width, r.Height, r.Data), r.Width, r.Height),
                _ => default
            };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Image {key} skipped: {ex.Message}");
            Problem($"image {key} could not be uploaded: {ex.Message}");
            Ids[key] = default; // remember the miss so the vector fallback stops asking
        }
        return Ids[key];
    }

    static object? Decode(string kind, string name, int pngSize)
    {
        try
        {
            var found = GameArt.Find(kind, name);
            if (found == null) return null;
            // DDS files go up as read; anything else is decoded to RGBA and shrunk against
            // pngSize.
            if (found.Dds) return DdsFile.Read(File.ReadAllBytes(found.Path));
            var raw = ImageResult.FromMemory(File.ReadAllBytes(found.Path), ColorComponents.RedGreenBlueAlpha);
            var (w, h, px) = ArtMaps.Shrink(raw.Width, raw.Height, raw.Data, pngSize);
            return new ImageResult { Width = w, Height = h, Data = px, Comp = ColorComponents.RedGreenBlueAlpha, SourceComp = raw.SourceComp };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Image {kind}/{name} unreadable: {ex.Message}");
            Problem($"image {kind}/{name} unreadable: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Paints a portrait or a picture over a frame, cover-fitted (cropped to keep its shape) and
    /// edged so a picture with its own black backdrop keeps a visible border.
    /// </summary>
    public static bool Cover(DrawList d, string kind, string? name, UiRect r, int pngSize, float radius = 0, uint tint = 0xFFFFFFFF)
    {
        // A null name or a frame under one pixel draws nothing and reports false.
        if (name == null || r.W < 1 || r.H < 1) return false;
        var (id, w, h) = Texture(kind, name, pngSize);
        if (id <= 0 || w <= 0 || h <= 0) return false;
        // Cover fit: a 1024x512 image (aspect 2) in a 100x100 box keeps half the width, u from
        // 0.25 to 0.75.
        float imgAspect = (float)w / h, box = r.W / r.H;
        float u0 = 0, v0 = 0, u1 = 1, v1 = 1;
        if (imgAspect > box)
        {
            float keep = box / imgAspect;
            u0 = (1 - keep) / 2; u1 = 1 - u0;
        }
        else
        {
            float keep = imgAspect / box;
            v0 = (1 - keep) / 2; v1 = 1 - v0;
        }
        d.Image(id, r, u0, v0, u1, v1, tint);
        d.RoundBorder(r, radius, 1, Theme.Rgba(90, 120, 150, 140));
        return true;
    }
}

/// <summary>
/// Opens sealed art packs, installed or fetched from a world, into a local cache once their keys
/// arrive. Every pack opens on its own worker thread; the main thread collects the ready folders.
/// </summary>
internal sealed class ArtPackStore
{
    readonly string _cache;
    readonly Dictionary<string, string> _packs = new(StringComparer.Ordinal);     // pack id -> sealed file
    /// <summary>
    /// Fetched copies by pack id, each with the tag of the world that sent it.
    /// </summary>
    readonly Dictionary<string, List<(string File, string Tag)>> _live = new(StringComparer.Ordinal);
    readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);      // pack id -> the key that opens it
    /// <summary>
    /// Keyed by cache folder name, so each copy is opened at most once per store.
    /// </summary>
    readonly HashSet<string> _started = new(StringComparer.Ordinal);              // cache folders already asked for
    readonly ConcurrentQueue<string> _opened = new();                             // ready folders, main thread drains
    readonly List<string> _ready = [];

    public ArtPackStore(string baseDir, string? cache = null)
    {
        var dir = Path.Combine(baseDir, "assets", "packs");
        if (Directory.Exists(dir))
            foreach (var file in Directory.GetFiles(dir, "*.sop"))
                _packs[Path.GetFileNameWithoutExtension(file)] = file;
        _cache = cache ?? DefaultCache;
    }

    public static string DefaultCache => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SomethingOnline", "art");

    /// <summary>Packs installed beside the program.</summary>
    public int Count => _packs.Count;

    /// <summary>The pack ids installed on disk.</summary>
    public IReadOnlyCollection<string> Installed => _packs.Keys;

    /// <summary>Folders the background openers have finished so far.</summary>
    public IReadOnlyList<string> Ready => _ready;

    /// <summary>Records a pack's key and opens the installed and fetched copies it unlocks.</summary>
    public void Accept(So.Contracts.ArtKey key)
    {
        // The key is kept so packs fetched later through AddPacks open at once.
        _keys[key.PackId] = key.Key;
        if (_packs.TryGetValue(key.PackId, out var file))
            Open(key.PackId, file, key.Key, key.PackId);
        if (_live.TryGetValue(key.PackId, out var fetched))
            foreach (var (f, tag) in fetched)
                Open(key.PackId, f, key.Key, key.PackId + "~" + tag);
    }

    public void AddPacks(string assetsDir, string tag)
    {
        var dir = Path.Combine(assetsDir, "packs");
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.GetFiles(dir, "*.sop"))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            // SameBytes reads both files only when their lengths match.
            if (_packs.TryGetValue(id, out var mine) && SameBytes(mine, file)) continue; // same as the installed copy
            var fetched = _live.TryGetValue(id, out var f) ? f : _live[id] = [];
            if (fetched.Any(x => x.Tag == tag)) continue; // the same world re-sent the same pack
            fetched.Add((file, tag));
            if (_keys.TryGetValue(id, out var key)) Open(id, file, key, id + "~" + tag);
        }
    }

    static bool SameBytes(string a, string b) =>
        new FileInfo(a).Length == new FileInfo(b).Length && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));

    void Open(string id, string file, byte[] bytes, string name)
    {
        // Add returns false for a folder already asked for.
        if (!_started.Add(name)) return;
        var folder = Path.Combine(_cache, name);
        Task.Run(() =>
        {
            try
            {
                var info = new FileInfo(file);
                // The stamp is the sealed file's length and write ticks, e.g. "2048:" then the
                // ticks; extraction is skipped while folder and matching stamp both exist.
                var stamp = info.Length + ":" + info.LastWriteTimeUtc.Ticks;
                var done = Path.Combine(_cache, name + ".stamp");
                if (!Directory.Exists(folder) || !File.Exists(done) || File.ReadAllText(done) != stamp)
                {
                    Directory.CreateDirectory(_cache);
                    // No stamp is written when the key fails, so the next start tries again.
                    if (!So.Sim.Content.ArtSeal.OpenTo(file, id, bytes, folder))
                    { Console.Error.WriteLine($"Art pack {id}: the key does not open it"); return; }
                    // Written only after a full open, so an interrupted extraction is redone.
                    File.WriteAllText(done, stamp);
                }
                // Reported even when the cache was already current.
                _opened.Enqueue(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Console.Error.WriteLine($"Art pack {id} could not be opened: {ex.Message}"); }
        });
    }

    /// <summary>The folders opened since the last call.</summary>
    public IReadOnlyList<string> TakeOpened()
    {
        if (_opened.IsEmpty) return Array.Empty<string>();
        var list = new List<string>();
        while (_opened.TryDequeue(out var f)) list.Add(f);
        // Ready accumulates every folder handed out so far.
        _ready.AddRange(list);
        return list;
    }

    /// <summary>
    /// Deletes cache folders and stamps nothing needs: a name without "~" stays while installed, a
    /// name with one stays while its suffix is a live serial.
    /// </summary>
    public static IReadOnlyList<string> Prune(string cache, IReadOnlyCollection<string> installed, IReadOnlyCollection<long> liveSerials)
    {
        bool Keep(string name)
        {
            var tilde = name.IndexOf('~');
            if (tilde < 0) return installed.Contains(name);
            // NumberStyles.None takes digits only: "ships~42" stays while 42 is live, "ships~x"
            // and "ships~-4" go.
            return long.TryParse(name[(tilde + 1)..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var s) && liveSerials.Contains(s);
        }
        var gone = new List<string>();
        if (!Directory.Exists(cache)) return gone;
        foreach (var folder in Directory.GetDirectories(cache))
        {
            if (Keep(Path.GetFileName(folder))) continue;
            // A folder that cannot be deleted stays and is left out of the list returned.
            try { Directory.Delete(folder, true); gone.Add(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Stamps follow the same rule, by their name without ".stamp".
        foreach (var stamp in Directory.GetFiles(cache, "*.stamp"))
        {
            if (Keep(Path.GetFileNameWithoutExtension(stamp))) continue;
            try { File.Delete(stamp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return gone;
    }
}
