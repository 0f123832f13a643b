
namespace So.Sim.Balance;

/// <summary>One line of the monitor: where a designed ratio stood.</summary>
public sealed record MonitorReading(
    string Name, double Value, MonitorState State, string Band, string Lever);
