using System.Runtime.InteropServices;
using Vortice;
using Vortice.DXGI;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using So.UI;
using static Vortice.Direct3D11.D3D11;

namespace So.Client.Gfx;

/// <summary>
/// Draws the DrawList every other renderer produced. 2D against a screen sized
/// surface, no depth, scissored by the rectangles the widgets clipped to.
///
/// Text coverage lives in a single-channel atlas, so glyphs and plain fills are the same
/// instruction. Images are held against a budget and trimmed least recently drawn first.
/// </summary>
public sealed class UiRenderer : IDisposable
{
    // Images past this are trimmed, least recently drawn first.
    public long ImageBudgetBytes { get; set; } = 256L << 20;
    public long ImageBytes => _budget.Bytes;
    public int ImageCount => _budget.Count;

    // Set when the card said no even after a trim. Read it to show why
    // a panel is missing instead of a lasting blank.
    public bool OutOfMemory { get; set; }

    readonly ID3D11Device _device;
    readonly ID3D11DeviceContext _ctx;
    readonly ID3D11VertexShader _vs;
    readonly ID3D11PixelShader _ps, _psImage;
    // Ids of the images this renderer owns, the only ones RemoveImage and the budget release.
    readonly HashSet<int> _imageIds = new();
    readonly ID3D11InputLayout _layout;
    readonly ID3D11Buffer _screenCb;
    readonly ID3D11BlendState _blend;
    readonly ID3D11SamplerState _sampler;
    readonly ID3D11DepthStencilState _depthOff;
    readonly ID3D11RasterizerState _scissorRaster;
    /// <summary>
    /// Keyed by id: 0 is the white texel, then come atlases, owned images and borrowed views. A
    /// borrowed view's tex is null.
    /// </summary>
    readonly Dictionary<int, (ID3D11Texture2D tex, ID3D11ShaderResourceView view)> _textures = new();
    ID3D11Buffer? _vb, _ib;
    int _vbCapacity, _ibCapacity;

    // Counted running, so a frame asks nothing of the graphics card.
    readonly ImageBudget _budget = new();
    long _frame;
    // Strictly increasing, so removing an image and adding another never reissues its id.
    int _lastId;

    // Borrowed views, whose textures the game owns.
    readonly HashSet<int> _views = new();

    public UiRenderer(Renderer renderer, string shaderDir)
    {
        _device = renderer.Device;
        _ctx = renderer.Context;
        string src = File.ReadAllText(Path.Combine(shaderDir, "Ui.hlsl"));

        var vsBlob = ShaderCache.Compile(src, "VSMain", "Ui.hlsl", "vs_5_0");
        _vs = _device.CreateVertexShader(vsBlob.Span, null);
        _ps = _device.CreatePixelShader(ShaderCache.Compile(src, "PSMain", "Ui.hlsl", "ps_5_0").Span, null);
        _psImage = _device.CreatePixelShader(ShaderCache.Compile(src, "PSImage", "Ui.hlsl", "ps_5_0").Span, null);

        // The offsets describe a 20-byte vertex: two floats of position, two of texture
        // coordinate, and four bytes of colour. Render takes the stride from UiVertex's size, so
        // the struct must keep this layout.
        _layout = _device.CreateInputLayout(new[]
        {
            new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0, 0),
            new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 8, 0),
            new InputElementDescription("COLOR", 0, Format.R8G8B8A8_UNorm, 16, 0),
        }, vsBlob.Span);

        // 16 bytes, the smallest a constant buffer can be: screen width and height, then two zeros
        // of padding.
        _screenCb = _device.CreateBuffer(new BufferDescription(16, BindFlags.ConstantBuffer), (SubresourceData?)null);
        _blend = _device.CreateBlendState(BlendDescription.NonPremultiplied);
        _sampler = _device.CreateSamplerState(SamplerDescription.LinearClamp);
        _depthOff = _device.CreateDepthStencilState(DepthStencilDescription.None);
        _scissorRaster = _device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid) { ScissorEnable = true });

        // The white texel a widget that draws no glyphs points at.
        Upload(0, 1, 1, new byte[] { 255 });
    }

    /// <summary>Creates one texture per atlas the renderer will ever see. They are fixed.</summary>
    public void Register(UiFont font)
    {
        // An atlas takes its id from the same sequence as images and views. It is not added to
        // _imageIds, so the budget never trims it.
        font.TextureId = NextId();
        Upload(font.TextureId, font.AtlasWidth, font.AtlasHeight, font.Atlas);
    }

    /// <summary>
    /// An RGBA panel, given mips because it is shown at several scales as the window opens and
    /// filtering then picks a level rather than shimmering. 0, the white texel, when the card
    /// is already full and trimming what it holds did not leave room either.
    /// </summary>
    public int AddImage(int width, int height, byte[] rgba) =>
        WithRoom((long)width * height * 4 * 4 / 3, () => MakeImage(width, height, rgba));

    /// <summary>Disposed when the upload fails, so a texture the card rejects is never kept.</summary>
    (ID3D11Texture2D tex, ID3D11ShaderResourceView view) MakeImage(int width, int height, byte[] rgba)
    {
        // MipLevels 0 gives the full chain, and generating it needs the RenderTarget bind and the
        // GenerateMips flag.
        var tex = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 0,
            ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            MiscFlags = ResourceOptionFlags.GenerateMips,
        });
        try
        {
            _ctx.UpdateSubresource<byte>(rgba, tex, 0, (uint)(width * 4));
            // Views are immutable, so the generated chain exists once a view covers it.
            var view = _device.CreateShaderResourceView(tex);
            _ctx.GenerateMips(view);
            return (tex, view);
        }
        catch
        {
            tex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A button or panel whose mip chain was written ahead of time.
    /// 0, the white texel, when there is no room to spare for it. The chain is
    /// already made, so nothing downstream generates.
    /// </summary>
    public int AddImage(So.Assets.DdsFile dds) =>
        WithRoom(dds.ByteSize, () => TextureCache.UploadDds(_device, dds));

    /// <summary>
    /// Makes room first, so the card is not pushed into refusing: the place to trim is here,
    /// between frames, where dropping a texture cannot leave the command list naming it. A
    /// refusal trims everything unused and asks once more; beyond that the image is skipped
    /// for good rather than failing the frame, and <see cref="OutOfMemory"/> is what says why.
    /// </summary>
    int WithRoom(long bytes, Func<(ID3D11Texture2D tex, ID3D11ShaderResourceView view)> make)
    {
        // The byte count includes the mip chain, at about a third over the top level: a 256 by 256
        // image asks 256*256*4*4/3 = 349,525 bytes. With the default 256 MB budget, the held
        // images are first trimmed to 256 MB less that.
        Trim(ImageBudgetBytes - bytes);
        (ID3D11Texture2D tex, ID3D11ShaderResourceView view) t;
        try { t = make(); }
        catch (SharpGen.Runtime.SharpGenException e) when (IsOutOfMemory(e))
        {
            // Trim(0) drops every image the budget will give up, before the one retry.
            Trim(0);
            try { t = make(); }
            catch (SharpGen.Runtime.SharpGenException e2) when (IsOutOfMemory(e2))
            {
                // The card holds nothing more. The image is skipped rather than thrown, and
                // the caller gets the id its drawing already falls back from.
                OutOfMemory = true;
                Console.Error.WriteLine(
                    $"Interface image skipped: the graphics card is out of memory "
                    + $"({bytes >> 10} KB asked, {ImageBytes >> 20} MB of images held)");
                // 0 is the white texel, so a widget drawing with it shows a plain fill instead of
                // failing.
                return 0;
            }
        }
        int id = NextId();
        _textures[id] = t;
        _imageIds.Add(id);
        _budget.Add(id, bytes, _frame);
        return id;
    }

    // Strictly increasing, so taking an id off the end and adding again never reissues one a
    // widget is still drawing with.
    int NextId() => _lastId = Math.Max(_lastId, _textures.Count == 0 ? 0 : _textures.Keys.Max()) + 1;

    // E_OUTOFMEMORY.
    public static bool IsOutOfMemory(SharpGen.Runtime.SharpGenException e) =>
        e.ResultCode.Code == unchecked((int)0x8007000E);

    /// <summary>
    /// Borrows a view for a texture the game owns (a render target it renders into). Held
    /// by the same ids, so widgets and the renderer do not care which they are handed.
    /// </summary>
    public int AddView(ID3D11ShaderResourceView view)
    {
        int id = NextId();
        // No owned texture: RemoveView forgets the id and must not dispose what the game keeps.
        _textures[id] = (null!, view);
        _views.Add(id);
        return id;
    }

    /// <summary>
    /// Gives back a view AddView borrowed, whose texture the game owns. Removing the
    /// id through RemoveImage would dispose a texture the game still renders into.
    /// </summary>
    public void RemoveView(int id)
    {
        // An id that was never a borrowed view is left alone, so passing an image id here removes
        // nothing.
        if (!_views.Remove(id)) return;
        _textures.Remove(id, out _);
    }

    /// <summary>
    /// Whether the id still names a texture. An image may have been taken back by the
    /// budget since it was added.
    /// </summary>
    public bool HasImage(int id) => _textures.ContainsKey(id);

    /// <summary>
    /// Releases an image this renderer made. An id already removed is ignored, and a view
    /// is never an image to remove.
    /// </summary>
    public void RemoveImage(int id)
    {
        // Checking _imageIds first keeps atlases and borrowed views from being disposed here.
        if (!_imageIds.Remove(id)) return;
        if (!_textures.Remove(id, out var t)) return;
        t.view.Dispose();
        t.tex.Dispose();
        _budget.Remove(id);
    }

    /// <summary>
    /// Trims the images to <paramref name="keep"/> bytes, least recently drawn overall
    /// first. Only between frames.
    /// </summary>
    public void Trim(long keep)
    {
        foreach (int id in _budget.Victims(keep, _frame)) RemoveImage(id);
    }

    // Single-channel coverage: the glyph atlases and the white texel.
    void Upload(int id, int width, int height, byte[] coverage)
    {
        var tex = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
        });
        // One byte per texel, so the row pitch is the width.
        _ctx.UpdateSubresource<byte>(coverage, tex, 0, (uint)width);
        _textures[id] = (tex, _device.CreateShaderResourceView(tex));
    }

    public unsafe void Render(DrawList list, int width, int height)
    {
        // Counted before the empty check, so a frame with nothing to draw still ages the images
        // for the budget.
        _frame++;
        if (list.Commands.Count == 0) return;

        // When the buffers cannot grow, this frame's interface is skipped; the old buffers and
        // capacities stay.
        if (!EnsureCapacity(list.Vertices.Length, list.Indices.Length)) return;

        var mv = _ctx.Map(_vb!, 0, MapMode.WriteDiscard);
        list.Vertices.CopyTo(new Span<UiVertex>((void*)mv.DataPointer, list.Vertices.Length));
        _ctx.Unmap(_vb!, 0);
        var mi = _ctx.Map(_ib!, 0, MapMode.WriteDiscard);
        list.Indices.CopyTo(new Span<uint>((void*)mi.DataPointer, list.Indices.Length));
        _ctx.Unmap(_ib!, 0);

        _ctx.UpdateSubresource(new System.Numerics.Vector4(width, height, 0, 0), _screenCb);

        _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _ctx.IASetInputLayout(_layout);
        _ctx.IASetVertexBuffer(0, _vb!, (uint)Marshal.SizeOf<UiVertex>());
        _ctx.IASetIndexBuffer(_ib!, Format.R32_UInt, 0);
        _ctx.VSSetShader(_vs);
        _ctx.PSSetShader(_ps);
        _ctx.VSSetConstantBuffer(0, _screenCb);
        _ctx.PSSetSampler(0, _sampler);
        _ctx.OMSetBlendState(_blend);
        _ctx.OMSetDepthStencilState(_depthOff, 0);
        _ctx.RSSetState(_scissorRaster);

        foreach (var cmd in list.Commands)
        {
            // A command with no clip is clipped to the whole screen. Floor and ceiling widen the
            // scissor to whole pixels, so a clip from 10.5 to 20.2 covers pixels 10 through 20.
            var clip = cmd.Clip ?? new UiRect(0, 0, width, height);
            _ctx.RSSetScissorRect(new Vortice.RawRect(
                (int)MathF.Floor(clip.X), (int)MathF.Floor(clip.Y),
                (int)MathF.Ceiling(clip.Right), (int)MathF.Ceiling(clip.Bottom)));
            // An id with no texture, such as an image the budget trimmed, draws nothing for that
            // command.
            if (_textures.TryGetValue(cmd.TextureId, out var t))
            {
                // Owned images and borrowed views take the image shader, the atlases the
                // coverage one. Drawing an owned image marks it as recently used.
                bool owned = _imageIds.Contains(cmd.TextureId);
                if (owned) _budget.Touch(cmd.TextureId, _frame);
                owned |= _views.Contains(cmd.TextureId);
                _ctx.PSSetShader(owned ? _psImage : _ps);
                _ctx.PSSetShaderResource(0, t.view);
                _ctx.DrawIndexed((uint)cmd.IndexCount, (uint)cmd.IndexStart, 0);
            }
        }
        // Blend and rasterizer state go back to the defaults, so the next pass does not inherit
        // blending or the scissor test.
        _ctx.OMSetBlendState(null);
        _ctx.RSSetState(null);
    }

    /// <summary>
    /// Returns false when the buffers cannot grow, so the frame is left blank instead
    /// of thrown.
    /// </summary>
    bool EnsureCapacity(int vertices, int indices)
    {
        // The buffers grow to whatever an interface asks for, at least doubling, since a
        // dynamic buffer only takes the bytes it was created with.
        if (vertices > _vbCapacity)
        {
            // Grows to the larger of what is needed and twice the current size: with 1,000
            // vertices held and 1,200 asked, it makes room for 2,000.
            int n = Math.Max(vertices, _vbCapacity * 2);
            var grown = Grow((uint)(n * Marshal.SizeOf<UiVertex>()), BindFlags.VertexBuffer);
            // A failed grow leaves the old buffer and its capacity in place.
            if (grown == null) return false;
            _vb?.Dispose(); _vb = grown; _vbCapacity = n;
        }
        if (indices > _ibCapacity)
        {
            int n = Math.Max(indices, _ibCapacity * 2);
            var grown = Grow((uint)(n * sizeof(uint)), BindFlags.IndexBuffer);
            if (grown == null) return false;
            _ib?.Dispose(); _ib = grown; _ibCapacity = n;
        }
        return true;
    }

    // A card that is full has what is unused trimmed and is asked once more; beyond that
    // the frame's interface is skipped rather than the process lost.
    ID3D11Buffer? Grow(uint bytes, BindFlags bind)
    {
        var desc = new BufferDescription(bytes, bind, ResourceUsage.Dynamic, CpuAccessFlags.Write);
        try { return _device.CreateBuffer(desc); }
        catch (SharpGen.Runtime.SharpGenException e) when (IsOutOfMemory(e))
        {
            // Trimming images frees card memory before the buffer is asked for once more.
            Trim(0);
            try { return _device.CreateBuffer(desc); }
            catch (SharpGen.Runtime.SharpGenException e2) when (IsOutOfMemory(e2))
            {
                OutOfMemory = true;
                Console.Error.WriteLine($"Interface skipped this frame: the graphics card is out of memory ({bytes >> 10} KB asked)");
                return null;
            }
        }
    }

    public void Dispose()
    {
        // A view the game handed over is given back by its owner, not here, so shutdown does
        // not release a texture the game still binds during teardown.
        foreach (var (id, t) in _textures)
            if (!_views.Contains(id))
            {
                t.view.Dispose();
                t.tex.Dispose();
            }
        _vb?.Dispose();
        _ib?.Dispose();
        _vs.Dispose(); _ps.Dispose(); _psImage.Dispose(); _layout.Dispose(); _screenCb.Dispose();
        _blend.Dispose(); _sampler.Dispose(); _depthOff.Dispose(); _scissorRaster.Dispose();
    }
}
