using System.Numerics;

namespace So.Assets;

/// <summary>
/// One socket rebuilt from a group's tail: a floor slot's disk row is empty,
/// so the name is synthesised and the socket's type is fixed by its last face.
/// </summary>
/// <param name="Name">The synthesised name or the disk name.</param>
/// <param name="Type">The socket's type.</param>
/// <param name="Position">The socket's position.</param>
/// <param name="Moved">The socket's relative move.</param>
/// <param name="Clear">False where every other marker's clear-list was emptied.</param>
public sealed record SynthesisedSocket(
    string Name, string Type, Vector3 Position, float Moved, bool Clear = true);
