using System;

namespace So.Contracts
{
    /// <summary>
    /// What a character sees at the current system's realm terminal.
    /// Identity (alliance id, name and tag), faction, colour, origin,
    /// capital system, system count, citizen count, sovereign's character
    /// name, age in days, and the realm's three state flags (open,
    /// trip-open, suspended).
    /// </summary>
    [Message(1545)]
    public sealed record RealmInfo
    {
        [Field(1)] public Guid AllianceId { get; init; }
        /// <summary>
        /// Every string field starts as an empty string, so a record built without setting one
        /// carries "" instead of null.
        /// </summary>
        [Field(2, MaxLength = 32)] public string Name { get; init; } = "";
        [Field(3, MaxLength = 8)] public string Tag { get; init; } = "";
        [Field(4, MaxLength = 16)] public string Faction { get; init; } = "";
        [Field(5)] public uint Colour { get; init; }
        [Field(6, MaxLength = 16)] public string Origin { get; init; } = "";
        [Field(7)] public uint CapitalSystem { get; init; }
        [Field(8)] public int Systems { get; init; }
        [Field(9)] public int Citizens { get; init; }
        [Field(10, MaxLength = 32)] public string Sovereign { get; init; } = "";
        [Field(11)] public int AgeDays { get; init; }
        [Field(12)] public bool Open { get; init; }
        [Field(13)] public bool TripOpen { get; init; }
        [Field(14)] public bool Suspended { get; init; }
    }

    /// <summary>
    /// Client → server. Toggles the realm terminal's trip switch.
    /// </summary>
    [Message(1546)]
    public sealed record RealmTrip
    {
        [Field(1)] public Guid CommandId { get; init; }
        [Field(2)] public Guid AllianceId { get; init; }
        [Field(3)] public bool Home { get; init; }
    }

    /// <summary>
    /// The People space HUD panel: faction, name, standing level,
    /// membership and the systems that belong to the space.
    /// </summary>
    [Message(1555)]
    public sealed record PeopleSpaceInfo
    {
        [Field(1, MaxLength = 16)] public string Faction { get; init; } = "";
        [Field(2, MaxLength = 48)] public string Name { get; init; } = "";
        /// <summary>
        /// When the sender leaves it unset, the level is Listed.
        /// </summary>
        [Field(3)] public StandingLevelCode Level { get; init; } = StandingLevelCode.Listed;
        [Field(4)] public bool Member { get; init; }
        /// <summary>
        /// Starts as an empty array, so a space with no systems carries zero entries instead of
        /// null.
        /// </summary>
        [Field(5, MaxLength = 512)] public uint[] Systems { get; init; } = Array.Empty<uint>();
    }

    /// <summary>
    /// Client → server. Relinquish everything tied to the current character
    /// and start over. <see cref="Stamp"/> is the server's
    /// <see cref="StartOverManifest.Stamp"/> as seen by the client — echoed
    /// back so the server can verify the release is current.
    /// </summary>
    [Message(1566)]
    public sealed record StartOverRequest
    {
        [Field(1)] public Guid CommandId { get; init; }
        /// <summary>
        /// Must be the Stamp from the StartOverManifest the client last received, sent back
        /// unchanged, so the server can tell whether the release being confirmed is still current.
        /// </summary>
        [Field(2)] public long Stamp { get; init; }
    }

    /// <summary>
    /// Server → client. What a start-over would take away — everything tied
    /// to the <i>current</i> character. <see cref="Stamp"/> is returned
    /// verbatim in <see cref="StartOverRequest.Stamp"/>.
    /// </summary>
    [Message(1567)]
    public sealed record StartOverManifest
    {
        /// <summary>
        /// The client echoes this back in StartOverRequest.Stamp rather than reading meaning from
        /// it.
        /// </summary>
        [Field(1)] public long Stamp { get; init; }
        [Field(2, MaxLength = 16)] public string Origin { get; init; } = "";
        [Field(3)] public int Ships { get; init; }
        [Field(4)] public long Bank { get; init; }
        [Field(5)] public long Carried { get; init; }
        [Field(6)] public int Skills { get; init; }
        [Field(7)] public long SkillXp { get; init; }
        [Field(8)] public int Standings { get; init; }
        /// <summary>
        /// Starts as an empty array when the character holds no memberships.
        /// </summary>
        [Field(9, MaxLength = 16)] public string[] Memberships { get; init; } = Array.Empty<string>();
        [Field(10, MaxLength = 32)] public string Alliance { get; init; } = "";
        [Field(11)] public int Holdings { get; init; }
        [Field(12)] public int Jobs { get; init; }
        [Field(13)] public bool InFight { get; init; }
    }
}
