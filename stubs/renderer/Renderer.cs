// Stand-in for the client's Direct3D 11 renderer (So.Client.Gfx.Renderer), which wraps the
// D3D11 device, swap chain, shaders and passes every screen draws through. Direct3D 11 does
// not exist on Linux, so this stand-in draws nothing: it keeps the back buffer's size, counts
// what it is asked to draw, keeps the frame constants callers read back (time, scale, view),
// and its read-backs give a blank image of the right size. Device and Context are null here.
using System.Numerics;
using Vortice.Direct3D11;

namespace So.Client.Gfx;

public sealed class Renderer : IDisposable
{
    /// <summary>Bytes of the impostor atlas: 512 slices of 256 x 256 RGBA.</summary>
    public const long ImpostorAtlasBytes = 512L * 256 * 256 * 4;

    private FrameConstants _frame;
    private readonly List<(string Name, double Ms)> _passes = [];
    private int _slices;

    public Renderer(nint window, int width, int height)
    {
        Window = window;
        Resize(width, height);
        Textures = new TextureCache(Device, Context);
    }

    public nint Window { get; }

    public ID3D11Device Device => null!;

    public ID3D11DeviceContext Context => null!;

    public TextureCache Textures { get; }

    public FxBatch Fx { get; } = new();

    public int Width { get; private set; }

    public int Height { get; private set; }

    public bool VSync { get; set; } = true;

    public float RenderScale { get; set; } = 1f;

    public float IconScale { get; set; } = 1f;

    public bool GpuTiming { get; set; }

    public SkyLook Sky { get; set; } = SkyLook.Default;

    public ID3D11ShaderResourceView? Plate { get; set; }

    public bool HasMarkingAtlas => false;

    /// <summary>Seconds of the current frame, as its constants carry them.</summary>
    public double Time => _frame.CameraPos.W;

    public float PixelsPerMetre => _frame.CameraRight.W;

    public double LastGpuMs { get; private set; } = double.NaN;

    public IReadOnlyList<(string Name, double Ms)> LastGpuPasses => _passes;

    public int DrawCalls { get; private set; }
    public long Triangles { get; private set; }
    public int Instances { get; private set; }
    public int IconsDrawn { get; private set; }
    public int ImpostorsDrawn { get; private set; }
    public int OverlaysDrawn { get; private set; }
    public int SpotLightsLit { get; private set; }
    public int ImpostorBakes { get; private set; }
    public int ImpostorSlices => _slices;

    public string AdapterSummary() => "no Direct3D 11 device (stand-in renderer)";

    public (long UsedMb, long BudgetMb) VideoMemoryMb() => (0, 0);

    public void Resize(int width, int height)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
    }

    public void BeginFrame(in FrameConstants frame)
    {
        _frame = frame;
        DrawCalls = 0;
        Triangles = 0;
        Instances = 0;
        IconsDrawn = ImpostorsDrawn = OverlaysDrawn = 0;
        Fx.Begin(new Vector3(frame.CameraPos.X, frame.CameraPos.Y, frame.CameraPos.Z),
            new Vector3(frame.Focus.X, frame.Focus.Y, frame.Focus.Z), frame.EyeOffset.W,
            new Vector3(frame.CameraRight.X, frame.CameraRight.Y, frame.CameraRight.Z),
            new Vector3(frame.CameraUp.X, frame.CameraUp.Y, frame.CameraUp.Z));
    }

    /// <summary>A flat frame for 2D screens: only the sky pass's camera and screen.</summary>
    public void BeginClassicFrame(in SkyConstants sky)
    {
        BeginFrame(new FrameConstants { Screen = sky.Screen });
    }

    public void BeginEffects() => DrawCalls++;

    public void EndFrame()
    {
        _passes.Clear();
        if (GpuTiming)
        {
            _passes.Add(("backdrop", 0));
            _passes.Add(("zones", 0));
            LastGpuMs = 0;
        }
        else
        {
            LastGpuMs = double.NaN;
        }
    }

    public void Present()
    {
    }

    public void SetNebula(ID3D11ShaderResourceView? near, ID3D11ShaderResourceView? far)
    {
    }

    public void SetSkyFeatures(Vector4[] slots, ID3D11ShaderResourceView[]? atlases)
    {
    }

    public void SetLights(ReadOnlySpan<SpotLight> spots) => SpotLightsLit = Math.Min(spots.Length, 4);

    /// <summary>Whether a sphere at <paramref name="at"/> of <paramref name="radius"/> can show in this frame's view.</summary>
    public bool InView(Vector3 at, float radius)
    {
        Vector4 clip = Vector4.Transform(new Vector4(at, 1), _frame.ViewProj);
        if (clip.W <= 1e-6f) return true;
        float slack = radius * MathF.Max(_frame.CameraRight.W, 1e-6f) * 2f / Width * clip.W;
        return MathF.Abs(clip.X) <= clip.W + slack && MathF.Abs(clip.Y) <= clip.W + slack;
    }

    public void Draw(GpuMesh mesh, Matrix4x4 world, Vector3? emissive = null, float strobePhase = 0f) => Count(mesh);

    public void DrawShip(GpuMesh mesh, in Matrix4x4 world, Vector4 tint, float strobePhase, Vector2 fade, float light) => Count(mesh);

    public void DrawDecal(GpuMesh mesh, in Matrix4x4 world, Vector4 tint, DecalConstants decal, Vector2 fade, float light) => Count(mesh);

    internal ID3D11ShaderResourceView? OverlayMap(OverlayLook look) => null;

    internal void DrawOverlay(GpuMesh mesh, in Matrix4x4 world, Vector4 tint, ID3D11ShaderResourceView? shader, in OverlayConstants constants, Vector2 fade)
    {
        Count(mesh);
        OverlaysDrawn++;
    }

    public void DrawImpostor(ImpostorCell? cell, in Matrix4x4 world, Vector4 tint, Vector2 fade)
    {
        DrawCalls++;
        Instances++;
        ImpostorsDrawn++;
    }

    internal void DrawIcon(in Matrix4x4 world, ImpostorCell? cell, IconClass icon, ShipMark mark, uint id, Vector2 fade = default)
    {
        DrawCalls++;
        Instances++;
        IconsDrawn++;
    }

    /// <summary>A slot in the impostor atlas for these meshes, framed round their bounds; null when they have none.</summary>
    public ImpostorCell? RequestImpostor(IReadOnlyList<GpuMesh> meshes)
    {
        if (meshes.Count == 0 || _slices >= 512) return null;
        Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
        foreach (var m in meshes)
        {
            lo = Vector3.Min(lo, m.BoundsMin);
            hi = Vector3.Max(hi, m.BoundsMax);
        }
        var (centre, half) = ImpostorCell.Frame(lo, hi);
        ImpostorBakes++;
        return new ImpostorCell { Slice = _slices++, Centre = centre, Half = half, Bottom = lo.Y, Top = hi.Y, Ready = true };
    }

    public (ID3D11Texture2D Texture, ID3D11ShaderResourceView View)? ImpostorImage(ImpostorCell cell) => null;

    public StageTarget CreateStageTarget(int width, int height) => new()
    {
        Width = width,
        Height = height,
        Texture = new ID3D11Texture2D(0),
        Rtv = new ID3D11RenderTargetView(0),
        View = new ID3D11ShaderResourceView(0),
    };

    public void RenderStage(StageTarget target, in FrameConstants frame, Vector4 clear, Action<Renderer> draw)
    {
        var (w, h, kept) = (Width, Height, _frame);
        Resize(target.Width, target.Height);
        BeginFrame(frame);
        draw(this);
        (Width, Height, _frame) = (w, h, kept);
    }

    /// <summary>The stage's RGBA pixels: blank here.</summary>
    public byte[] ReadStage(StageTarget target) => new byte[target.Width * target.Height * 4];

    /// <summary>The back buffer's RGBA pixels: blank here, at the back buffer's size.</summary>
    public (int Width, int Height, byte[] Pixels) ReadBackBuffer() => (Width, Height, new byte[Width * Height * 4]);

    public void SaveBackBufferPng(string path)
    {
        var (w, h, pixels) = ReadBackBuffer();
        PngWriter.WriteRgba(path, w, h, pixels);
    }

    private void Count(GpuMesh mesh)
    {
        DrawCalls++;
        Instances++;
        Triangles += mesh.IndexCount / 3;
    }

    public void Dispose() => Textures.Dispose();
}
