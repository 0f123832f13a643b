namespace So.Sim.Survey;

/// <summary>The instrument class a phenomenon answers to; a readout's colour and its
/// unknown-reading line are keyed by it.</summary>
public enum ScanCategory : byte
{
    Stellar, Remnant, Gravitational, PlasmaRadiation, NebulaDust, SmallBodies, Planetary,
    Transient, Artificial, Exotic,
}

/// <summary>How deep a scan read: a quick scan names the class, a deep one the facts.</summary>
public enum ScanDepth : byte { None, Quick, Deep }

/// <summary>What a hidden site is; the byte value is what a sensor filter's Hidden channel
/// carries, in the order of the wire's hidden-kind codes.</summary>
public enum HiddenKind : byte
{
    Vein, LatentLode, BuriedSite, Shelter, RogueCamp, HiddenPeople, HiddenColony,
    Corona, DeepCloud, Veiled, DarkBody, Site, Homeworld, Anomaly,
}

/// <summary>Who keeps a hidden colony; each keeps its own row of names.</summary>
public enum ColonyKind : byte { Smugglers, Vigil, Unfiled }

/// <summary>The kind of scan that reveals a hidden site: a site opens only to a scan of its
/// own mode.</summary>
public enum HiddenScan : byte { Surveying, Planetary, Detector, Distance, Drop, Inactive }

/// <summary>A sensor fit's strength band: P0 (none) to P4, then the deep scanner, which
/// does not sweep in parallel. A reading band is compared with a site's concealment.</summary>
public enum SensorBand : byte { P0, P1, P2, P3, P4, Deep }

/// <summary>The layers of a contact a sensor picture reads, one bit each.</summary>
[Flags]
public enum ContactLayers : byte { None = 0, Tier = 1, Role = 2, Threat = 4 }

/// <summary>The roles a contact's fit shows, one bit each.</summary>
[Flags]
public enum ContactRoles : byte { None = 0, Armed = 1, Miner = 2, Bays = 4 }

/// <summary>What a sensor filter's value means.</summary>
public enum FilterChannel : byte { Ore = 1, Family, Tier, HullClass, Lodes, Wrecks, Phenomena, Wanted, Hidden, Missions }

/// <summary>How a scan contest came out: the scanner could not see, saw with odds, or caught.</summary>
public enum ScanResult : byte { Pass, Odds, Caught }

/// <summary>A drift reading's band: none read, green, watch, alarm.</summary>
public enum DriftBand : byte { None, Green, Watch, Alarm }

/// <summary>What a chart sold at a port covers.</summary>
public enum ChartKind : byte { Site, Throat, Sector, Lane }

/// <summary>Who is found in a shelter when it is opened.</summary>
public enum ShelterOccupant : byte { Empty, Nest, Squatters, OldGuard, Hunger, Survivors, Predator, Captives }
