using System.Numerics;
using Vortice.Direct3D11;
using So.Client.Gfx;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>
/// Renders ship models onto off-screen stages for the UI: a target per key, reused while its size holds
/// and dropped once nobody has asked for it in a while.
/// </summary>
internal sealed class StageArt : IStageArt, IDisposable
{
    public StageArt(Renderer renderer, UiRenderer ui, Func<string, ShipModel> hullModel) { _renderer = renderer; _ui = ui; _hullModel = hullModel; }
    private readonly Renderer _renderer;
    private readonly UiRenderer _ui;
    private readonly Func<string, ShipModel> _hullModel;

    /// <summary>Builds the model for a fit, on the caller's behalf.</summary>
    public Func<Fit, ShipModel> PlanModels { get; init; }

    /// <summary>The model for a fit, if a factory was given.</summary>
    public ShipModel PlanModel(Fit fit) => PlanModels?.Invoke(fit);

    public ShipModel Flown { get; set; }

    /// <summary>Low detail: cards come from the silhouette impostor instead of a full render.</summary>
    public bool Low { get; set; }

    /// <summary>The clock handed to a picture's camera frame, so it answers in the same phase as the world does.</summary>
    public double Time { get; set; }

    private sealed class Slot
    {
        public required StageTarget Target;
        public required int Image;
        public long Used;
        public bool Baked;
    }
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);
    private long _frame;

    private Slot SlotFor(string key, int w, int h)
    {
        // Sizes are compared clamped to 16..2048, so a 4000-wide request matches a 2048-wide
        // target instead of counting as a new size.
        if (_slots.TryGetValue(key, out var slot) && slot.Target.Width == Math.Clamp(w, 16, 2048) && slot.Target.Height == Math.Clamp(h, 16, 2048))
        { slot.Used = _frame; return slot; }
        // A slot of another size is released before its key is reused, so its UI view and target
        // are not left behind.
        if (slot is not null) Drop(key, slot);
        var target = _renderer.CreateStageTarget(w, h);
        _slots[key] = slot = new Slot { Target = target, Image = _ui.AddView(target.View), Used = _frame };
        return slot;
    }

    private void Drop(string key, Slot slot)
    {
        // Queued renders for this slot are removed first, so Flush never draws into a target
        // disposed here.
        _queue.RemoveAll(q => q.Slot == slot);
        _ui.RemoveView(slot.Image);
        slot.Target.Dispose();
        _slots.Remove(key);
    }

    // The stage is cleared to the same near-black the game itself renders space against.
    private static readonly Vector4 Clear = new(0.006f, 0.008f, 0.013f, 1);

    /// <summary>Queue a model to be turned out at the given size and hand back the texture to draw.
    /// Zero when the size is too small.</summary>
    public int Picture(string key, ShipModel model, in Matrix4x4 world, SpaceCamera camera, int w, int h)
    {
        if (w < 16 || h < 16) return 0;
        var slot = SlotFor(key, w, h);
        var frame = camera.Frame(Time);
        frame.Star = Vector4.Zero;   // no sky at the origin of its own world: a direction through its own centre is garbage here, not space
        // Only the latest request per slot is kept; an earlier one this frame is replaced.
        _queue.RemoveAll(q => q.Slot == slot);
        _queue.Add((slot, model, world, frame));
        return slot.Image;
    }

    /// <summary>The target itself, for a screen that renders into it with its own camera.</summary>
    public (StageTarget target, int image) Canvas(string key, int w, int h) { var slot = SlotFor(key, w, h); return (slot.Target, slot.Image); }

    /// <summary>A clean hull picture: the hull alone, baked once per size. Keyed by hull id.</summary>
    public int Card(string hullId, int w, int h)
    {
        if (w < 16 || h < 16) return 0;
        var key = "card." + hullId;
        // Cards share the slot table under a "card." prefix, and a slot is reused as a card only
        // once Baked is set and the clamped size still matches.
        if (_slots.TryGetValue(key, out var existing) && existing.Baked
            && existing.Target.Width == Math.Clamp(w, 16, 2048) && existing.Target.Height == Math.Clamp(h, 16, 2048))
        { existing.Used = _frame; return existing.Image; }
        var model = _hullModel(hullId);
        if (model is null) return 0;
        // Low detail never makes a stage slot: it hands back the impostor image, or 0 while that
        // is not ready yet.
        if (Low) return Silhouette(model) is var s && s is { } ready ? ready.Item1 : 0;
        var (camera, world) = ShipStage.View(ShipStage.Bounds(model), -32, 58, 1, w, h);
        var image = Picture(key, model, world, camera, w, h);
        // Baked is set when the render is queued, not after Flush runs it. Picture has just put
        // this key in the table, so the indexer finds it.
        _slots[key].Baked = true;
        return image;
    }

    // Impostor silhouettes, one per model, with the texture and view once the renderer has baked them.
    private readonly Dictionary<ShipModel, (ImpostorCell Cell, int Image, ID3D11Texture2D Texture, ID3D11ShaderResourceView View)> _silhouettes = [];
    public (int Image, ImpostorCell Cell)? Silhouette(ShipModel model)
    {
        if (!_silhouettes.TryGetValue(model, out var entry))
        {
            if (_silhouettes.Count > 64) DropSilhouettes();   // one hull each, but refits grow it — never all resident at once
            // Image 0 with a null texture and view means the renderer has not yet handed the
            // impostor back.
            entry = (_renderer.RequestImpostor(model.Meshes), 0, null, null);
            _silhouettes[model] = entry;
        }
        // A null cell stays cached, so this model keeps returning null until the cache is cleared.
        if (entry.Cell is null) return null;
        // The view is registered with the UI only once, on the first call after the renderer
        // reports the image.
        if (entry.Image == 0 && _renderer.ImpostorImage(entry.Cell) is (var texture, var view))
        {
            entry = (entry.Cell, _ui.AddView(view), texture, view);
            _silhouettes[model] = entry;
        }
        return entry.Image == 0 ? null : (entry.Image, entry.Cell);
    }

    /// <summary>Run every queued render, then drop the stages nobody has asked for in a while.</summary>
    public void Flush()
    {
        // Slots stamp Used with the current count. A slot last asked for at 10 is dropped on the
        // flush that reaches 611.
        _frame++;
        foreach (var q in _queue) _renderer.RenderStage(q.Slot.Target, q.Frame, Clear, r =>
        {
            foreach (var mesh in q.Model.Meshes)
                if (mesh.MaterialName != "proxy")
                    r.Draw(mesh, q.World);                // proxies are layout stand-ins, not part of the picture
        });
        _queue.Clear();
        // Copied first, because Drop removes entries from the dictionary being walked.
        foreach (var (key, slot) in _slots.ToArray())
            if (_frame - slot.Used > 600) Drop(key, slot);
    }

    private void DropSilhouettes()
    {
        // Image 0 means the view was never registered with the UI.
        foreach (var (_, image, texture, view) in _silhouettes.Values)
        {
            if (image != 0) _ui.RemoveView(image);
            view?.Dispose();
            texture?.Dispose();
        }
        _silhouettes.Clear();
    }

    public void Dispose()
    {
        foreach (var (key, slot) in _slots.ToArray()) Drop(key, slot);
        DropSilhouettes();
    }

    // Each slot appears once, at its latest state.
    private readonly List<(Slot Slot, ShipModel Model, Matrix4x4 World, FrameConstants Frame)> _queue = [];
}
