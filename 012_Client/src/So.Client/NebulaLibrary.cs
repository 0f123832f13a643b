using StbImageSharp;

namespace So.Client;

internal sealed class NebulaLibrary
{
    private readonly So.Client.Gfx.Renderer _renderer;
    private readonly string _repoRoot;
    private readonly int _capacity;
    private long _tick;
    private readonly Dictionary<string, bool> _exists = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Vortice.Direct3D11.ID3D11ShaderResourceView View, long Used)> _resident = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pending = new(StringComparer.Ordinal);
    private readonly HashSet<string> _failed = new(StringComparer.Ordinal);
    private readonly HashSet<string> _wanted = new(StringComparer.Ordinal);
    private readonly System.Collections.Concurrent.ConcurrentQueue<(string Name, Loaded Loaded)> _decoded = new();
    private readonly HashSet<string> _pinned = new(StringComparer.Ordinal);

    public NebulaLibrary(So.Client.Gfx.Renderer renderer, string repoRoot, int capacity = 6)
    { _renderer = renderer; _repoRoot = repoRoot; _capacity = capacity; }

    // Tests decode inline — a background task would cross the test's frame boundary.
    public bool Synchronous { get; set; }
    public int Resident => _resident.Count;

    /// <summary>
    /// Prefixes the texture cache key so that Evict removes only this library's views.
    /// </summary>
    private static string Key(string name) => "nebula:" + name;

    public bool Has(string name)
    {
        // Existence is looked up on disk once per name and cached for the life of the library.
        if (!_exists.TryGetValue(name, out bool yes))
            _exists[name] = yes = Find(name) is not null;
        return yes && !_failed.Contains(name);
    }

    // Resolves the art file: game art first, then local art.
    private ArtFile? Find(string name)
    {
        ArtFile? art = GameArt.Find("sky", name, GameArt.AssetRoot, _repoRoot);
        if (art is null)
        {
            string? path = WorldScene.FindLocalArt(_repoRoot, name);
            if (path is null) return null;
            art = new ArtFile(path, false);
        }
        return art;
    }

    // Resident view of a nebula, or null — callers draw around what has uploaded.
    public Vortice.Direct3D11.ID3D11ShaderResourceView? Get(string name)
    {
        if (name is null || !_resident.TryGetValue(name, out var r)) return null;
        // Reading bumps the LRU stamp, so nebulae that are drawn outlive idle ones.
        _resident[name] = (r.View, ++_tick);
        return r.View;
    }

    // Pinned nebulae load once and are never LRU-evicted.
    public void RequestPinned(IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            // Pinning is one-shot. A name already pinned or resident is not loaded again.
            if (!Has(name) || !_pinned.Add(name) || _resident.ContainsKey(name)) continue;
            if (Synchronous) Upload(name, Decode(name));
            else if (_pending.Add(name)) Task.Run(() => _decoded.Enqueue((name, Decode(name))));
        }
    }

    public void Request(IEnumerable<string> names)
    {
        // Each call replaces the wanted set rather than adding to it, so names left out become
        // evictable.
        _wanted.Clear();
        foreach (string name in names)
        {
            if (!Has(name)) continue;
            _wanted.Add(name);
            // A drawn cube must stay resident — never LRU-evicted while wanted.
            if (_resident.TryGetValue(name, out var r))
                _resident[name] = (r.View, ++_tick);
            else if (Synchronous) Upload(name, Decode(name));
            else if (_pending.Add(name)) Task.Run(() => _decoded.Enqueue((name, Decode(name))));
        }
        Trim();
    }

    // A zone that wants no sky is ready with nothing resident.
    public bool Ready(IEnumerable<string> names)
        => names.All(n => _resident.ContainsKey(n) || !Has(n));

    public void Pump(int maxUploads = 1)
    {
        while (maxUploads > 0 && _decoded.TryDequeue(out var item))
        {
            // Cleared before the wanted check so that a later Request can queue the name again.
            _pending.Remove(item.Name);
            // A decode that finishes after its name left the wanted set is dropped without
            // uploading. It does not use up the upload budget.
            if (!_wanted.Contains(item.Name) && !_pinned.Contains(item.Name)) continue;
            Upload(item.Name, item.Loaded);
            maxUploads--;
        }
    }

    private sealed record Loaded(ImageResult? Image, So.Assets.DdsFile? Dds);

    // Background-safe: resolve and decode only. GPU work stays on the render side.
    private Loaded? Decode(string name)
    {
        try
        {
            ArtFile? art = Find(name);
            if (art is null) return null;
            byte[] raw = File.ReadAllBytes(art.Path);
            if (art.Dds)
            {
                So.Assets.DdsFile d = So.Assets.DdsFile.Read(raw);
                // Cube maps are block-granular: a face whose size is not a
                // multiple of 4px has no whole block grid, so it is not a
                // skybox. Decline it as a load failure.
                return d.Width % 4 != 0 || d.Height % 4 != 0 ? null : new Loaded(null, d);
            }
            return new Loaded(ImageResult.FromMemory(raw, ColorComponents.RedGreenBlueAlpha), null);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException)
        { return null; }
    }

    private void Upload(string name, Loaded? loaded)
    {
        // A failed decode is recorded once and never retried. From then on Has reports false, so
        // Request skips the name and Ready treats it as done.
        if (loaded is null) { _failed.Add(name); return; }
        Vortice.Direct3D11.ID3D11ShaderResourceView view;
        if (loaded.Dds is { } d)
            view = _renderer.Textures.FromDdsData(Key(name), d);
        else
        {
            ImageResult image = loaded.Image!;
            view = _renderer.Textures.FromPixels(Key(name), image.Width, image.Height, image.Data, srgb: true);
        }
        _resident[name] = (view, ++_tick);
        Trim();
    }

    // Wanted and pinned entries stay; only idle residents are LRU-evicted.
    private void Trim()
    {
        // Pinned entries are left out of the count, and the limit grows to the wanted count. With
        // capacity 6 and 8 wanted names, up to 8 unpinned views stay resident.
        while (_resident.Count(kv => !_pinned.Contains(kv.Key))
               > Math.Max(_capacity, _wanted.Count))
        {
            string? victim = _resident.Where(kv => !_wanted.Contains(kv.Key) && !_pinned.Contains(kv.Key))
                                      .OrderBy(kv => kv.Value.Used).Select(kv => kv.Key).FirstOrDefault();
            // Every unpinned resident is wanted, so nothing can be evicted. Stopping here keeps
            // the loop from spinning.
            if (victim is null) break;
            _resident.Remove(victim);
            _renderer.Textures.Evict(Key(victim));
        }
    }
}
