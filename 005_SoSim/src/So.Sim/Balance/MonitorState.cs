namespace So.Sim.Balance;

/// <summary>A monitor's reading against its band; <see cref="NotYet"/> before there is data.</summary>
public enum MonitorState : byte
{
    NotYet,
    Green,
    Amber,
    Red,
}
