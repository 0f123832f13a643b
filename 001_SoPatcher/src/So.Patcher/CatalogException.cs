namespace So.Patcher;

/// <summary>A catalog that cannot be used: unsigned, tampered with, stapled to the wrong build, or
/// incomplete. The caller falls back to the next catalog, and at the bottom of every list is the
/// baseline, which is whatever this build shipped with.</summary>
public sealed class CatalogException(string message) : Exception(message);
