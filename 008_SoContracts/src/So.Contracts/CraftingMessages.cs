
namespace So.Contracts;

// Crafting is a client-driven query: the client asks what this system offers it, and the
// server answers with what its owned bodies have built and what the player has researched.

[Message(500)]
public sealed record CraftingQuery
{
    /// <summary>
    /// The query names no system. The view's SystemId and BodyId say which one was answered.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
}

// Everything the client needs to draw the crafting frame: the owned facility labels at this
// system, the known recipe ids, research done, jobs in flight, the time the server checks
// completion against, and the hold output ships to.
[Message(501)]
public sealed record CraftingView
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    /// <summary>
    /// The view carries at most 8 facility labels. Known and ResearchDone allow far more entries.
    /// </summary>
    [Field(3, MaxLength = 8)] public string[] Facilities { get; init; } = [];
    [Field(4, MaxLength = 256)] public string[] Known { get; init; } = [];
    [Field(5, MaxLength = 128)] public string[] ResearchDone { get; init; } = [];
    /// <summary>
    /// A view carries at most two jobs in flight.
    /// </summary>
    [Field(6, MaxLength = 2)] public CraftJob[] Jobs { get; init; } = [];
    [Field(7, MaxLength = 128)] public ItemStack[] Storage { get; init; } = [];
    /// <summary>
    /// Hold stacks are read against HoldCapacity. Storage has no capacity field in this record.
    /// </summary>
    [Field(8, MaxLength = 128)] public ItemStack[] Hold { get; init; } = [];
    [Field(9)] public double HoldCapacity { get; init; }
    [Field(10)] public long ServerTimeMs { get; init; }
    // Best materials tier the NPC facilities at this system can work (0 if there are none).
    [Field(11)] public int NpcLabTier { get; init; }
    // Owned Crafting Labs at this system.
    [Field(12, MaxLength = 16)] public LabInfo[] OwnLabs { get; init; } = [];
    // Facility ids from this system's rumours that this client is allowed to describe.
    [Field(13, MaxLength = 128)] public string[] Rumours { get; init; } = [];
    // This player's known refineries in first-seen order, the materials frame's row order.
    [Field(14, MaxLength = 32)] public string[] RefineOrder { get; init; } = [];
}
