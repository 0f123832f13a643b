/*
 * Holds simulation constants in three immutable records: medicine timings, fees and save chances;
 * incubus depot growth, care and slot limits; and one biohack drug's item and stat effects. Each
 * property has a default and an init accessor, so a caller can override values with an object
 * initializer or a with expression, and the properties can't be reassigned afterwards.
 */
namespace So.Sim.Science;

/// <summary>The old medicine scene's constants.</summary>
public sealed record MedicineNumbers
{
    public double FieldMedicineKitHours { get; init; } = 2.0;
    public double SickbayHours { get; init; } = 1.0;
    /// <summary>
    /// Init-only fixes the array reference, but its elements can still be changed in place. Record
    /// equality compares the array by reference, so two copies holding equal values are unequal
    /// unless they share the array.
    /// </summary>
    public double[] TriageSave { get; init; } = [0, 0.10, 0.15, 0.20];
    public double[] CombatSave { get; init; } = [0, 0.15, 0.25, 0.25];
    public double CloningPracticeCut { get; init; } = 0.10;
    public double CloneRecordsCut { get; init; } = 0.10;
    public double CloneRecordsWakeHours { get; init; } = 12.0;
    public double RemoteFeeFactor { get; init; } = 1.5;
    public double BankWakeCut { get; init; } = 0.25;
    public double ChiefSurgeonXp { get; init; } = 0.10;
    public double ChiefSurgeonReach { get; init; } = 5000.0;
    public double ImplantWoundHours { get; init; } = 24.0;
    public double PassageMinutes { get; init; } = 5.0;
}

/// <summary>The incubus depot's constants.</summary>
public sealed record LivingNumbers
{
    public double ScarOutput { get; init; } = 0.90;
    public double ScarHealHours { get; init; } = 24.0;
    public double[] MaturityHours { get; init; } = [10.0, 50.0];
    public double HusbandryFaster { get; init; } = 0.10;
    public double GraftTendingDelaySeconds { get; init; } = 3.0;
    public double[] RegrowthCareRate { get; init; } = [0.0, 0.04, 0.04, 0.08];
    public double RegrowthCareDelaySeconds { get; init; } = 5.0;
    public double FeedingCut { get; init; } = 0.10;
    public double AdapterStarvedOutput { get; init; } = 0.75;
    public double[] GelPerishCut { get; init; } = [0.0, 0.25, 0.25, 0.5];
    public int MaxSlots { get; init; } = 4;
    public double DeepGraftingCostCut { get; init; } = 0.25;
}

/// <summary>One sustained tool-strain drug, as its science scene read it.</summary>
public sealed record BiohackDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>The ammunition item that starts the drug.</summary>
    public string Item { get; init; } = "";
    /// <summary>
    /// Defaults to zero when an initializer leaves it out, as do the other numeric properties
    /// below.
    /// </summary>
    public double Armour { get; init; }
    public double Regrowth { get; init; }
    public double Turn { get; init; }
    public double TopSpeed { get; init; }
    public double Draw { get; init; }
    public double Hazard { get; init; }
}
