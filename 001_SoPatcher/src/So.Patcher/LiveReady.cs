namespace So.Patcher;

using System.Text.Json;

/// <summary>
/// Describes a ready, baked-in-place artefact: its kind, its path,
/// its serial and its display name.
/// </summary>
public sealed record LiveReady(
    LiveReadyKind Kind,
    string Path,
    long Serial,
    string Name);
