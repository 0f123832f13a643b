/*
 * Draws asteroids, their collapse pieces, loose chips, and the mining and scoop beams with
 * Direct3D 11. The constructor compiles the asteroid shader while textures load on a worker task,
 * then fills per-archetype and per-mineral texture tables. Rock and chip meshes are uploaded
 * lazily and cached by mineral and shape. Each mesh draw sits between BeginPass, which saves the
 * bound shaders and binds this class's pipeline, and EndPass, which restores them. DrawOne packs
 * one rock's look into a constant buffer and issues the indexed draw. The beams go through the
 * renderer's own Draw instead, using a box and a sphere mesh.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using So.Assets.Procedural;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
namespace So.Client.Mining;
/// <summary>
/// Draws the world's rocks as their own three-dimensional bodies: irregular, spinning, mottled
/// with ore wherever there is ore, and showing their collapse as they are taken apart. Also draws
/// the pieces they break into and the beams that mine them.
/// </summary>
internal sealed class AsteroidRenderer : IDisposable
{
    readonly ID3D11Device _device;
    readonly ID3D11VertexShader _vs;
    readonly ID3D11PixelShader _ps;
    readonly ID3D11InputLayout _layout;
    readonly ID3D11Buffer _cb;
    /// <summary>
    /// Uploaded level-of-detail meshes per rock model, keyed by mineral * 24 + shape.
    /// </summary>
    readonly Dictionary<int, GpuMesh[]> _rocks = new();
    /// <summary>
    /// One uploaded chip mesh per mineral and variant, keyed by mineral * 4 + (variant &amp; 3).
    /// </summary>
    readonly Dictionary<int, GpuMesh> _chips = new();
    /// <summary>
    /// Indexed by RockArchetype; slots the constructor does not load share the base texture.
    /// </summary>
    readonly AsteroidTexture?[] _rockTextures = new AsteroidTexture?[12];
    /// <summary>
    /// Indexed by RockMineral; used when an ore has no texture of its own in _oreOwn.
    /// </summary>
    readonly AsteroidTexture?[] _oreTextures = new AsteroidTexture?[4];
    readonly Dictionary<OreType, AsteroidTexture> _oreOwn = new();
    readonly AsteroidTexture? _veinTexture;
    readonly GpuMesh _beamCore, _glow;
    readonly int _stride;
    /// <summary>
    /// Compiled bytecode shared by every instance, so the HLSL is compiled at most once per process
    /// once set.
    /// </summary>
    static (byte[] Vs, byte[] Ps)? _compiled;
    public string Source { get; }
    /// <summary>Set by the client: which shape a rock is, and which host it sits in.</summary>
    internal System.Func<uint, (int Shape, int HostCode)>? Pick { get; set; }
    public AsteroidRenderer(Renderer renderer, string shaderDir, string repoRoot)
    {
        // Byte size of one AsteroidVertex, used as the vertex-buffer stride in DrawOne.
        _stride = Marshal.SizeOf<AsteroidVertex>();
        // Read the textures off disk while the shaders compile.
        var prefetch = Task.Run(() =>
        {
            // Every file name handed to AsteroidTextures.Load below, so the prefetch covers them
            // all.
            var keyed = new List<string>
            {
                "rock_base", "asteroid_rock", "rock_cratered", "rock_smooth",
                "iron", "asteroid_metal", "nickel_iron", "copper", "asteroid_crystal",
                "water_ice", "asteroid_ice", "mineral_veins",
            };
            keyed.AddRange(GameArt.OreTextures.Where(o => o.Ore != null).Select(o => o.File));
            AsteroidTextures.Prefetch(repoRoot, keyed.ToArray());
        });
        _device = renderer.Device;
        var (vs, ps) = CompiledShaders(shaderDir);
        _vs = _device.CreateVertexShader(vs);
        _ps = _device.CreatePixelShader(ps);
        // Offsets follow the vertex layout: position at 0, normal at 12, and a four-float texcoord
        // at 24.
        _layout = _device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
            new InputElementDescription("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32B32A32_Float, 24, 0),
        }, vs);
        _cb = _device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<RockConstants>(), BindFlags.ConstantBuffer));
        AsteroidLibrary.Warm();
        // Texture loading must wait until the prefetch has finished reading the files.
        prefetch.Wait();
        // The base texture is given both names; archetypes without a texture of their own fall
        // back to it.
        var baseTexture = AsteroidTextures.Load(renderer, repoRoot, 0.085f, new[] { "rock_base", "asteroid_rock" });
        _rockTextures[(int)RockArchetype.Cratered] = AsteroidTextures.Load(renderer, repoRoot, 0.085f, new[] { "rock_cratered" }) ?? baseTexture;
        _rockTextures[(int)RockArchetype.Smooth]   = AsteroidTextures.Load(renderer, repoRoot, 0.085f, new[] { "rock_smooth" }) ?? baseTexture;
        _rockTextures[(int)RockArchetype.Angular] = baseTexture;
        _rockTextures[(int)RockArchetype.ContactBinary]      = baseTexture;
        // Slots 4 to 11 are filled here: Trilobe and DrusCrust take slot 0's texture, every other
        // slot takes the base texture.
        for (int i = 4; i < _rockTextures.Length; i++)
            _rockTextures[i] = ((RockArchetype)i) is RockArchetype.Trilobe or RockArchetype.DrusCrust ? _rockTextures[0] : baseTexture;
        _oreTextures[(int)RockMineral.Iron] = AsteroidTextures.Load(renderer, repoRoot, 0.22f, new[] { "iron", "asteroid_metal" });
        _oreTextures[(int)RockMineral.NickelIron] = AsteroidTextures.Load(renderer, repoRoot, 0.38f, new[] { "nickel_iron", "asteroid_metal" });
        _oreTextures[(int)RockMineral.Copper] = AsteroidTextures.Load(renderer, repoRoot, 0.16f, new[] { "copper", "asteroid_crystal" });
        _oreTextures[(int)RockMineral.WaterIce] = AsteroidTextures.Load(renderer, repoRoot, 0.4f, new[] { "water_ice", "asteroid_ice" });
        foreach (var o in GameArt.OreTextures)
        {
            // Only entries with an ore and a texture that actually loaded get a per-ore override.
            if (o.Ore is OreType ore && AsteroidTextures.Load(renderer, repoRoot, o.Luminance, new[] { o.File }) is { } t)
                _oreOwn[ore] = t;
        }
        _veinTexture = AsteroidTextures.Load(renderer, repoRoot, 0.25f, new[] { "mineral_veins" });
        // Counts distinct loaded textures, so one texture used in several slots counts once; this
        // count picks the wording of Source.
        int missing = _rockTextures.Concat(_oreTextures).Concat(_oreOwn.Values).Append(_veinTexture)
                                   .Where(t => t != null).Distinct().Count();
        Source = "24 procedural rocks per mineral, " +
            (missing > 0 ? $"{missing} asteroid texture(s)" : "procedural colours (no asteroid textures)");
        _beamCore = ModelLoader.Box(_device, Vector3.Zero, Vector3.Zero);
        _glow = ModelLoader.Sphere(_device, 1f, Vector3.Zero);
    }
    static (byte[] Vs, byte[] Ps) CompiledShaders(string shaderDir)
    {
        // A second instance reuses the bytecode and never touches the file.
        if (_compiled is { } cached) return cached;
        var src = File.ReadAllText(Path.Combine(shaderDir, "Asteroid.hlsl"));
        // The two stages share nothing but a read, so compile them together rather than in turn.
        var vsTask = Task.Run(() => ShaderCache.Compile(src, "VSMain", "Asteroid.hlsl", "vs_5_0").ToArray());
        var ps = ShaderCache.Compile(src, "PSMain", "Asteroid.hlsl", "ps_5_0").ToArray();
        return (_compiled = (vsTask.Result, ps)).Value;
    }
    GpuMesh Upload(AsteroidMesh mesh)
    {
        return new GpuMesh
        {
            Vertices = _device.CreateBuffer(mesh.Vertices, BindFlags.VertexBuffer),
            Indices = _device.CreateBuffer(mesh.Indices, BindFlags.IndexBuffer),
            IndexCount = (uint)mesh.Indices.Length,
            Local = Matrix4x4.Identity,
            BaseColor = Vector3.One,
            Emissive = Vector3.Zero,
        };
    }
    /// <summary>
    /// Returns null, with model null, when the library has no model for this mineral and shape;
    /// otherwise all levels of detail are uploaded on first use and then served from _rocks.
    /// </summary>
    GpuMesh[]? RockLods(RockMineral mineral, int shape, out AsteroidModel? model)
    {
        model = AsteroidLibrary.TryGet(mineral, shape);
        if (model == null) return null;
        // Assumes shapes 0 to 23; for example mineral 2, shape 5 gives key 53.
        int key = (int)mineral * 24 + shape;
        if (!_rocks.TryGetValue(key, out var lods)) _rocks[key] = lods = model.Lods.Select(Upload).ToArray();
        return lods;
    }
    GpuMesh ChipMesh(RockMineral mineral, int variant)
    {
        // Variants wrap modulo 4, so variant 5 shares the mesh of variant 1.
        int key = (int)mineral * 4 + (variant & 3);
        if (!_chips.TryGetValue(key, out var m)) _chips[key] = m = Upload(AsteroidLibrary.Chip(mineral, variant).Lods[0]);
        return m;
    }
    /// <summary>The glow a mineral gives, for the score flash and the pop-up.</summary>
    public static Vector3 OreGlow(OreType ore) => ore switch
    {
        OreType.Iron => new Vector3(1.7f, 0.62f, 0.14f),
        OreType.NickelIron => new Vector3(0.22f, 1.05f, 1.6f),
        OreType.Copper => new Vector3(0.25f, 1.0f, 0.55f),
        OreType.WaterIce => new Vector3(0.55f, 0.9f, 1.5f),
        OreType.Titanium => new Vector3(1.5f, 0.45f, 0.25f),
        OreType.PhosphateRock => new Vector3(1.6f, 1.4f, 0.2f),
        OreType.CarbonRock => new Vector3(0.8f, 0.8f, 0.75f),
        OreType.NitrogenIce => new Vector3(0.35f, 0.5f, 1.7f),
        OreType.Uranium => new Vector3(0.9f, 1.6f, 0.3f),
        OreType.Platinum => new Vector3(1.3f, 1.3f, 1.4f),
        OreType.Iridium => new Vector3(1.1f, 0.9f, 1.5f),
        OreType.RareEarth => new Vector3(1.4f, 0.7f, 1.1f),
        OreType.ShiverRock => new Vector3(1.2f, 1.5f, 1.7f),
        OreType.Sulphur => new Vector3(0.6f, 1.4f, 1.5f),
        OreType.Cobalt => new Vector3(0.8f, 0.85f, 1.6f),
        OreType.SilicaSand => new Vector3(1.4f, 1.3f, 0.9f),
        OreType.Tungsten => new Vector3(0.5f, 0.5f, 0.55f),
        OreType.LithiumSalt => new Vector3(1.1f, 1.2f, 0.7f),
        OreType.Bauxite => new Vector3(1.5f, 1.1f, 1.2f),
        OreType.SingingQuartz => new Vector3(1.0f, 1.1f, 1.3f),
        OreType.EmberSalt => new Vector3(1.8f, 0.55f, 0.25f),
        _ => Vector3.One,
    };
    /// <summary>
    /// Everything a rock's look derives from, decoded from its id: its shape, spin axis and rate,
    /// starting phase, ore seed and stretch.
    /// </summary>
    /// <param name="field">The mix the rock's shape is picked from.</param>
    static (int Shape, Vector3 Axis, float Spin, float Phase, float Ore, Vector3 Stretch) Look(uint id, RockMix.Field? field = null)
    {
        // A multiplicative hash of the id that is then mixed further. Unit is a local function
        // that captures h, so every call below reads the fully mixed value. Each call takes eight
        // bits at the given shift and scales them to 0 to 1.
        uint h = id * 0x9E3779B1u;
        float Unit(int shift) => ((h >> shift) & 0xFF) / 255f;
        h ^= h >> 15; h *= 0x2C1B3C6Du;
        h ^= h >> 12; h *= 0x297A2D39u;
        h ^= h >> 15;
        // The y term is 0.6 to 1.6 and x and z are within ±0.5, so the axis leans upward and the
        // vector is never zero before normalising.
        var axis = Vector3.Normalize(new Vector3(Unit(4) - 0.5f, 0.6f + Unit(12), Unit(20) - 0.5f));
        float spin = (float)Asteroid.SpinFor(id);
        // Where it stretches.
        float bias = Unit(16) - 0.5f;
        // With bias = 0.5, x grows to 1.04 and z shrinks to 0.95. The whole vector is then scaled
        // by 0.92 to 1.08.
        var stretch = new Vector3(1f + 0.08f * bias, 1f, 1f - 0.10f * bias) * (0.92f + 0.16f * Unit(8));
        // The ore seed is the low 16 bits divided by 6553.6, so it runs from 0 to about 10.
        return (RockMix.ShapeFor(id, h, field), axis, spin, Unit(28) * 6.28f, (h & 0xFFFF) / 6553.6f, stretch);
    }
    /// <summary>First rock id whose look has the given archetype, after skipping <paramref name="skip"/> of them.</summary>
    public static uint IdWith(RockArchetype archetype, int skip = 0)
    {
        // Counts ids upward from 1 and does not return until a match is found. Because skip is
        // post-decremented, skip = 2 returns the third matching id. It uses Look without a field.
        for (uint id = 1; ; id++)
            if (AsteroidLibrary.ArchetypeOf(Look(id).Shape) == archetype && skip-- <= 0) return id;
    }
    /// <summary>
    /// Scales the unit mesh by the radius, spins it about its axis, and places it on the y = 0
    /// plane with sim Y mapped to -z. Taking time modulo 10000 keeps the float angle precise.
    /// </summary>
    static Matrix4x4 RockWorld(AsteroidView rock, double now, (int Shape, Vector3 Axis, float Spin, float Phase, float Ore, Vector3 Stretch) look)
        => Matrix4x4.CreateScale((float)rock.Radius) *
           Matrix4x4.CreateFromAxisAngle(look.Axis, look.Phase + (float)(now % 10000.0) * look.Spin) *
           Matrix4x4.CreateTranslation((float)rock.Position.X, 0f, (float)-rock.Position.Y);
    (ID3D11VertexShader Vs, ID3D11PixelShader Ps, ID3D11InputLayout Layout) BeginPass(ID3D11DeviceContext ctx)
    {
        // Save what was bound so EndPass can put it back.
        uint n = 0;
        // The Get calls hand back references that EndPass disposes once it has restored them.
        ctx.VSGetShader(out var vs, null, ref n);
        ctx.PSGetShader(out var ps, null, ref n);
        var layout = ctx.IAGetInputLayout();
        ctx.IASetInputLayout(_layout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(_vs);
        ctx.PSSetShader(_ps);
        // Both stages read the rock constants from slot 2.
        ctx.VSSetConstantBuffer(2, _cb);
        ctx.PSSetConstantBuffer(2, _cb);
        return (vs, ps, layout);
    }
    /// <summary>
    /// Must be paired with the tuple BeginPass returned. Restoring the shaders and layout lets
    /// later drawing carry on with the caller's pipeline.
    /// </summary>
    static void EndPass(ID3D11DeviceContext ctx, (ID3D11VertexShader Vs, ID3D11PixelShader Ps, ID3D11InputLayout Layout) saved)
    {
        // Clears pixel-shader resource slots 1 to 4, where the ore, normal and vein textures were
        // bound.
        for (uint slot = 1; slot <= 4; slot++) ctx.PSSetShaderResource(slot, null);
        ctx.IASetInputLayout(saved.Layout);
        ctx.VSSetShader(saved.Vs);
        ctx.PSSetShader(saved.Ps);
        saved.Layout?.Dispose();
        saved.Vs?.Dispose();
        saved.Ps?.Dispose();
    }
    void DrawOne(ID3D11DeviceContext ctx, GpuMesh mesh, Matrix4x4 world, OreType ore,
                 RockArchetype archetype, float share, float amount, float seed, float tiles, float target,
                 double now, Vector3 tint, float sinkRadius = 0f, float fade = 0f, float fracture = 0f, int host = 0)
    {
        var mineral = AsteroidLibrary.MineralOf(ore);
        var rock = _rockTextures[(int)archetype];
        // A per-ore texture wins over the shared per-mineral one.
        var oreTexture = _oreOwn.GetValueOrDefault(ore) ?? _oreTextures[(int)mineral];
        bool ice = Ores.IsIce(ore);
        // Normal maps are bound only when both the rock and the ore albedo exist.
        bool both = rock != null && oreTexture != null;
        // The w components act as flags for which textures exist. Material.w fades as share rises:
        // share 0 gives 0.6 and share 1 gives 0. Ice rocks send host 0 and a 0.4 factor instead of
        // 1.2.
        var constants = new RockConstants
        {
            World = world,
            RockColor = new Vector4(tint, rock != null ? 1f : 0f),
            VeinColor = new Vector4(OreGlow(ore), Math.Clamp(share, 0f, 1f)),
            Params = new Vector4(tiles, seed, target, (float)(now % 10000.0)),
            OreParams = new Vector4(oreTexture != null ? 1f : 0f, Math.Clamp(amount, 0f, 1f), ice ? 0.4f : 1.2f, (int)mineral),
            Material = new Vector4(ice ? 1f : 0f, fade, sinkRadius, (1f - Math.Clamp(share, 0f, 1f)) * 0.6f),
            TexParams = new Vector4(rock?.Scale ?? 1f, oreTexture?.Scale ?? 1f, _veinTexture != null ? 1f : 0f, both ? 1f : 0f),
            Extra = new Vector4(Math.Clamp(fracture, 0f, 1f), ice ? 0 : host, 0f, 0f)
        };
        // The constants must be written before DrawIndexed, since the buffer is shared by every
        // draw.
        ctx.UpdateSubresource(constants, _cb);
        ctx.PSSetShaderResource(0, rock?.Albedo);
        ctx.PSSetShaderResource(1, oreTexture?.Albedo);
        ctx.PSSetShaderResource(2, both ? rock!.Normal : null);
        ctx.PSSetShaderResource(3, both ? oreTexture!.Normal : null);
        ctx.PSSetShaderResource(4, _veinTexture?.Albedo);
        ctx.IASetVertexBuffer(0, mesh.Vertices, (uint)_stride, 0);
        ctx.IASetIndexBuffer(mesh.Indices, Format.R32_UInt, 0);
        ctx.DrawIndexed(mesh.IndexCount, 0, 0);
    }
    /// <summary>Draws rocks in the system or belt drawn, with the targeted one picked out.</summary>
    public void DrawRocks(Renderer renderer, IEnumerable<AsteroidView> rocks, Vec2 viewCentre,
                          Vector2 halfView, uint targetId, double now)
    {
        var ctx = renderer.Context;
        var saved = BeginPass(ctx);
        // A view 1000 m wide on a 1920-pixel target gives 1920 * 1.8 / 1000 ≈ 3.46 pixels per
        // metre. Clamping the width to at least 1 guards against division by zero.
        double pixelsPerMetre = renderer.Width * 1.8 / Math.Max(1f, halfView.X * 2f);
        foreach (var rock in rocks)
        {
            // Rocks with no tonnes left are skipped.
            if (rock.Tonnes <= 0) continue;
            // Rocks are culled only once they lie a further 1.3 radii outside the half-extent, so
            // a rock partly in view still draws.
            double margin = rock.Radius * 1.3;
            if (Math.Abs(rock.Position.X - viewCentre.X) > halfView.X + margin ||
                Math.Abs(rock.Position.Y - viewCentre.Y) > halfView.Y + margin) continue;
            var field = RockMix.Current;
            var look = Look(rock.Id, field);
            int host = RockMix.HostFor(rock.Id, rock.OreKnown && Ores.IsIce(rock.Ore), field);
            // When set, the client's Pick overrides both the hashed shape and the host.
            if (Pick != null) (look.Shape, host) = Pick(rock.Id);
            var ore = rock.OreKnown ? (OreType)(byte)rock.Ore : default;
            float share = rock.OreKnown ? 1f : 0f;
            var mineral = AsteroidLibrary.MineralOf(ore);
            var lods = RockLods(mineral, look.Shape, out var model);
            // A mineral and shape with no library model draws nothing.
            if (lods == null || model == null) continue;
            double size = rock.Radius * pixelsPerMetre;
            // At 3.46 pixels per metre, radius 40 gives about 138 pixels and LOD 0, and radius 20
            // gives about 69 pixels and LOD 1. Anything under 0.4 pixels is skipped.
            if (size < 0.4) continue;
            int lod = size > 110 ? 0 : size > 35 ? 1 : 2;
            // The remaining fraction of the rock goes into DrawOne's share slot. A rock with no
            // recorded starting tonnage counts as full.
            float fill = rock.StartTonnes > 0 ? (float)(rock.Tonnes / rock.StartTonnes) : 1f;
            // The LOD index is clamped for models with fewer levels. Amount is share * richness *
            // (0.35 + 0.65 * fill), so a half-mined rock gets 0.675 of its richness. The stretch
            // vector fills the tint slot.
            DrawOne(ctx, lods[Math.Min(lod, lods.Length - 1)], RockWorld(rock, now, look), ore,
                    model.Archetype, fill, share * model.Richness * (0.35f + 0.65f * fill),
                    look.Ore, Math.Max(0.8f, (float)rock.Radius / 18f),
                    rock.Id == targetId ? 1 : 0, now, look.Stretch, (float)rock.Radius, 0f,
                    FractureLook(rock), host);
        }
        // Restores the pipeline saved before the loop.
        EndPass(ctx, saved);
    }
    /// <summary>
    /// How plainly a collapsed rock shows that it is one: zero while it is still whole, then
    /// climbing to its full reading over the thirty seconds a fracture needs to run its course,
    /// so death reads as a process rather than a snap.
    /// </summary>
    public static float FractureLook(AsteroidView rock) =>
        rock.Fractured ? MathF.Min(1f, rock.FractureSeconds / 30f) : 0f;
    /// <summary>
    /// Draws the pieces of collapsed rocks as the pieces themselves: one chip for a small piece,
    /// a heap of three for a larger one. Kinds from 22 up are dispersed samples and are left to
    /// their own pass.
    /// </summary>
    public void DrawFragments(Renderer renderer, IReadOnlyList<ScrapView> scrap, double elapsed, double now)
    {
        // A first scan avoids binding and restoring the pipeline when no item is a fragment.
        bool any = false;
        foreach (var s in scrap) if (s.IsFragment) { any = true; break; }
        if (!any) return;
        var ctx = renderer.Context;
        var saved = BeginPass(ctx);
        foreach (var f in scrap)
        {
            if (!f.IsFragment || f.Kind >= 22) continue;
            // The kind is read directly as an ore type.
            var ore = (OreType)f.Kind;
            var mineral = AsteroidLibrary.MineralOf(ore);
            // Same Unit trick as Look: the captured h is read after the extra mixing step.
            uint h = f.Id * 0x9E3779B1u;
            float Unit(int shift) => ((h >> shift) & 0xFF) / 255f;
            h ^= h >> 13;
            var axis = Vector3.Normalize(new Vector3(Unit(0) - 0.5f, 0.35f + Unit(8), Unit(16) - 0.5f));
            float slowSpin = (0.5f + 1.6f * Unit(24)) * (Unit(4) < 0.5f ? -1f : 1f);
            // Size grows with the cube root of tonnes and is clamped to 1.0 to 4.2. For example, 8
            // t gives 1.7 * 2 = 3.4, and 0.05 t clamps up to 1.0.
            float size = (float)Math.Clamp(1.7 * Math.Cbrt(Math.Max(0.05, f.Tonnes)), 1.0, 4.2);
            var at = DetailFx.ScrapAt(f, elapsed);
            // Fragments sit at height 1.2, placed where DetailFx puts them at this elapsed time.
            var place = Matrix4x4.CreateTranslation((float)at.X, 1.2f, (float)-at.Y);
            var spin = Matrix4x4.CreateFromAxisAngle(axis, (float)(now % 10000.0) * slowSpin + Unit(12) * 6.28f);
            int variant = (int)h & 3;
            // Under 4 tonnes a single chip, squashed a little in y and z, is drawn.
            if (f.Tonnes < 4)
            {
                DrawOne(ctx, ChipMesh(mineral, variant),
                        Matrix4x4.CreateScale(size, size * 0.8f, size * 0.9f) * spin * place,
                        ore, RockArchetype.Angular, 1f, 0.85f, variant * 0.37f + Unit(20), 1.2f, 0f, now, Vector3.One);
            }
            else
            {
                // A heap is several pieces of the same stone, not one of them: each carries its own
                // spin, and they do not sit on one another.
                for (int k = 0; k < 3; k++)
                {
                    // The three pieces are 2.094 rad (120°) apart around a hashed start angle.
                    // Their heights are -0.25, 0 and 0.25 of the offset scale, and their sizes are
                    // 0.75, 0.63 and 0.51 of size.
                    float a = k * 2.094f + Unit(20) * 6.28f;
                    var offset = new Vector3(MathF.Cos(a), (k - 1) * 0.25f, MathF.Sin(a)) * size * 0.55f;
                    var local = Matrix4x4.CreateScale(size * (0.75f - 0.12f * k)) *
                                Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(axis + new Vector3(k, 0.3f, -k)), k * 1.7f) *
                                Matrix4x4.CreateTranslation(offset);
                    // The local transform comes before spin and place, so the whole heap turns as
                    // one. Variant + k can exceed 3 and wraps inside ChipMesh.
                    DrawOne(ctx, ChipMesh(mineral, variant + k), local * spin * place,
                            ore, RockArchetype.Angular, 1f, 0.85f, (variant + k) * 0.37f, 1.2f, 0f, now, Vector3.One);
                }
            }
        }
        EndPass(ctx, saved);
    }
    /// <summary>Scoop beam: a cool core and a haze, and motes of ore drifting back along it.</summary>
    public void DrawScoopBeam(Renderer renderer, Vec2 from, Vec2 to, OreType ore, double now, int salt = 0)
    {
        var span = to - from;
        // Spans shorter than 2 units draw nothing.
        if (span.Length < 2) return;
        float pulse = 0.8f + 0.2f * MathF.Sin((float)(now * 13 + salt));
        var cool = new Vector3(0.1f, 0.32f, 0.36f) * pulse;
        // A narrow brighter core and a wide faint haze, both at height 1.6.
        renderer.Draw(_beamCore, Segment(from, to, 0.35f, 1.6f), cool * 0.55f, 0f);
        renderer.Draw(_beamCore, Segment(from, to, 1.6f, 1.6f), cool * 0.12f, 0f);
        var tint = OreGlow(ore);
        for (int i = 0; i < 5; i++)
        {
            // t starts at 1, at the far end, and falls as time passes, so each mote drifts from
            // the target back to the source about every 1.11 s. The five motes are spaced a fifth
            // of a cycle apart, and salt staggers separate beams.
            float t = 1f - (float)((now * 0.9 + i / 5.0 + salt * 0.13) % 1.0);
            var mote = from + span * (double)t;
            renderer.Draw(_glow, Matrix4x4.CreateScale(0.35f + 0.25f * t) * Matrix4x4.CreateTranslation((float)mote.X, 1.8f, (float)-mote.Y),
                          (cool * 0.6f + tint * 0.08f) * (0.4f + 0.6f * t), 0f);
        }
        renderer.Draw(_glow, Matrix4x4.CreateScale(1.6f) * Matrix4x4.CreateTranslation((float)to.X, 1.4f, (float)-to.Y), tint * 0.06f + cool * 0.15f, 0f);
        renderer.Draw(_glow, Matrix4x4.CreateScale(0.7f) * Matrix4x4.CreateTranslation((float)from.X, 2f, (float)-from.Y), cool * 0.4f, 0f);
    }
    /// <summary>Draws the loose chips the detail effects are carrying, each fading over its life.</summary>
    public void DrawChips(Renderer renderer, DetailFx fx, double now)
    {
        // No chips means no pipeline change.
        if (fx.ChipCount == 0) return;
        var ctx = renderer.Context;
        var saved = BeginPass(ctx);
        for (int i = 0; i < fx.ChipCount; i++)
        {
            // Slots that report no chip are skipped.
            if (!fx.TryGetChip(i, out var world, out var ore, out var life, out var variant, out var host)) continue;
            var mesh = ChipMesh(AsteroidLibrary.MineralOf(ore), variant);
            // The chip's remaining life is passed as the fade value.
            DrawOne(ctx, mesh, world, ore, RockArchetype.Angular, 1f, 0.8f,
                    variant * 0.37f, 1.2f, 0f, now, Vector3.One, 0f, life, 0f, host);
        }
        EndPass(ctx, saved);
    }
    /// <summary>Mining beam: a hot core and a glow, with a flare where it bites into the rock.</summary>
    public void DrawBeam(Renderer renderer, Vec2 from, AsteroidView rock, double now, int salt = 0)
    {
        // The length check below avoids dividing by zero when the source sits on the rock's
        // centre.
        var to = rock.Position - from;
        double length = to.Length;
        if (length < 1) return;
        var dir = to * (1.0 / length);
        // Ends just inside the rock's face, not at its centre.
        to = rock.Position - dir * (rock.Radius * 0.92);
        // The product of two sines keeps the flicker between 0.7 and 1.0.
        float flicker = 0.85f + 0.15f * MathF.Sin((float)(now * 37 + salt * 1.3)) * MathF.Sin((float)(now * 23 + salt));
        var hot = new Vector3(1.1f, 0.9f, 0.32f) * flicker;
        // Starts just off its source.
        var start = from + dir * 0.5;
        renderer.Draw(_beamCore, Segment(start, to, 0.22f, 2f), hot, 0f);
        renderer.Draw(_beamCore, Segment(start, to, 0.7f, 2f), new Vector3(0.30f, 0.19f, 0.03f) * flicker, 0f);
        var tint = OreGlow(rock.Ore);
        // The bite glow pulses between 1.5 and 2.9.
        float biteSize = 2.2f + 0.7f * MathF.Sin((float)(now * 19 + salt));
        renderer.Draw(_glow, Matrix4x4.CreateScale(biteSize * 0.5f) * Matrix4x4.CreateTranslation((float)to.X, 3f, (float)-to.Y), hot * 0.45f + tint * 0.2f, 0f);
        renderer.Draw(_glow, Matrix4x4.CreateScale(biteSize * 0.9f) * Matrix4x4.CreateTranslation((float)to.X, 2f, (float)-to.Y), tint * 0.08f, 0f);
        renderer.Draw(_glow, Matrix4x4.CreateScale(0.8f) * Matrix4x4.CreateTranslation((float)start.X, 3f, (float)-start.Y), hot * 0.3f, 0f);
    }
    /// <summary>
    /// Turns the mesh into a bar from a to b. It is stretched to the span's length along x, set to
    /// 0.4 in y and the given width in z, and turned about Y by the span's angle. With row vectors,
    /// CreateRotationY sends x to (cos a, 0, -sin a), which matches sim Y mapping to -z. The bar is
    /// then centred on the midpoint at the given height.
    /// </summary>
    static Matrix4x4 Segment(Vec2 a, Vec2 b, float width, float height)
    {
        var d = b - a;
        var mid = a + d * 0.5;
        return Matrix4x4.CreateScale((float)d.Length, 0.4f, width) *
               Matrix4x4.CreateRotationY((float)Math.Atan2(d.Y, d.X)) *
               Matrix4x4.CreateTranslation((float)mid.X, height, (float)-mid.Y);
    }
    public void Dispose()
    {
        // Every cached rock LOD and chip mesh is released, along with the beam meshes and the
        // pipeline objects.
        foreach (var lods in _rocks.Values) foreach (var m in lods) m.Dispose();
        foreach (var m in _chips.Values) m.Dispose();
        _beamCore.Dispose(); _glow.Dispose();
        _cb.Dispose(); _layout.Dispose(); _vs.Dispose(); _ps.Dispose();
    }
}
