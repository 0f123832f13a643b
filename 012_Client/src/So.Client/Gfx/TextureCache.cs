/*
 * Caches Direct3D 11 textures by string key so that each image is decoded and uploaded to the GPU
 * once. The loaders check `_byKey` first and return the stored view on a hit. On a miss, they
 * decode with StbImageSharp as RGBA, or take raw pixels or a parsed DDS, then create the texture
 * and view and record both under the key. `Upload` and `FromPixels16` append to `_textures`, and
 * the callers of `Upload` read `_textures[^1]` right afterwards, so nothing may add to that list
 * in between. `Evict` frees a single entry, while `Dispose` frees every stored view and texture.
 */
using System.IO;
using So.Assets;
using StbImageSharp;
using Vortice.D3DCompiler;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace So.Client.Gfx;

public sealed class TextureCache : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _ctx;
    /// <summary>
    /// The key is the caller's string or a prefixed full path. File keys use "file:", processed
    /// file keys add "#" and the tag, and DDS paths use "dds:", so one path can map to several
    /// entries.
    /// </summary>
    private readonly Dictionary<string, ID3D11ShaderResourceView> _byKey = new();
    /// <summary>
    /// Holds every texture created here, so `Dispose` can release them even though only views are
    /// handed out.
    /// </summary>
    private readonly List<ID3D11Texture2D> _textures = new();
    /// <summary>
    /// Links a key to its texture so that `Evict` can dispose the texture along with the view.
    /// </summary>
    private readonly Dictionary<string, ID3D11Texture2D> _texOf = new();

    public TextureCache(ID3D11Device device, ID3D11DeviceContext ctx)
    {
        _device = device;
        _ctx = ctx;
    }

    public ID3D11ShaderResourceView FromFile(string path) =>
        Get("file:" + Path.GetFullPath(path), () => File.ReadAllBytes(path));

    /// <summary>
    /// The tag is part of the key, so the same file run through different processing gets separate
    /// textures. `process` changes the decoded RGBA bytes in place before upload. It receives
    /// width, height and data, with 4 bytes per pixel.
    /// </summary>
    public ID3D11ShaderResourceView FromFileProcessed(string path, string tag, Action<int, int, byte[]> process)
    {
        string key = "file:" + Path.GetFullPath(path) + "#" + tag;
        if (_byKey.TryGetValue(key, out var existing))
        {
            return existing;
        }

        ImageResult img = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
        process(img.Width, img.Height, img.Data);
        ID3D11ShaderResourceView srv = Upload(img.Width, img.Height, img.Data);
        _byKey[key] = srv;
        // This relies on `Upload` having just added its texture as the last element of
        // `_textures`.
        _texOf[key] = _textures[^1];
        return srv;
    }

    public ID3D11ShaderResourceView Get(string key, Func<byte[]> bytes)
    {
        if (_byKey.TryGetValue(key, out var existing))
        {
            return existing;
        }

        ImageResult img = ImageResult.FromMemory(bytes(), ColorComponents.RedGreenBlueAlpha);
        ID3D11ShaderResourceView srv = Upload(img.Width, img.Height, img.Data);
        _byKey[key] = srv;
        _texOf[key] = _textures[^1];
        return srv;
    }

    public bool TryGet(string key, out ID3D11ShaderResourceView srv) => _byKey.TryGetValue(key, out srv!);

    public ID3D11ShaderResourceView FromPixels(string key, int width, int height, byte[] rgba, bool srgb)
    {
        if (_byKey.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var srv = Upload(width, height, rgba, srgb);
        _byKey[key] = srv;
        _texOf[key] = _textures[^1];
        return srv;
    }

    public ID3D11ShaderResourceView FromDdsData(string key, DdsFile dds)
    {
        if (_byKey.TryGetValue(key, out var existing))
        {
            return existing;
        }

        // A DDS already contains its mip chain, so it goes through `UploadDds` rather than
        // `Upload`. Because `UploadDds` is static and does not touch `_textures`, the texture is
        // added here.
        var (texture, srv) = UploadDds(_device, dds);
        _textures.Add(texture);
        _byKey[key] = srv;
        _texOf[key] = texture;
        return srv;
    }

    public ID3D11ShaderResourceView FromDds(string path)
    {
        string key = "dds:" + Path.GetFullPath(path);
        if (_byKey.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var (texture, srv) = UploadDds(_device, DdsFile.Read(File.ReadAllBytes(path)));
        _textures.Add(texture);
        _byKey[key] = srv;
        _texOf[key] = texture;
        return srv;
    }

    /// <summary>AssetCatalog emits a DDS with its own mips.</summary>
    public static unsafe (ID3D11Texture2D Texture, ID3D11ShaderResourceView View) UploadDds(ID3D11Device device, DdsFile dds)
    {
        var subresources = new SubresourceData[dds.Mips.Length];
        // `dds.Data` stays pinned until the texture is created, because each subresource points
        // into it at that mip's offset and row pitch.
        fixed (byte* data = dds.Data)
        {
            for (int m = 0; m < subresources.Length; m++)
            {
                subresources[m] = new SubresourceData((nint)(data + dds.Mips[m].Offset), (uint)dds.Mips[m].RowPitch);
            }

            // A format code of 99 gives BC7 sRGB and 98 gives BC7 linear; any other value falls
            // back to BC5. The texture is immutable, so all mip data must be present at creation.
            var desc = new Texture2DDescription
            {
                Width = (uint)dds.Width,
                Height = (uint)dds.Height,
                MipLevels = (uint)dds.Mips.Length,
                ArraySize = 1,
                Format = dds.Format == 99 ? Format.BC7_UNorm_SRgb
                       : dds.Format == 98 ? Format.BC7_UNorm
                       : Format.BC5_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource,
            };
            var texture = device.CreateTexture2D(desc, subresources);
            return (texture, device.CreateShaderResourceView(texture));
        }
    }

    private ID3D11ShaderResourceView Upload(int width, int height, byte[] rgba, bool srgb = true)
    {
        // `MipLevels` 0 asks for a full mip chain. `GenerateMips` requires both the `GenerateMips`
        // flag and the `RenderTarget` bind flag.
        var tex = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 0,
            ArraySize = 1,
            Format = srgb ? Format.R8G8B8A8_UNorm_SRgb : Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            MiscFlags = ResourceOptionFlags.GenerateMips,
        });
        // Only mip 0 is filled, using a row pitch of 4 bytes per pixel; for example, 256 pixels
        // wide gives 1024 bytes. `GenerateMips` then derives the smaller levels.
        _ctx.UpdateSubresource(rgba, tex, 0, (uint)(width * 4));
        var srv = _device.CreateShaderResourceView(tex);
        _ctx.GenerateMips(srv);
        _textures.Add(tex);
        return srv;
    }

    public ID3D11ShaderResourceView FromPixels16(string key, int width, int height, ushort[] rgba)
    {
        if (_byKey.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var tex = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 0,
            ArraySize = 1,
            Format = Format.R16G16B16A16_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            MiscFlags = ResourceOptionFlags.GenerateMips,
        });
        // Each pixel has four 16-bit channels, so the row pitch is 8 bytes per pixel.
        _ctx.UpdateSubresource(rgba, tex, 0, (uint)(width * 8));
        var srv = _device.CreateShaderResourceView(tex);
        _ctx.GenerateMips(srv);
        _textures.Add(tex);
        _byKey[key] = srv;
        _texOf[key] = tex;
        return srv;
    }

    /// <summary>
    /// An unknown key is ignored. Any view returned earlier for this key becomes invalid once it is
    /// disposed here.
    /// </summary>
    public void Evict(string key)
    {
        if (!_byKey.Remove(key, out var srv))
        {
            return;
        }

        srv.Dispose();
        if (_texOf.Remove(key, out var tex))
        {
            _textures.Remove(tex);
            tex.Dispose();
        }
    }

    public void Dispose()
    {
        foreach (var s in _byKey.Values)
        {
            s.Dispose();
        }

        foreach (var t in _textures)
        {
            t.Dispose();
        }

        _byKey.Clear();
        _textures.Clear();
    }
}
