using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vortice.Direct3D11;

namespace So.Client.Gfx;

/// <summary>A spot light with a plain cone for a shape.</summary>
public readonly record struct SpotLight(Vector3 Position, Vector2 Axis, float CosHalf, float Reach, Vector3 Colour);

/// <summary>
/// A frame's lights, shaped as the shader reads them. One lane per light, packed across
/// four float4s so the HLSL packing turns into a clean <c>Pos[k]</c> index rather than a
/// byte-by-byte struct walk.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct LightConstants
{
    public Vector4 Pos0, Pos1, Pos2, Pos3;
    public Vector4 Axis0, Axis1, Axis2, Axis3;
    public Vector4 Col0, Col1, Col2, Col3;
    /// <summary>
    /// Count fills a whole float4, keeping the struct a multiple of 16 bytes as constant-buffer
    /// registers require (13 × 16 = 208).
    /// </summary>
    public Vector4 Count;

    public void Set(int k, Vector4 pos, Vector4 axis, Vector4 col)
    {
        switch (k)
        {
            case 0: Pos0 = pos; Axis0 = axis; Col0 = col; break;
            case 1: Pos1 = pos; Axis1 = axis; Col1 = col; break;
            case 2: Pos2 = pos; Axis2 = axis; Col2 = col; break;
            // Any k outside 0–2, negative included, writes lane 3, so a fifth light overwrites the
            // fourth.
            default: Pos3 = pos; Axis3 = axis; Col3 = col; break;
        }
    }
}

/// <summary>
/// A generated backdrop — two nebula tints, a dust band, a star field, a haze and the
/// optional layers behind them. <see cref="Default"/> is the stock look.
/// </summary>
public sealed record SkyLook(
    Vector3 TintA, Vector3 TintB, float NebulaStrength,
    float Seed, float BandAngle, float BandStrength, float StarDensity,
    Vector4 Haze, Vector3 StarTint,
    Vector4 Hole = default)
{
    /// <summary>
    /// Zero unless set, which is what Default leaves it at; PlateGain likewise defaults to 0.
    /// </summary>
    public Vector4 Hole { get; init; } = Hole;
    public float PlateGain { get; init; }

    public static readonly SkyLook Default = new(
        new Vector3(0.35f, 0.55f, 1.00f), new Vector3(0.55f, 0.25f, 0.45f), 0.16f,
        0f, 0.6f, 0.60f, 1.0f,
        Vector4.Zero, Vector3.One);
}

/// <summary>One placed image, as a slot of the decal stack.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DecalConstants
{
    public Vector4 Origin, AxisU, AxisV, AxisN;
    public Vector4 Ink;
    public Vector4 Plate, Layout, Extra;
    public Vector4 PlayerInk;
    /// <summary>
    /// One byte per damage cell, four to a word, cell 0 in the low byte of
    /// <see cref="Cells0"/>. Spelled out as scalars so the struct crosses to the shader
    /// exactly as laid out here.
    /// </summary>
    public uint Cells0, Cells1, Cells2, Cells3, Cells4, Cells5, Cells6, Cells7;

    /// <summary>Most cells a slot holds: 8 words × 4 bytes.</summary>
    public const int MaxCells = 32;

    /// <summary>
    /// Packs up to <see cref="MaxCells"/> cell bytes into the eight words; cells past the
    /// given span are cleared.
    /// </summary>
    public void SetCells(ReadOnlySpan<byte> cells)
    {
        Span<uint> words = stackalloc uint[8];
        for (int i = 0; i < cells.Length && i < MaxCells; i++)
        {
            // Cell i goes to word i/4 at byte i%4; for example cell 5 lands in bits 8–15 of
            // Cells1. OR-ing needs each word to start at zero. Bytes past index 31 are ignored.
            words[i >> 2] |= (uint)cells[i] << ((i & 3) * 8);
        }
        (Cells0, Cells1, Cells2, Cells3, Cells4, Cells5, Cells6, Cells7) =
            (words[0], words[1], words[2], words[3], words[4], words[5], words[6], words[7]);
    }

    public readonly byte Cell(int i)
    {
        // Out-of-range indices do not throw: anything at 28 or above, or negative, reads from
        // Cells7.
        uint word = (i >> 2) switch
        {
            0 => Cells0,
            1 => Cells1,
            2 => Cells2,
            3 => Cells3,
            4 => Cells4,
            5 => Cells5,
            6 => Cells6,
            _ => Cells7,
        };
        return (byte)(word >> ((i & 3) * 8));
    }
}
