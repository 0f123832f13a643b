namespace So.Sim.History;

/// <summary>
/// One showcase record: a notable people or artifact from the catalog.
/// </summary>
public sealed class ShowcaseRecord
{
    /// <summary>
    /// Defaults keep every string and array non-null for readers.
    /// </summary>
    public string Id { get; init; } = "";
    public string LanguageLink { get; init; } = "";

    /// <summary>People or Artifact.</summary>
    public ShowcaseKind Kind { get; init; }

    /// <summary>The system's current age band.</summary>
    public Stage Stage { get; init; }

    /// <summary>Highest age band the system reached.</summary>
    public Stage Peak { get; init; }

    public Biology Biology { get; init; }
    public Habitat Habitat { get; init; }
    public int FoundedYearsAgo { get; init; }

    /// <summary>0 if the system still stands.</summary>
    public int FellYearsAgo { get; init; }

    public string Nickname { get; init; } = "";

    /// <summary>exonym | ethnonym | eponym | honorific | endonym | ordinal | number.</summary>
    public string NicknameForm { get; init; } = "";

    public string NamingFocus { get; init; } = "";

    /// <summary>1 = single system showcase; higher = multi-system.</summary>
    public int Systems { get; init; } = 1;

    /// <summary>"" for the single showcases.</summary>
    public string Rarity { get; init; } = "";

    /// <summary>
    /// Default region has an empty origin, spans Deep to Deep and prefers band 0.
    /// </summary>
    public ShowcaseRegion Region { get; init; }
        = new("", ShowcaseBand.Deep, ShowcaseBand.Deep, 0);

    /// <summary>People only; "" on artifacts.</summary>
    public string Sense { get; init; } = "";

    public string[] Seeds { get; init; } = [];

    public string[] Sells { get; init; } = [];

    public string Makers { get; init; } = "";
    public string HullSlot { get; init; } = "";
    public string DnaTrait { get; init; } = "";
    public uint[] Palette { get; init; } = [];

    /// <summary>People only.</summary>
    public PeopleTraits Traits { get; init; } = new();

    /// <summary>
    /// Null when the record has no specialty.
    /// </summary>
    public ShowcaseSpecialty? Specialty { get; init; }

    /// <summary>
    /// Derived from Kind, so it always agrees with it.
    /// </summary>
    public bool IsPeople => Kind == ShowcaseKind.People;

    /// <summary>
    /// Multi-word notes here are plain init flags with no logic attached.
    /// </summary>
    public bool InElderHulk { get; init; }

    public string StageLock { get; init; } = "";

    public int Ordinal { get; init; }
}
