using System;

namespace So.Contracts
{
    /* Foothold I.21 (Design/The Emergent Economy.md) — FOOTHOLD bridge wire
       types (application-layer message ids 0x1A00–0x1AFF). */

    /// <summary>One fitted module line of a body's fort, flattened for the
    /// bridge wire.</summary>
    [Message(6677)]
    public sealed record FortModuleLine
    {
        [Field(1)]
        public int Slot { get; init; }

        [Field(2, MaxLength = 64)]
        public string Item { get; init; }

        public FortModuleLine()
        {
            // Defaults to empty so a module line built without an initializer never carries a null
            // Item.
            Item = "";
        }
    }

    /// <summary>A system's forts, flattened for the bridge wire.</summary>
    [Message(6676)]
    public sealed record FortView
    {
        [Field(1)]
        public uint SystemId { get; init; }

        [Field(2, MaxLength = 32)]
        public FortInfo[] Forts { get; init; }

        public FortView()
        {
            // Array.Empty gives one shared zero-length array, so a view with no forts set reads as
            // empty, not null, and allocates nothing.
            Forts = Array.Empty<FortInfo>();
        }
    }

    /// <summary>Dock at a body's fort.</summary>
    [Message(6678)]
    public sealed record DockRequest
    {
        [Field(1)]
        public Guid CommandId { get; init; }

        [Field(2)]
        public uint BodyId { get; init; }
    }
}
