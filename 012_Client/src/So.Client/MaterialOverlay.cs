/*
 * Holds one overlay's pixel bytes and surface settings together as a record.
 */
using System.Numerics;

namespace So.Client;

/// <summary>
/// Record equality compares the Rgba array by reference, not by contents.
/// </summary>
internal sealed record OverlayLook(string Key, int Size, byte[] Rgba,
    string File, Vector3 Tiles, float Strength, float Roughness, float Recess,
    float Metal);
