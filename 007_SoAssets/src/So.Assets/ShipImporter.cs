using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SharpGLTF.Schema2;

namespace So.Assets;

/// <summary>
/// Turns a GLB ship model into a <see cref="ShipAsset"/>: meshes per material,
/// sockets, markers, lights and decal empties.
/// </summary>
public static partial class ShipImporter
{
    /// <summary>
    /// The slide limit for synthesised sockets is the larger of these two: a 30 m hull allows 4.5
    /// m, a 10 m hull still 2 m.
    /// </summary>
    public const float MoveLimitMetres = 2f;
    public const float MoveLimitShare = 0.15f;

    /// <summary>Emitter points a ship model can name; an <c>emitter_&lt;point&gt;</c>
    /// empty wins over the point computed from the hull.</summary>
    public static readonly string[] EmitterPoints = { "nose", "wingtip_l", "wingtip_r", "spine" };

    /// <summary>`nose` → `emitter_nose`; names already prefixed pass through.</summary>
    public static string EmitterEmpty(string point)
    {
        return point.StartsWith("emitter_", StringComparison.Ordinal)
            ? point
            : "emitter_" + point;
    }

    /// <summary>Write emitter overrides into level 0's sockets (hiding those
    /// sockets), then give every level an <c>emitter</c> marker at each emitter
    /// socket's point, resolved on level 0, unless the level already marks that
    /// socket. Returns the sockets whose point could not be resolved.
    /// </summary>
    public static List<string> ApplyEmitters(
        IReadOnlyList<ShipAsset> levels,
        IReadOnlyDictionary<string, string> emitters)
    {
        var fallbacks = new List<string>();
        if (levels.Count == 0) return fallbacks;
        var first = levels[0];
        if (emitters is { Count: > 0 })
        {
            for (var i = 0; i < first.Sockets.Count; i++)
            {
                if (emitters.TryGetValue(first.Sockets[i].Name, out var marker))
                {
                    first.Sockets[i] = first.Sockets[i] with { Emitter = marker, Hidden = true };
                }
            }
        }
        // Sockets that carry an emitter from the file are handled too, not only overridden ones.
        foreach (var socket in first.Sockets)
        {
            if (socket.Emitter is null) continue;
            // Resolved once on level 0; the socket's X picks the nose side.
            var position = EmitterPoint(first, socket.Emitter, socket.Position.X);
            if (position is not { } p) { fallbacks.Add(socket.Name); continue; }
            foreach (var asset in levels)
            {
                // An emitter or muzzle_ marker already on that socket keeps the level's own point.
                var exists = asset.Markers.Any(m =>
                    m.Socket == socket.Name
                    && (m.Name == "emitter" || m.Name.StartsWith("muzzle_", StringComparison.Ordinal)));
                if (!exists)
                {
                    asset.Markers.Add(new ShipMarker(
                        "emitter", Matrix4x4.CreateTranslation(p), socket.Name, null, 0f));
                }
            }
        }
        return fallbacks;
    }

    /// <summary>Where an emitter point sits: a named <c>emitter_</c> empty if the
    /// model has one (per side for the nose), else the extreme hull vertex for a
    /// known point; null otherwise.</summary>
    public static Vector3? EmitterPoint(ShipAsset asset, string point, float sideX = 0f)
    {
        // Sockets within 1 mm of the centre plane count as central, side 0.
        var side = MathF.Abs(sideX) < 1e-3f ? 0 : MathF.Sign(sideX);
        if (point == "nose" && side != 0 &&
            Empty(asset, side < 0 ? "emitter_nose_l" : "emitter_nose_r") is { } mirrored)
        {
            return mirrored;
        }
        if (Empty(asset, EmitterEmpty(point)) is { } empty) return empty;
        // Unknown points resolve only through a named empty.
        if (Array.IndexOf(EmitterPoints, point) < 0) return null;
        Vector3? best = null;
        foreach (var part in StaticHull(asset))
        {
            // Stride 12 walks vertex positions; the i + 2 bound keeps a truncated array from being
            // read past its end.
            for (var i = 0; i + 2 < part.Vertices.Length; i += 12)
            {
                var v = new Vector3(part.Vertices[i], part.Vertices[i + 1], part.Vertices[i + 2]);
                // For a sided nose only vertices strictly on the socket's side count.
                if (point == "nose" && side != 0 && v.X * side <= 0) continue;
                if (best is { } b && !Better(point, v, b)) continue;
                best = v;
            }
        }
        // With no vertex on that side this falls back to the central nose search, which cannot
        // recurse again because its side is 0.
        return best ?? (point == "nose" && side != 0 ? EmitterPoint(asset, point) : null);
    }

    private static Vector3? Empty(ShipAsset asset, string name)
    {
        foreach (var marker in asset.Markers)
        {
            if (marker.Name == name) return marker.Position;
        }
        return null;
    }

    /// <summary>
    /// Nose takes the lowest Z, ties within 1e-4 going to the smaller |X|; wingtips take the
    /// extreme X, ties to the lower Z; any other point takes the highest Y, ties to the lower Z.
    /// </summary>
    private static bool Better(string point, Vector3 v, Vector3 b)
    {
        const float eps = 1e-4f;
        return point switch
        {
            "nose"       => v.Z < b.Z - eps || (MathF.Abs(v.Z - b.Z) <= eps && MathF.Abs(v.X) < MathF.Abs(b.X)),
            "wingtip_l"  => v.X < b.X - eps || (MathF.Abs(v.X - b.X) <= eps && v.Z < b.Z),
            "wingtip_r"  => v.X > b.X + eps || (MathF.Abs(v.X - b.X) <= eps && v.Z < b.Z),
            _            => v.Y > b.Y + eps || (MathF.Abs(v.Y - b.Y) <= eps && v.Z < b.Z),
        };
    }

    public const string FieldMaterial = "M_EnergyField";

    /// <summary>A field slot — strip or chain — whatever shape its bake made.</summary>
    public static bool IsField(string slot) => slot is FieldMaterial or "energy_field";

    /// <summary>Glowing materials whose islands become lights: engine glow,
    /// red and green navigation lights and the strobe.</summary>
    public static readonly string[] LightMaterials =
    {
        "M_EngineGlow", "M_NavRed", "M_NavGreen", "M_Strobe",
    };

    public static bool IsGlowSlot(string slot) => LightMaterials.Contains(slot) || IsField(slot);

    /// <summary>`part_01_panel.003` → (`part`, 01, `panel`).</summary>
    [GeneratedRegex(@"^([a-z]+)_(\d{2})_([a-z0-9_]+?)$")]
    private static partial Regex NamePattern();

    [GeneratedRegex(@"\.\d+$")]
    private static partial Regex BlenderSuffix();

    /// <summary>
    /// The marker must end the node name, after its start or an underscore: `barrel_muzzle_2` →
    /// `muzzle_2`, `emitter_nose_l` → `emitter_nose_l`, `nozzle_3` → `nozzle_3`. Lower case only.
    /// </summary>
    [GeneratedRegex(@"(?:^|_)(muzzle(?:_\d+)?|emitter(?:_[a-z][a-z0-9]*)*|scoop_mouth|bay_mouth|nozzle_\d+)$")]
    private static partial Regex MarkerPattern();

    /// <summary>Marker kind from a node's name — `barrel_muzzle` → `muzzle_1`,
    /// `barrel_muzzle_2` → `muzzle_2`; null when the name isn't a marker. The
    /// model extractors name their gun and exhaust points this way; a bare
    /// `muzzle` keeps meaning the first.</summary>
    public static string? MarkerName(string nodeName)
    {
        // The Blender suffix goes first, so `barrel_muzzle.001` still matches.
        var m = MarkerPattern().Match(SlotName(nodeName));
        return m.Success ? m.Groups[1].Value is "muzzle" ? "muzzle_1" : m.Groups[1].Value : null;
    }

    /// <summary>Null when the name does not follow the contract.</summary>
    public static (string Family, int Size, string Socket)? ParseName(string nameOrPath)
    {
        // GetFileNameWithoutExtension also drops a `.003` duplicate suffix, which counts as the
        // extension; the size is exactly two digits, so `part_01_panel` → (`part`, 1, `panel`).
        var m = NamePattern().Match(Path.GetFileNameWithoutExtension(nameOrPath));
        if (!m.Success) return null;
        return (m.Groups[1].Value, int.Parse(m.Groups[2].Value), m.Groups[3].Value);
    }

    /// <summary>The refit stage encoded in a node's name: `…_stage_2_…` → 2,
    /// no encoding → 0 (every stage).</summary>
    public static int StageOf(string? nodeName)
    {
        var at = (nodeName ?? "").IndexOf("stage_", StringComparison.Ordinal);
        // Only the first `stage_` counts, and only one digit: `stage_12` → 1, `stage_x` → 0.
        return at >= 0 && at + 6 < nodeName!.Length && char.IsAsciiDigit(nodeName[at + 6])
            ? nodeName[at + 6] - '0'
            : 0;
    }

    /// <summary>Engine sockets are those whose type starts with `engine`.</summary>
    public static bool IsEngineSocket(string socketType) =>
        socketType.StartsWith("engine", StringComparison.Ordinal);

    /// <summary>`panel.003` → `panel`: drops Blender's duplicate suffix.</summary>
    public static string SlotName(string name) => BlenderSuffix().Replace(name, "");

    /// <summary>A decal slab from an empty: its <c>size</c> extra (a
    /// [width, height] pair or a single width) and its transform without scale.</summary>
    internal static ShipDecalEmpty DecalEmptyOf(
        string slot, Matrix4x4 world, JsonObject? extras)
    {
        // Defaults are a width of 2 and a height taken from the slot's aspect.
        float width = 2f, height = 0f;
        // A pair needs two numbers; an array that fails that matches neither branch, being no
        // JsonValue, and keeps width 2.
        if (extras?["size"] is JsonArray pair && pair.Count >= 2 &&
            pair[0] is JsonValue a && a.TryGetValue<double>(out var w) &&
            pair[1] is JsonValue b && b.TryGetValue<double>(out var h))
        {
            width = (float)w;
            height = (float)h;
        }
        else if (extras?["size"] is JsonValue legacy && legacy.TryGetValue<double>(out var d))
        {
            width = (float)d;
        }
        // Zero or negative heights are derived too: a 2 m nameplate gets 2 / 4.5 ≈ 0.44 m.
        if (height <= 0f)
        {
            // Without a height the slot's aspect decides it.
            height = width / slot switch
            {
                "nameplate" => 4.5f,
                "number" => 2.5f,
                "killmarks" => 8f,
                _ => 1f,
            };
        }
        // Both sides are clamped to at least 5 cm.
        return new ShipDecalEmpty(slot, Unscaled(world), MathF.Max(0.05f, width), MathF.Max(0.05f, height));
    }

    /// <summary>Copy of a world transform with the object scale removed.</summary>
    public static Matrix4x4 Unscaled(Matrix4x4 m)
    {
        (m.M11, m.M12, m.M13) = Normal(m.M11, m.M12, m.M13);
        (m.M21, m.M22, m.M23) = Normal(m.M21, m.M22, m.M23);
        (m.M31, m.M32, m.M33) = Normal(m.M31, m.M32, m.M33);
        // Each axis row above is normalised on its own; the translation row and any zero-length
        // axis stay as they were.
        return m;
    }

    /// <summary>Make a ship model's sockets follow the bible: matching sockets
    /// take the bible's type, and missing non-engine ones are placed on the hull,
    /// slid clear of the rings already taken within a limit.
    /// Returns the sockets it added.
    /// </summary>
    public static List<SynthesisedSocket> ConformSockets(
        ShipAsset asset,
        IEnumerable<(string Name, string Type, float S, float Along)> bible)
    {
        var synthesised = new List<SynthesisedSocket>();
        var missing = new List<(string Name, string Type, float S, float Along)>();
        foreach (var b in bible)
        {
            // Names match exactly; a matched socket keeps everything but its type.
            var i = asset.Sockets.FindIndex(s => s.Name == b.Name);
            // Missing engine sockets are never synthesised.
            if (i < 0) { if (!IsEngineSocket(b.Type)) missing.Add(b); continue; }
            if (asset.Sockets[i].Type != b.Type)
                asset.Sockets[i] = asset.Sockets[i] with { Type = b.Type };
        }
        // With nothing missing, the hull plan is never built.
        if (missing.Count == 0) return synthesised;

        var plan = new HullPlan(StaticHull(asset));
        var maxSlide = MathF.Max(MoveLimitMetres, MoveLimitShare * plan.Length);
        // Engine sockets are ignored for spacing; each synthesised socket joins this list below,
        // so later ones avoid it.
        var taken = asset.Sockets
            .Where(s => !IsEngineSocket(s.Type))
            .Select(s => (Position: s.Position, Radius: RingRadius(s.Type)))
            .ToList();

        foreach (var (name, type, s, along) in missing)
        {
            var radius = RingRadius(type);
            // Bible coordinates map onto the plan with `along` as X and S negated as Z.
            var surface = new Vector2(along, -s);
            var placed = PlaceOnHull(plan, surface.X, surface.Y, radius);
            var center = placed.Position;
            var distance = placed.Distance;

            // Rings may touch: clear means a centre distance of at least the sum of radii, less
            // 0.1 mm.
            bool Clear(Vector3 p) => taken.All(o =>
                Vector3.Distance(o.Position, p) >= o.Radius + radius - 1e-4f);

            var onTarget = Clear(center);
            // Candidates sit on rings at whole multiples of the radius, 16 directions 22.5° apart,
            // until a ring passes the limit: radius 0.6 with a 2 m limit tries 0.6, 1.2 and 1.8 m.
            for (var step = 1; !onTarget && step * radius <= maxSlide; step++)
            {
                for (var k = 0; k < 16 && !onTarget; k++)
                {
                    var angle = k * MathF.PI / 8f;
                    var (x, z) = (center.X + step * radius * MathF.Cos(angle),
                                  center.Z + step * radius * MathF.Sin(angle));
                    // Candidates off the hull plan are skipped.
                    if (plan.TopAt(x, z) is not { } topY) continue;
                    var candidate = new Vector3(x, topY, z);
                    if (!Clear(candidate)) continue;
                    // Distance is from the requested point, not from the first placement.
                    var distance0 = Vector2.Distance(new Vector2(x, z), surface);
                    onTarget = true;
                    (center, distance) = (candidate, distance0);
                }
            }

            // With no clear spot the socket still goes in at its first placement, and onTarget
            // false reports it.
            asset.Sockets.Add(new ShipSocketDef(
                name, Matrix4x4.CreateTranslation(center), type, "", false, false,
                null, null));
            taken.Add((center, radius));
            synthesised.Add(new SynthesisedSocket(name, type, center, distance, onTarget));
        }
        return synthesised;
    }

    /// <summary>Ring radius for a socket type's size suffix (`s` … `xxl`),
    /// in metres.</summary>
    public static float RingRadius(string type)
    {
        // The suffix is everything after the last underscore, or the whole type without one; an
        // unknown suffix counts as `s`. Radii: s 0.6, m 0.9, l 1.35, xl 2.025, xxl ≈ 3.04 m.
        var suffix = type[(type.LastIndexOf('_') + 1)..];
        var rank = Array.IndexOf(new[] { "s", "m", "l", "xl", "xxl" }, suffix);
        return 0.6f * MathF.Pow(1.5f, Math.Max(0, rank));
    }

    /// <summary>The hull the modeller placed empties against: parts on no
    /// socket, without animation and not field meshes; all socketless parts
    /// when none remain.</summary>
    public static List<ShipPart> StaticHull(ShipAsset asset)
    {
        bool Field(ShipPart p) =>
            p.Material >= 0 && p.Material < asset.Materials.Count &&
            IsField(asset.Materials[p.Material].Name);
        // The fallback keeps animated and field parts rather than return an empty hull; socketed
        // parts are never hull.
        var parts = asset.Parts.Where(p => p.Socket is null && p.Anim is null && !Field(p)).ToList();
        return parts.Count > 0
            ? parts
            : asset.Parts.Where(p => p.Socket is null).ToList();
    }

    /// <summary>Where an empty that was not model-drawn sits: on the hull at
    /// the requested point, inset to the ring's centre, with that centre's
    /// deck height; also its distance from the requested point.</summary>
    public static (Vector3 Position, float Distance) PlaceOnHull(
        HullPlan plan, float x, float z, float inset
    )
    {
        var (floorY, topY, target) = plan.SurfaceAt(x, z);
        if (topY == 0f) return (new Vector3(x, floorY, z), 0f);
        var direction = target - new Vector2(x, z);
        direction = direction.LengthSquared() > 1e-12f ? Vector2.Normalize(direction) : Vector2.Zero;
        // The centre lies past the target by the inset, along the line from the requested point;
        // coincident points leave it at the target.
        var center = target + direction * inset;
        // With no top at the centre, the target is used at floor height.
        return plan.TopAt(center.X, center.Y) is { } surface
            ? (new Vector3(center.X, surface, center.Y), Vector2.Distance(center, new Vector2(x, z)))
            : (new Vector3(target.X, floorY, target.Y), topY);
    }

    private static JsonDocument GlbJson(byte[] glb)
    {
        // GLB header: 4-byte magic, version and total length, then the first chunk's length at 12
        // and type at 16; the JSON chunk, which GLB requires first, starts at 20.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67)
            throw new InvalidDataException("Not a GLB file.");
        var chunkLength = (int)BitConverter.ToUInt32(glb, 12);
        return JsonDocument.Parse(glb.AsMemory(20, chunkLength));
    }

    private static void ReadMaterials(JsonDocument json, ShipAsset asset)
    {
        var root = json.RootElement;
        // Texture index → image index, -1 for a texture without a source.
        int[] textureImage = root.TryGetProperty("textures", out var textures)
            ? textures.EnumerateArray()
                .Select(t => t.TryGetProperty("source", out var s) ? s.GetInt32() : -1).ToArray()
            : Array.Empty<int>();

        int Image(JsonElement owner, string property)
        {
            // -1 when the slot or its index is absent or the texture index is out of range.
            if (!owner.TryGetProperty(property, out var slot) ||
                !slot.TryGetProperty("index", out var index) ||
                index.GetInt32() >= textureImage.Length) return -1;
            return textureImage[index.GetInt32()];
        }
        float Number(JsonElement owner, string property, float fallback) =>
            owner.TryGetProperty(property, out var value) ? value.GetSingle() : fallback;

        if (!root.TryGetProperty("materials", out var materials)) return;
        foreach (var material in materials.EnumerateArray())
        {
            // The suffix is dropped so `panel.001` and `panel.002` share one slot name.
            var name = SlotName(material.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "");
            // A default JsonElement has kind Undefined, so hasPbr is false when the object is
            // absent.
            var pbr = material.TryGetProperty("pbrMetallicRoughness", out var p) ? p : default;
            var hasPbr = pbr.ValueKind == JsonValueKind.Object;
            // glTF defaults: white base colour, metallic and roughness 1, no emission.
            var color = Vector4.One;
            if (hasPbr && pbr.TryGetProperty("baseColorFactor", out var cf))
            {
                var c = cf.EnumerateArray().Select(e => e.GetSingle()).ToArray();
                color = new Vector4(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
            }
            var emissive = Vector3.Zero;
            if (material.TryGetProperty("emissiveFactor", out var ef))
            {
                var e = ef.EnumerateArray().Select(v => v.GetSingle()).ToArray();
                emissive = new Vector3(e[0], e[1], e[2]);
            }
            // The emissive strength extension scales the factor; a missing strength means 1.
            if (material.TryGetProperty("extensions", out var ext) &&
                ext.TryGetProperty("KHR_materials_emissive_strength", out var strength))
                emissive *= Number(strength, "emissiveStrength", 1f);
            var metallicImage = hasPbr ? Image(pbr, "metallicRoughnessTexture") : -1;
            var occlusionImage = Image(material, "occlusionTexture");
            // glTF glues one image to both slots when they share one: a packed
            // map says so itself; a baked one repeats the ORM's _orm name.
            var ormSource = metallicImage >= 0 &&
                (occlusionImage == metallicImage || (metallicImage < asset.Images.Count &&
                 BaseImageName(asset.Images[metallicImage].Name).EndsWith("_orm", StringComparison.Ordinal)));
            // Appended in JSON order, so the list index is the glTF material index parts refer to.
            asset.Materials.Add(new ShipMaterialDef(
                name, color,
                hasPbr ? Number(pbr, "metallicFactor", 1f) : 1f,
                hasPbr ? Number(pbr, "roughnessFactor", 1f) : 1f, emissive,
                hasPbr ? Image(pbr, "baseColorTexture") : -1,
                metallicImage,
                Image(material, "normalTexture"),
                ormSource,
                material.TryGetProperty("doubleSided", out var ds) && ds.ValueKind == JsonValueKind.True,
                Image(material, "emissiveTexture")));
        }
    }

    /// <summary>
    /// Scale a ship model uniformly: positions, bounds, transform translations,
    /// marker radii, decal sizes and part animations.
    /// </summary>
    public static void Scale(ShipAsset asset, float scale)
    {
        // Only the translation scales; the rotation rows stay as they were.
        Matrix4x4 Moved(Matrix4x4 t, float s)
        {
            t.Translation *= s;
            return t;
        }

        // Scale 1 is a no-op; zero, negative and NaN (which fails > 0) are ignored.
        if (scale == 1f || !(scale > 0f)) return;
        // The memo compares by reference, so an animation shared by several parts becomes one
        // scaled copy they all share.
        var c = new ScaleCtx
        {
            matrix = Matrix4x4.CreateScale(scale),
            anims = new Dictionary<PartAnim, PartAnim>(ReferenceEqualityComparer.Instance),
            scale = scale,
        };

        for (var i = 0; i < asset.Parts.Count; i++)
        {
            var p = asset.Parts[i];
            // Cloned so the old vertex array is not changed in place; only positions scale, since
            // normals and tangents keep their direction under uniform scale.
            var v = (float[])p.Vertices.Clone();
            for (var j = 0; j < v.Length; j += 12)
            {
                v[j] *= scale; v[j + 1] *= scale; v[j + 2] *= scale;
            }
            asset.Parts[i] = p with
            {
                Vertices = v,
                BoundsMin = p.BoundsMin * scale,
                BoundsMax = p.BoundsMax * scale,
                Anim = ScaledAnim(p.Anim, ref c),
            };
        }
        for (var i = 0; i < asset.Sockets.Count; i++)
            asset.Sockets[i] = asset.Sockets[i] with { Transform = Moved(asset.Sockets[i].Transform, scale), Anim = ScaledAnim(asset.Sockets[i].Anim, ref c) };
        for (var i = 0; i < asset.Lights.Count; i++)
        {
            var l = asset.Lights[i];
            asset.Lights[i] = l with { Centre = l.Centre * scale, BoundsMin = l.BoundsMin * scale, BoundsMax = l.BoundsMax * scale, Anim = ScaledAnim(l.Anim, ref c) };
        }
        for (var i = 0; i < asset.Markers.Count; i++)
        {
            var mk = asset.Markers[i];
            asset.Markers[i] = mk with { Transform = Moved(mk.Transform, scale), Radius = mk.Radius * scale, Anim = ScaledAnim(mk.Anim, ref c) };
        }
        // Decal slabs are authored beside the hull like the rest, so they scale with it.
        for (var i = 0; i < asset.DecalEmpties.Count; i++)
        {
            var d = asset.DecalEmpties[i];
            asset.DecalEmpties[i] = d with { Transform = Moved(d.Transform, scale), Width = d.Width * scale, Height = d.Height * scale };
        }
        // The asset's animation list goes through the same memo, so it holds the instances parts
        // now point to.
        for (var i = 0; i < asset.Anims.Count; i++) asset.Anims[i] = ScaledAnim(asset.Anims[i], ref c)!;
    }

    /// <summary>Combine parts with the same look, socket, animation and stage
    /// into one mesh.</summary>
    /// <param name="keepAnims">Group by each part's animation; without it the
    /// merged parts carry no animation.</param>
    /// <param name="keepNames">Keep materials that differ in name apart.</param>
    public static void Merge(ShipAsset asset, bool keepAnims, bool keepNames = false)
    {
        // `&` evaluates both sides: the early return needs both fewer than two parts and
        // keepAnims, so without keepAnims a lone part still goes on to lose its animation.
        if (asset.Parts.Count < 2 & keepAnims) return;

        // Each material maps to the first earlier one with the same look (and name, with
        // keepNames); that one is already canonical, so one hop suffices. Materials themselves are
        // not removed.
        var canonical = new int[asset.Materials.Count];
        for (var i = 0; i < canonical.Length; i++)
        {
            canonical[i] = i;
            for (var j = 0; j < i; j++)
                if (SameLook(asset.Materials[i], asset.Materials[j]) &&
                    (!keepNames || asset.Materials[i].Name == asset.Materials[j].Name))
                { canonical[i] = canonical[j]; break; }
        }

        var groups = new List<(string Socket, PartAnim? Anim, int Material, List<ShipPart> Parts)>();
        foreach (var part in asset.Parts)
        {
            var anim = keepAnims ? part.Anim : null;
            // An out-of-range index such as -1 is its own key.
            var key = part.Material >= 0 && part.Material < canonical.Length
                ? canonical[part.Material] : part.Material;
            // Stage is compared through the group's first part, which all members share.
            var g = groups.FindIndex(g => g.Socket == part.Socket && ReferenceEquals(g.Anim, anim) && g.Material == key &&
                                          g.Parts[0].Stage == part.Stage);
            if (g < 0) groups.Add((part.Socket, anim, key, new List<ShipPart> { part }));
            else groups[g].Parts.Add(part);
        }

        var synthetic = new List<ShipPart>(groups.Count);
        foreach (var (socket, anim, _, parts) in groups)
        {
            // A lone part keeps its own material index but takes the group's animation, null
            // without keepAnims.
            if (parts.Count == 1) { synthetic.Add(parts[0] with { Anim = anim }); continue; }
            var vertices = new float[parts.Sum(p => p.Vertices.Length)];
            var indices = new uint[parts.Sum(p => p.Indices.Length)];
            var (vo, io) = (0, 0);
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var part in parts)
            {
                // Indices shift by the vertices already copied: after a 36-float part, the next
                // part's index 0 becomes 3.
                var offset = (uint)(vo / 12);
                Array.Copy(part.Vertices, 0, vertices, vo, part.Vertices.Length);
                for (var i = 0; i < part.Indices.Length; i++)
                    indices[io + i] = part.Indices[i] + offset;
                vo += part.Vertices.Length;
                io += part.Indices.Length;
                // Bounds combine the parts' stored bounds rather than rescanning vertices.
                min = Vector3.Min(min, part.BoundsMin);
                max = Vector3.Max(max, part.BoundsMax);
            }
            // The merged part takes its first part's material index, which need not be the
            // canonical one.
            synthetic.Add(new ShipPart(parts[0].Material, vertices, indices, min, max, anim, socket, parts[0].Stage));
        }
        asset.Parts.Clear();
        asset.Parts.AddRange(synthetic);
    }

    /// <summary>Merge key: every look-defining field, names excepted; the
    /// strobe and field slots stay apart from the rest.</summary>
    private static bool SameLook(ShipMaterialDef a, ShipMaterialDef b)
    {
        // Record equality with names blanked compares every other field, image indices included.
        return a with { Name = "" } == b with { Name = "" }
            && (a.Name == "M_Strobe") == (b.Name == "M_Strobe")
            && IsField(a.Name) == IsField(b.Name);
    }

    /// <summary>`hull_a_bottom_4096` → `hull_a_bottom`; suffixless names pass through.</summary>
    public static string BaseImageName(string name) => SizeSuffix().Replace(name, "");

    /// <summary>
    /// Three or four digits only: `hull_4096` → `hull`, `hull_12` unchanged.
    /// </summary>
    [GeneratedRegex(@"_\d{3,4}$")]
    private static partial Regex SizeSuffix();

    /// <summary>
    /// One tangent per vertex for meshes that ship none: UV-derived tangents
    /// accumulate over the faces sharing a vertex, are made orthogonal to its
    /// normal, and carry the handedness in W.
    /// </summary>
    public static Vector4[] Tangents(
        Vector3[] p, Vector3[] n, Vector2[] uv, uint[] indices)
    {
        var tangent = new Vector3[p.Length];
        var bitangent = new Vector3[p.Length];
        for (var i = 0; i + 2 < indices.Length; i += 3)
        {
            var (a, b, c) = ((int)indices[i], (int)indices[i + 1], (int)indices[i + 2]);
            var (e1, e2) = (p[b] - p[a], p[c] - p[a]);
            var (u1, u2) = (uv[b] - uv[a], uv[c] - uv[a]);
            var det = u1.X * u2.Y - u2.X * u1.Y;
            // Faces with degenerate UVs add nothing to their vertices.
            if (MathF.Abs(det) < 1e-12f) continue;
            var t = (e1 * u2.Y - e2 * u1.Y) / det;
            var by = (e2 * u1.X - e1 * u2.X) / det;
            tangent[a] += t; tangent[b] += t; tangent[c] += t;
            bitangent[a] += by; bitangent[b] += by; bitangent[c] += by;
        }
        var result = new Vector4[p.Length];
        for (var i = 0; i < p.Length; i++)
        {
            // Removing the component along the normal keeps the tangent in the surface.
            var t = tangent[i] - n[i] * Vector3.Dot(n[i], tangent[i]);
            if (t.LengthSquared() < 1e-12f)
                t = Vector3.Cross(n[i], MathF.Abs(n[i].Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX);
            t = Vector3.Normalize(t);
            // W is -1 when n × t agrees with the accumulated bitangent, 1 otherwise, a zero
            // bitangent included.
            var sign = Vector3.Dot(Vector3.Cross(n[i], t), -bitangent[i]) < 0 ? -1f : 1f;
            result[i] = new Vector4(t, sign);
        }
        return result;
    }

    /// <summary>
    /// One mesh's connected islands, joined through triangles and shared vertex
    /// positions (to the millimetre): each island's box centre and bounds,
    /// ordered by the island's mean X, then mean Z.
    /// </summary>
    public static List<(Vector3 Centre, Vector3 Min, Vector3 Max)> Islands(Vector3[] p, uint[] indices)
    {
        var parent = Enumerable.Range(0, p.Length).ToArray();
        int Find(int x)
        {
            while (parent[x] != x)
            {
                // Path halving: each step points a node at its grandparent, keeping the trees
                // shallow.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }
        void Union(int a, int b) => parent[Find(a)] = Find(b);

        var byPosition = new Dictionary<(int, int, int), int>();
        for (var i = 0; i < p.Length; i++)
        {
            // Positions are keyed to the millimetre by rounding: 1.0004 and 0.9996 share a key,
            // yet points 0.2 mm apart can still fall on either side of a rounding boundary.
            var key = ((int)MathF.Round(p[i].X * 1000f), (int)MathF.Round(p[i].Y * 1000f), (int)MathF.Round(p[i].Z * 1000f));
            if (byPosition.TryGetValue(key, out var first)) Union(i, first);
            else byPosition[key] = i;
        }
        for (var i = 0; i + 2 < indices.Length; i += 3)
        {
            Union((int)indices[i], (int)indices[i + 1]);
            Union((int)indices[i], (int)indices[i + 2]);
        }

        var islands = new Dictionary<int, (Vector3 Sum, int Count, Vector3 Min, Vector3 Max)>();
        // Only vertices some triangle uses are counted; unused ones form no island.
        foreach (var i in indices.Select(x => (int)x).Distinct())
        {
            var root = Find(i);
            var s = islands.TryGetValue(root, out var found)
                ? found
                : (Sum: Vector3.Zero, Count: 0, Min: new Vector3(float.MaxValue), Max: new Vector3(float.MinValue));
            // The sum serves only the ordering; the reported centre is the box centre.
            islands[root] = (s.Sum + p[i], s.Count + 1, Vector3.Min(s.Min, p[i]), Vector3.Max(s.Max, p[i]));
        }
        return islands.Values
            .OrderBy(s => s.Sum.X / s.Count)
            .ThenBy(s => s.Sum.Z / s.Count)
            .Select(s => (Centre: (s.Min + s.Max) * 0.5f, s.Min, s.Max))
            .ToList();
    }

    private struct ScaleCtx
    {
        public Matrix4x4 matrix;
        public Dictionary<PartAnim, PartAnim> anims;
        public float scale;
    }

    /// <summary>Scale a part animation; the memo keeps shared ones shared.</summary>
    private static PartAnim? ScaledAnim(PartAnim? a, ref ScaleCtx c)
    {
        // A null animation stays null.
        return a?.Transformed(c.matrix, c.anims, c.scale);
    }

    private static PartAnim? AnimOf(SharpGLTF.Schema2.Node node, ref ImportCtx c)
    {
        // A node's own animation wins over its ancestors'.
        if (c.anims.TryGetValue(node, out var anim)) return anim;
        for (var p = node.VisualParent; p != null; p = p.VisualParent)
            if (c.anims.TryGetValue(p, out var up)) return up;
        return null;
    }

    /// <summary>
    /// A socket_type extra wins over a `type` extra; mesh nodes and craft files yield null.
    /// </summary>
    private static JsonNode? SocketKind(SharpGLTF.Schema2.Node n, ref ImportCtx c) =>
        // Craft assets take no sockets from the file. Other models mark an empty
        // as a socket by a socket_type extra, or by a socket_ name with a type extra.
        (!c.craft && n.Mesh == null
            ? (n.Extras as JsonObject)?["socket_type"] ??
              ((n.Name ?? "").StartsWith("socket_", StringComparison.Ordinal)
                  ? (n.Extras as JsonObject)?["type"] : null)
            : null)!;

    private static bool HasSocketKind(SharpGLTF.Schema2.Node n, ref ImportCtx c) =>
        SocketKind(n, ref c) != null;

    private static string? SocketOf(SharpGLTF.Schema2.Node node, ref ImportCtx c)
    {
        // The search starts at the parent, so a socket empty is not its own socket; a nameless
        // socket ancestor gives "".
        for (var p = node.VisualParent; p != null; p = p.VisualParent)
            if (HasSocketKind(p, ref c)) return p.Name ?? "";
        return null;
    }

    /// <summary>A vector scaled to unit length; near-zero ones pass through.</summary>
    internal static (float, float, float) Normal(float x, float y, float z)
    {
        var len = MathF.Sqrt(x * x + y * y + z * z);
        // Lengths at or under 1e-8 are left alone rather than divided by.
        return len <= 1e-8f ? (x, y, z) : (x / len, y / len, z / len);
    }
}
