using System.Numerics;
using So.Assets;
using StbImageSharp;
using Vortice.Direct3D11;

namespace So.Client.Gfx;

/// <summary>
/// Turns geometry into GPU meshes: the two primitives the effects draw (a box and a
/// sphere), a model pack or glTF file, and a ship file with its hull textures.
/// </summary>
public static class ModelLoader
{
    /// <summary>A unit cube centred on the origin.</summary>
    public static GpuMesh Box(ID3D11Device device, Vector3 baseColor, Vector3 emissive)
    {
        var v = new List<MeshVertex>();
        var idx = new List<uint>();
        Vector3[] normals = [Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ];
        foreach (var n in normals)
        {
            Vector3 u = MathF.Abs(n.Y) > 0.5f ? Vector3.UnitX : Vector3.UnitY;
            Vector3 t = Vector3.Cross(n, u);
            uint b = (uint)v.Count;
            v.Add(new((n - u - t) * 0.5f, n, new(0, 0)));
            v.Add(new((n + u - t) * 0.5f, n, new(1, 0)));
            v.Add(new((n + u + t) * 0.5f, n, new(1, 1)));
            v.Add(new((n - u + t) * 0.5f, n, new(0, 1)));
            idx.AddRange([b, b + 1, b + 2, b, b + 2, b + 3]);
        }
        return Mesh(device, v, idx, Matrix4x4.Identity, baseColor, emissive, "box");
    }

    /// <summary>A UV sphere of <paramref name="radius"/> about the origin.</summary>
    public static GpuMesh Sphere(ID3D11Device device, float radius, Vector3 baseColor, int segments = 16)
    {
        int rings = Math.Max(2, segments / 2), around = Math.Max(3, segments);
        var v = new List<MeshVertex>();
        var idx = new List<uint>();
        for (int r = 0; r <= rings; r++)
        {
            float phi = MathF.PI * r / rings;
            for (int a = 0; a <= around; a++)
            {
                float theta = 2 * MathF.PI * a / around;
                var n = new Vector3(MathF.Sin(phi) * MathF.Cos(theta), MathF.Cos(phi), MathF.Sin(phi) * MathF.Sin(theta));
                v.Add(new(n * radius, n, new((float)a / around, (float)r / rings)));
            }
        }
        for (int r = 0; r < rings; r++)
            for (int a = 0; a < around; a++)
            {
                uint i0 = (uint)(r * (around + 1) + a), i1 = i0 + (uint)around + 1;
                idx.AddRange([i0, i1, i0 + 1, i0 + 1, i1, i1 + 1]);
            }
        return Mesh(device, v, idx, Matrix4x4.Identity, baseColor, Vector3.Zero, "sphere");
    }

    /// <summary>A model pack (.evpack) or glTF file, uploaded.</summary>
    public static List<GpuMesh> Load(Renderer renderer, string path)
    {
        var pack = path.EndsWith(".evpack", StringComparison.OrdinalIgnoreCase)
            ? PackFormat.Read(path) : GltfImporter.Import(path);
        return Upload(renderer, pack, Path.GetFullPath(path));
    }

    /// <summary>Every part of a pack as a mesh, its material's colours and base texture
    /// applied; textures are cached under <paramref name="path"/>.</summary>
    public static List<GpuMesh> Upload(Renderer renderer, ModelPack pack, string path)
    {
        var meshes = new List<GpuMesh>();
        foreach (var part in pack.Parts)
        {
            var v = new List<MeshVertex>(part.VertexCount);
            for (int i = 0; i < part.VertexCount; i++)
            {
                var f = part.Vertices.AsSpan(i * PackPart.FloatsPerVertex, PackPart.FloatsPerVertex);
                v.Add(new(new(f[0], f[1], f[2]), new(f[3], f[4], f[5]), new(f[6], f[7])));
            }
            var mat = part.Material >= 0 && part.Material < pack.Materials.Count ? pack.Materials[part.Material] : null;
            var mesh = Mesh(renderer.Device, v, [.. part.Indices], part.Transform,
                mat is null ? Vector3.One : new(mat.BaseColorFactor.X, mat.BaseColorFactor.Y, mat.BaseColorFactor.Z),
                mat?.EmissiveFactor ?? Vector3.Zero, mat?.Name ?? part.Name);
            if (mat is { BaseColorTexture: >= 0 } && mat.BaseColorTexture < pack.Textures.Count)
                mesh.Albedo = Texture(renderer, $"{path}#{mat.BaseColorTexture}", pack.Textures[mat.BaseColorTexture].EncodedImage, 0, out _);
            meshes.Add(mesh);
        }
        return meshes;
    }

    /// <summary>A ship file's parts with their hull maps (albedo, ORM, normal, emission),
    /// each texture no larger than <paramref name="maxTexture"/> (0: as authored). Returns
    /// the bytes its textures and meshes take.</summary>
    internal static (List<GpuMesh> Meshes, long TextureBytes, long MeshBytes) UploadShip(Renderer renderer, ShipAsset asset, string key, int maxTexture)
    {
        var meshes = new List<GpuMesh>();
        long texBytes = 0, meshBytes = 0;
        var views = new Dictionary<int, ID3D11ShaderResourceView?>();
        ID3D11ShaderResourceView? Image(int i)
        {
            if (i < 0 || i >= asset.Images.Count) return null;
            if (!views.TryGetValue(i, out var view))
            {
                view = Texture(renderer, $"{key}#{i}", asset.Images[i].Encoded, maxTexture, out long bytes);
                texBytes += bytes;
                views[i] = view;
            }
            return view;
        }
        foreach (var part in asset.Parts)
        {
            var v = new ShipVertex[part.VertexCount];
            for (int i = 0; i < v.Length; i++)
            {
                var f = part.Vertices.AsSpan(i * ShipPart.FloatsPerVertex, ShipPart.FloatsPerVertex);
                v[i] = new(new(f[0], f[1], f[2]), new(f[3], f[4], f[5]), new(f[6], f[7]), new(f[8], f[9], f[10], f[11]));
            }
            var mat = asset.Materials[part.Material];
            var (centroid, _, _) = Bounds(v.Select(x => x.Position));
            var orm = Image(mat.OrmImage);
            var normal = Image(mat.NormalImage);
            var mesh = new GpuMesh
            {
                Vertices = renderer.Device.CreateBuffer(v, BindFlags.VertexBuffer),
                Indices = renderer.Device.CreateBuffer(part.Indices, BindFlags.IndexBuffer),
                IndexCount = (uint)part.Indices.Length,
                Local = Matrix4x4.Identity,
                BaseColor = new(mat.BaseColor.X, mat.BaseColor.Y, mat.BaseColor.Z),
                Emissive = mat.Emissive,
                Metallic = mat.Metallic,
                Roughness = mat.Roughness,
                DoubleSided = mat.DoubleSided,
                Field = ShipImporter.IsField(mat.Name),
                Anim = part.Anim,
                Socket = part.Socket,
                Stage = part.Stage,
                MaterialName = mat.Name,
                Centroid = centroid,
                BoundsMin = part.BoundsMin,
                BoundsMax = part.BoundsMax,
            };
            if (orm != null && normal != null)
                mesh.Ship = new ShipMaps(Image(mat.AlbedoImage), orm, normal, mat.OrmHasOcclusion, Image(mat.EmissiveImage));
            else
                mesh.Albedo = Image(mat.AlbedoImage);
            meshBytes += (long)v.Length * 48 + part.Indices.Length * 4L;
            meshes.Add(mesh);
        }
        return (meshes, texBytes, meshBytes);
    }

    private static GpuMesh Mesh(ID3D11Device device, List<MeshVertex> v, List<uint> idx, Matrix4x4 local,
        Vector3 baseColor, Vector3 emissive, string material)
    {
        var (centroid, lo, hi) = Bounds(v.Select(x => Vector3.Transform(x.Position, local)));
        return new GpuMesh
        {
            Vertices = device.CreateBuffer(v.ToArray(), BindFlags.VertexBuffer),
            Indices = device.CreateBuffer(idx.ToArray(), BindFlags.IndexBuffer),
            IndexCount = (uint)idx.Count,
            Local = local,
            BaseColor = baseColor,
            Emissive = emissive,
            MaterialName = material,
            Centroid = centroid,
            BoundsMin = lo,
            BoundsMax = hi,
        };
    }

    private static (Vector3 Centroid, Vector3 Min, Vector3 Max) Bounds(IEnumerable<Vector3> points)
    {
        Vector3 lo = new(float.MaxValue), hi = new(float.MinValue), sum = Vector3.Zero;
        int n = 0;
        foreach (var p in points)
        {
            lo = Vector3.Min(lo, p);
            hi = Vector3.Max(hi, p);
            sum += p;
            n++;
        }
        return n == 0 ? (Vector3.Zero, Vector3.Zero, Vector3.Zero) : (sum / n, lo, hi);
    }

    private static ID3D11ShaderResourceView Texture(Renderer renderer, string key, byte[] encoded, int max, out long bytes)
    {
        var image = ImageResult.FromMemory(encoded, ColorComponents.RedGreenBlueAlpha);
        var (w, h, rgba) = max > 0 ? ArtMaps.Shrink(image.Width, image.Height, image.Data, max) : (image.Width, image.Height, image.Data);
        bytes = rgba.LongLength * 4 / 3;   // with its mip chain
        return renderer.Textures.FromPixels(key, w, h, rgba, true);
    }
}
