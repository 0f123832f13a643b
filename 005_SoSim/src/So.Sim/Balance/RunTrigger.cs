namespace So.Sim.Balance;

/// <summary>When a ship in the arena starts its jump away.</summary>
public enum RunTrigger : byte
{
    Never,
    OnStart,
    OnSight,
    ShieldsGone,
}
