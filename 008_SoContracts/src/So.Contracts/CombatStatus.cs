
namespace So.Contracts;

/// <summary>
/// A ship's current combat state: the EMP lockout and immunity, the power bias and damped
/// performance being reported with it, and the Tackle hold on the ship's manoeuvring
/// (<see cref="TackleTarget"/>). Also carries the Transposer's Field state
/// (FieldOnUntilTick/FieldReadyTick), the Absorber's shield (ScreenUpUntilTick/ScreenLeft/ScreenReadyTick),
/// the Subnet's FormationBonus, the Blinded, Corroded, Latch and Burning states, the stored bank,
/// the Vane bonus, the Overrides hack, the Rain slip and the Forgery's Forge
/// (ColoursUntilTick/ColoursPower/ForgedBody/ForgedUntilTick).
/// </summary>
[Message(4001)]
public sealed record CombatStatus
{
    /// <summary>
    /// Field numbers are the wire identity. New state takes 29 onward, and an existing number is
    /// not moved or reused.
    /// </summary>
    [Field(1)] public long EmpUntilTick { get; init; }
    [Field(2)] public long EmpImmuneUntilTick { get; init; }
    [Field(3)] public PowerBiasCode Bias { get; init; }
    [Field(4)] public double DampedTopSpeed { get; init; }
    [Field(5)] public double DampedThrust { get; init; }
    /// <summary>
    /// Held and TackleTarget together describe the Tackle hold named in the summary.
    /// </summary>
    [Field(6)] public bool Held { get; init; }
    [Field(7)] public uint TackleTarget { get; init; }
    [Field(8)] public long FieldOnUntilTick { get; init; }
    [Field(9)] public long FieldReadyTick { get; init; }
    [Field(10)] public long ScreenUpUntilTick { get; init; }
    [Field(11)] public double ScreenLeft { get; init; }
    [Field(12)] public long ScreenReadyTick { get; init; }
    [Field(13)] public double FormationBonus { get; init; }
    [Field(14)] public long BlindedUntilTick { get; init; }
    [Field(15)] public double BlindSight { get; init; }
    [Field(16)] public long CorrodedUntilTick { get; init; }
    /// <summary>
    /// Latches is a count, unlike the tick values on the fields around it.
    /// </summary>
    [Field(17)] public int Latches { get; init; }
    [Field(18)] public long BurningUntilTick { get; init; }
    /// <summary>
    /// BankStored is read against BankMax. For example, 30 of 120 is a quarter-full bank. A BankMax
    /// of zero gives no ratio.
    /// </summary>
    [Field(19)] public double BankStored { get; init; }
    [Field(20)] public double BankMax { get; init; }
    /// <summary>The Vane's speed bonus.</summary>
    [Field(21)] public double VanePu { get; init; }
    /// <summary>The tick until which an Overrides hack holds the ship.</summary>
    [Field(22)] public long HackedUntilTick { get; init; }
    /// <summary>The system an Overrides hack struck.</summary>
    [Field(23)] public HackSystemCode HackedSystem { get; init; }
    /// <summary>The tick at which a Rain slip ends.</summary>
    [Field(24)] public long SlippedUntilTick { get; init; }
    /// <summary>The tick at which the Forgery's colours window ends.</summary>
    [Field(25)] public long ColoursUntilTick { get; init; }
    /// <summary>The name of the power shown with the colours.</summary>
    [Field(26, MaxLength = 64)] public string ColoursPower { get; init; } = "";
    /// <summary>The forged body.</summary>
    [Field(27)] public uint ForgedBody { get; init; }
    /// <summary>The tick at which the forge ends.</summary>
    [Field(28)] public long ForgedUntilTick { get; init; }
}
