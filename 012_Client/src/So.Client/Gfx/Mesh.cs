using System.Numerics;
using System.Runtime.InteropServices;
using SoAssets = So.Assets;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace So.Client.Gfx;

/// <summary>The ship-specific shader inputs grouped together: an optional
/// albedo, the ORM map, the normal map, whether the ORM carries occlusion,
/// an optional emission texture and optional paint maps.</summary>
public sealed record ShipMaps(
    ID3D11ShaderResourceView? Albedo, ID3D11ShaderResourceView Orm,
    ID3D11ShaderResourceView Normal, bool OrmHasOcclusion,
    ID3D11ShaderResourceView? Emission = null, PaintMaps? Paint = null);

/// <summary>The three paint maps (detail, mask, light) plus the constants
/// that drive them.</summary>
public sealed record PaintMaps(
    ID3D11ShaderResourceView Detail,
    ID3D11ShaderResourceView Mask,
    ID3D11ShaderResourceView Light,
    PaintConstants Constants);

/// <summary>A ready-to-draw mesh: GPU buffers + geometric centroid + local bounds.
/// The renderer composes a model matrix per object and feeds it to the mesh shader.</summary>
public sealed class GpuMesh : IDisposable
{
    public required ID3D11Buffer Vertices { get; init; }
    public required ID3D11Buffer Indices { get; init; }
    public required uint IndexCount { get; init; }
    /// <summary>Local transform baked into the mesh.</summary>
    public required Matrix4x4 Local { get; init; }
    /// <summary>Base color (linear).</summary>
    public required Vector3 BaseColor { get; set; }
    public required Vector3 Emissive { get; init; }
    /// <summary>Brightness applied to the emissive term at draw time.</summary>
    public float EmissiveGain { get; set; } = 3f;
    /// <summary>Diffuse texture or null.</summary>
    public ID3D11ShaderResourceView? Albedo { get; set; }
    /// <summary>The ship-specific texture group, or null.</summary>
    public ShipMaps? Ship { get; set; }
    /// <summary>Metalness 0..1.</summary>
    public float Metallic { get; set; }
    /// <summary>Roughness 0..1.</summary>
    public float Roughness { get; set; } = 1f;
    /// <summary>Specular reflectance 0..1.</summary>
    public float Specular { get; set; }
    /// <summary>Gloss 0..1.</summary>
    public float Gloss { get; set; }
    /// <summary>Mineral glow blend 0..1.</summary>
    public float MineralGlow { get; set; }
    /// <summary>Another mesh this one shares its GPU data with, or null.</summary>
    public GpuMesh? Shares { get; init; }
    /// <summary>Whether both faces are drawn.</summary>
    public bool DoubleSided { get; init; }
    /// <summary>A blended field sheet, drawn after the opaque meshes.</summary>
    public bool Field { get; init; }
    /// <summary>Opacity of a field sheet.</summary>
    public float FieldOpacity { get; init; } = 1f;
    /// <summary>Whether the mesh uses the strobe path; can be switched at runtime.</summary>
    public bool Strobe { get; set; }
    /// <summary>A model-authored animation track, or null.</summary>
    public So.Assets.PartAnim? Anim { get; init; }
    /// <summary>Socket name of the part, or null.</summary>
    public string? Socket { get; init; }
    /// <summary>Name of the mesh's material.</summary>
    public string MaterialName { get; init; } = "";
    /// <summary>Stage index of the mesh.</summary>
    public int Stage { get; init; }
    /// <summary>Geometric centroid of the mesh.</summary>
    public Vector3 Centroid { get; init; }
    public Vector3 BoundsMin { get; init; }
    public Vector3 BoundsMax { get; init; }

    /// <summary>
    /// Releases only the two buffers. The views held in Albedo and Ship are not disposed here.
    /// </summary>
    public void Dispose()
    {
        Vertices.Dispose();
        Indices.Dispose();
    }

    // Back-reference to the renderer's instance bucket.
    internal object? InstanceBucket;
}

/// <summary>Byte-sized budget for cached images. Keys are record ids; each
/// entry remembers its size and the frame it was last used. Single-threaded;
/// sizes are caller-computed so this type never touches the GPU resources
/// themselves.</summary>
public sealed class ImageBudget
{
    private readonly Dictionary<int, (long Bytes, long Frame)> _images = new();

    public long Bytes { get; private set; }
    public int Count => _images.Count;

    public void Add(int id, long bytes, long frame)
    {
        // Removing first keeps Bytes exact when an id is added again; otherwise the old size would
        // be counted twice.
        Remove(id);
        _images[id] = (bytes, frame);
        Bytes += bytes;
    }

    /// <summary>Mark recency so an image still in use does not age out.</summary>
    public void Touch(int id, long frame)
    {
        // An unknown id is ignored rather than added, so Touch never changes Bytes or Count.
        if (_images.TryGetValue(id, out var v)) _images[id] = (v.Bytes, frame);
    }

    public bool Remove(int id)
    {
        // An unknown id returns false and leaves Bytes unchanged.
        if (!_images.Remove(id, out var v)) return false;
        Bytes -= v.Bytes;
        return true;
    }

    /// <summary>Ids to evict to bring Bytes to at most keep, least recently
    /// used first (ties by id). Entries used in this or the previous frame
    /// are never candidates, so the result may fall short of keep.</summary>
    public List<int> Victims(long keep, long frame)
    {
        // This method only picks ids. Bytes changes only after the caller calls Remove for each
        // one.
        var victims = new List<int>();
        // Returns an empty list when already within budget, even if stale entries exist; nothing
        // is evicted just for age.
        if (Bytes <= keep) return victims;
        // Projected total if every id chosen so far were removed. For example, Bytes 100, keep 60
        // and stale entries of 30 each gives two victims and ends at 40.
        long clear = Bytes;
        // Only entries last used before frame - 1 qualify. At frame 10, an entry stamped 8 is a
        // candidate, but 9 or 10 is not.
        foreach (var (id, (bytes, _)) in _images
            .Where(kv => kv.Value.Frame < frame - 1)
            .OrderBy(kv => kv.Value.Frame).ThenBy(kv => kv.Key))
        {
            if (clear <= keep) break;
            victims.Add(id);
            clear -= bytes;
        }
        return victims;
    }
}
