namespace So.Sim.Balance;

/// <summary>The complete, deterministic identity of one combat encounter: the pair, their pilots, the odds, the seed, and the shared encounter scenario plus the skirmish sides. Record equality and a canonical key make an encounter reviewable and reproducible.</summary>
public sealed record FightSpec(FightKind Kind, string ClassA, string ClassB, string PeopleA, string PeopleB, Archetype FitA, Archetype FitB, SkillLevel LevelA, SkillLevel LevelB, PilotKind PilotA, PilotKind PilotB, int Seed, double RangeKm = 6.0, EscapeMode Mode = EscapeMode.None, PartyKind Party = PartyKind.None, int SizeA = 1, int SizeB = 1, double PlantA = 1.0, bool Green = false)
{
    /// <summary>A canonical, parseable key holding every dimension of the encounter, separated by '|'.</summary>
    public string Key => System.FormattableString.Invariant($"{Kind}|{ClassA}|{ClassB}|{PeopleA}|{PeopleB}|{FitA}|{FitB}|{LevelA}|{LevelB}|{PilotA}|{PilotB}|{Seed}|{RangeKm}|{Mode}|{Party}|{SizeA}|{SizeB}|{PlantA}|{Green}");

    /// <summary>Reconstructs a spec from its key — the inverse of `Key`, so a drill‑down page can rebuild the exact fight a marginal row stands for.</summary>
    public static FightSpec Parse(string key) { string[] f = key.Split('|'); return new(Enum<FightKind>(0), f[1], f[2], f[3], f[4], Enum<Archetype>(5), Enum<Archetype>(6), Enum<SkillLevel>(7), Enum<SkillLevel>(8), Enum<PilotKind>(9), Enum<PilotKind>(10), int.Parse(f[11]), double.Parse(f[12], System.Globalization.CultureInfo.InvariantCulture), Enum<EscapeMode>(13), Enum<PartyKind>(14), int.Parse(f[15]), int.Parse(f[16]), double.Parse(f[17], System.Globalization.CultureInfo.InvariantCulture), bool.Parse(f[18])); T Enum<T>(int i) where T : struct, System.Enum => System.Enum.Parse<T>(f[i]); }
}
