namespace So.Sim.Flight;

/// <summary>
/// Aligning to a jump: point at the bearing and coast.
/// </summary>
public static class JumpAlign
{
    /// <summary>
    /// Align-and-coast input: turn toward the bearing, no brake, no
    /// auto-mining.
    /// </summary>
    public static ShipInput Steer(ShipInput input, ShipState s,
        HullStats hull, int bearing)
    {
        input.Turn = FlightModel.TurnToward(s, hull, bearing);
        // Clearing brake and auto-mining leaves the ship coasting on its current velocity while it
        // turns.
        input.Brake = false;
        input.AutoMine = false;
        return input;
    }
}
