using System.Numerics;
using So.Assets;
using So.Client.Gfx;
using So.Sim;
using So.Sim.World;
using Vortice.Direct3D11;

namespace So.Client;

/// <summary>
/// The world of the system in view: its sky (the two pictures and tints the sky mixer picks,
/// the sky features, the nebula art behind them), its star, its planets and moons (each with
/// the variant and people's shaping it rolls, unless forced for a gallery) and its stations
/// (<see cref="Stations"/>). <see cref="SetSystem"/> switches systems; each frame
/// <see cref="Draw"/> then <see cref="DrawEffects"/> inside the renderer's frame.
/// </summary>
internal sealed class WorldScene : IDisposable
{
    /// <summary>The key light's scale: the directional light and the star share it.</summary>
    public const float LightScale = 1f;

    /// <summary>The star as the frame's key light: its place (the system's centre) and strength.</summary>
    public static Vector4 StarKeyLight { get; private set; } = new(0f, 0f, 0f, LightScale);

    /// <summary>Draws each nebula zone's claimed outline over its gas, for the edge captures.</summary>
    public static bool NebulaEdgeTest { get; set; }

    private NebulaLibrary? _nebulae;
    private GpuMesh? _sphere;

    public WorldScene(string baseDir, string? repoRoot)
    {
        RepoRoot = repoRoot;
        Stations = new StationVisuals(baseDir, repoRoot ?? baseDir);
    }

    public string? RepoRoot { get; }

    public StationVisuals Stations { get; }

    public SceneSystem System { get; private set; } = SceneSystem.Sol;

    public bool ShowStar { get; set; } = true;

    /// <summary>Loads sky art at once rather than in the background (captures and galleries).</summary>
    public bool SyncSky { get; set; }

    /// <summary>The simulation tick phenomena are posed at.</summary>
    public long SimTick { get; set; }

    /// <summary>A planet variant every body shows instead of its own roll; null rolls.</summary>
    public PlanetVariants.Pick? ForcedVariant { get; set; }

    /// <summary>A people's shaping every body shows instead of its own; null uses the system's.</summary>
    public PeopleWorlds.Pick? ForcedPeople { get; set; }

    public SkyMixer.SkyPick? SkyPick { get; private set; }

    public SkyFeatures.FeaturePick SkyFeaturePick { get; private set; } = SkyFeatures.FeaturePick.None;

    /// <summary>The depth layers chosen in the settings (0 off, 1 low, 2 full): how many sky features
    /// <see cref="SetSystem"/> places (<see cref="SkyFeatures.LimitFor"/>).</summary>
    public int DepthLayers { get; set; } = 2;

    /// <summary>A sky art file in the local art folders (assets_local), or null.</summary>
    public static string? FindLocalArt(string? repoRoot, string name)
    {
        if (repoRoot is null) return null;
        string local = Path.Combine(repoRoot, "assets_local");
        foreach (var folder in ArtMaps.ResolveSourceFolders(local, ArtMaps.Sky))
            foreach (var ext in new[] { ".dds", ".png", ".jpg" })
            {
                string path = Path.Combine(local, folder, name + ext);
                if (File.Exists(path)) return path;
            }
        return null;
    }

    /// <summary>The sky a system would show with the art on hand.</summary>
    public SkyMixer.SkyPick? SkyPickFor(SceneSystem system) => _nebulae is { } lib
        ? SkyMixer.PickFor(system, lib.Has)
        : SkyMixer.PickFor(system, name => FindLocalArt(RepoRoot, name) != null);

    public void SetSystem(Renderer renderer, SceneSystem system, string? theme = null)
    {
        System = system;
        Stations.PeoplePicks.Clear();
        var lib = _nebulae ??= new NebulaLibrary(renderer, RepoRoot ?? "");
        lib.Synchronous = SyncSky;
        var pick = SkyMixer.PickFor(system, lib.Has, theme);
        SkyPick = pick;
        var look = pick.ThemeInfo;
        renderer.Sky = SkyLook.Default with
        {
            TintA = pick.TintA,
            TintB = pick.TintB,
            NebulaStrength = SkyLook.Default.NebulaStrength * look.Strength,
            Seed = SkyMixer.U($"sky:{system.Id}") * 1000f,
            BandAngle = SkyMixer.U($"band:{system.Id}") * MathF.PI,
            BandStrength = SkyLook.Default.BandStrength * look.Band,
            StarDensity = SkyLook.Default.StarDensity * look.Density,
            PlateGain = pick.PlateGain,
        };
        SkyFeaturePick = SkyFeatures.Pick(system.Id, pick.Theme, SkyFeatures.HasBlackHole(system), lib.Has);
        SkyFeaturePick = SkyFeaturePick with { Placed = [.. SkyFeaturePick.Placed.Take(SkyFeatures.LimitFor(DepthLayers))] };
        lib.Request(pick.Files.Concat(SkyFeaturePick.Atlases));
        SyncNebula(renderer);
        StarKeyLight = new Vector4(0f, 0f, 0f, ShowStar ? LightScale * StarStrength(system.Star) : 0f);
    }

    /// <summary>Sky, star, planets and moons, then the stations, for a frame begun with
    /// <paramref name="camera"/>'s constants. <paramref name="overlay"/> is the map's
    /// overlay pass: the stations draw their sol scenery only without it.</summary>
    public void Draw(Renderer renderer, in SpaceCamera camera, IReadOnlyList<Body> bodies, double time, bool overlay = false)
    {
        _nebulae?.Pump();
        SyncNebula(renderer);
        var sphere = _sphere ??= ModelLoader.Sphere(renderer.Device, 1f, Vector3.One, segments: 48);
        if (ShowStar)
        {
            float r = (float)StarRadius(System.Star);
            sphere.BaseColor = StarColour(System.Star);
            if (renderer.InView(Vector3.Zero, r))
                renderer.Draw(sphere, Matrix4x4.CreateScale(r), emissive: StarColour(System.Star) * 4f);
        }
        foreach (var b in bodies)
        {
            if (b.Kind == BodyKind.Station) continue;
            var centre = new Vector3((float)b.Position.X, 0f, (float)-b.Position.Y);
            if (!renderer.InView(centre, (float)b.Radius)) continue;
            var body = System.Bodies.GetValueOrDefault(b.Id);
            var cls = body?.Class ?? default;
            var variant = ForcedVariant ?? PlanetVariants.For(System.Id, b.Id, cls, b.Kind, body?.Rings ?? false);
            var people = ForcedPeople ?? Stations.PeoplePicks.GetValueOrDefault(b.Id);
            sphere.BaseColor = Surface(cls) * (people.Any && people.Fallen ? 0.5f : 1f);
            renderer.Draw(sphere, Matrix4x4.CreateScale((float)b.Radius) * Matrix4x4.CreateTranslation(centre),
                emissive: variant.Any ? Surface(cls) * 0.05f * variant.Intensity : null);
        }
        Stations.Draw(renderer, System, bodies, !overlay && System.Id == 0);
    }

    /// <summary>The effects pass: the star's glow, the stations' lights and tethers and, with
    /// <paramref name="overlay"/>, each planet's orbit round the star.</summary>
    public void DrawEffects(Renderer renderer, double time, bool overlay = false, IReadOnlyList<Body>? bodies = null)
    {
        if (ShowStar)
        {
            float r = (float)StarRadius(System.Star);
            renderer.Fx.Sprite(Vector3.Zero, r * 2.5f, new Vector4(StarColour(System.Star), 0.6f));
        }
        Stations.DrawEffects(renderer, time);
        if (!overlay || bodies is null) return;
        foreach (var b in bodies)
        {
            if (b.Kind != BodyKind.Planet) continue;
            float orbit = (float)b.Position.Length;
            const int Segments = 96;
            for (int i = 0; i < Segments; i++)
            {
                float a0 = MathF.Tau * i / Segments, a1 = MathF.Tau * (i + 1) / Segments;
                renderer.Fx.Streak(new Vector3(MathF.Cos(a0) * orbit, 0f, -MathF.Sin(a0) * orbit),
                    new Vector3(MathF.Cos(a1) * orbit, 0f, -MathF.Sin(a1) * orbit), orbit * 0.0015f, orbit * 0.0015f,
                    new Vector4(0.4f, 0.55f, 0.8f, 0.25f), new Vector4(0.4f, 0.55f, 0.8f, 0.25f));
            }
        }
    }

    /// <summary>A body's centre on screen and its radius there, or null when it is behind
    /// the camera or the camera is inside it.</summary>
    public (Vector2 Centre, float Radius)? ProjectOverlay(in SpaceCamera camera, Body b)
    {
        var centre = new Vector3((float)b.Position.X, 0f, (float)-b.Position.Y);
        return camera.Project(centre) is { } at && camera.SphereRadiusPx(centre, (float)b.Radius) is { } r
            ? (at, r) : null;
    }

    public void Dispose()
    {
        _sphere?.Dispose();
        Stations.Dispose();
    }

    private void SyncNebula(Renderer renderer)
    {
        if (_nebulae is not { } lib || SkyPick is not { } pick) return;
        renderer.SetNebula(pick.A is null ? null : lib.Get(pick.A), pick.B is null ? null : lib.Get(pick.B));
        var atlases = SkyFeatures.Atlases.Select(lib.Get).ToArray();
        renderer.SetSkyFeatures(SkyFeatures.Pack(SkyFeaturePick), atlases.Any(a => a != null) ? atlases! : null);
    }

    // The surface colour of a class, by its picture group.
    private static Vector3 Surface(PlanetClass cls) => GameArt.WorldGroup(cls) switch
    {
        "rocky" => new(0.45f, 0.40f, 0.36f),
        "desert" => new(0.80f, 0.62f, 0.38f),
        "icy" => new(0.80f, 0.88f, 0.95f),
        "wet" => new(0.22f, 0.42f, 0.70f),
        "deck" => new(0.35f, 0.60f, 0.32f),
        "lava" => new(0.55f, 0.20f, 0.08f),
        "giant" => new(0.78f, 0.66f, 0.50f),
        _ => new(0.55f, 0.55f, 0.55f),
    };

    private static Vector3 StarColour(StarClass star) => star switch
    {
        StarClass.O or StarClass.B => new(0.62f, 0.72f, 1.0f),
        StarClass.A or StarClass.F => new(0.92f, 0.93f, 1.0f),
        StarClass.G => new(1.0f, 0.93f, 0.78f),
        StarClass.K => new(1.0f, 0.78f, 0.52f),
        StarClass.M => new(1.0f, 0.56f, 0.36f),
        StarClass.BlackHole => Vector3.Zero,
        _ => new(1.0f, 0.9f, 0.8f),
    };

    private static float StarStrength(StarClass star) => star switch
    {
        StarClass.O or StarClass.B => 1.4f,
        StarClass.M => 0.7f,
        StarClass.BlackHole => 0f,
        _ => 1f,
    };

    private static double StarRadius(StarClass star) => star switch
    {
        StarClass.O or StarClass.B => 3200,
        StarClass.M => 1400,
        StarClass.BlackHole => 600,
        _ => 2200,
    };
}
