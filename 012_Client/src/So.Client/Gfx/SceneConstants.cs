using System.Numerics;

namespace So.Client.Gfx;

/// <summary>
/// The flat sky pass's constants for 2D screens: the camera (x, y, zoom, time) and the
/// screen (width, height, spare).
/// </summary>
public struct SkyConstants
{
    public Vector4 Camera;
    public Vector4 Screen;
}

/// <summary>
/// A planet surface's colours: deep and shallow water, low and high land, ice caps and
/// atmosphere (alpha carries each layer's strength).
/// </summary>
public struct PlanetConstants
{
    public Vector4 Deep;
    public Vector4 Shallow;
    public Vector4 Low;
    public Vector4 High;
    public Vector4 Ice;
    public Vector4 Atmosphere;
}

/// <summary>
/// The paint maps' constants, carried with <see cref="PaintMaps"/> to the ship shader.
/// </summary>
public struct PaintConstants
{
}
