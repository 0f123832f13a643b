namespace So.Sim.Balance;

public sealed partial class FightArena
{
    /// <summary>The runners: a ship whose trigger fires starts running and charges its jump, leaving once the hull's
    /// charge ticks have passed. A charge pauses while the ship is faster than its jump allows, and a tractor's hold
    /// breaks it, to start again once free.</summary>
    private void StepJumps(long tick)
    {
        foreach (var s in Ships)
        {
            if (s.Jumped || Out(s)) continue;
            if (!s.Running)
            {
                if (!WantsJump(s)) continue;
                s.Running = true;
            }
            if (IsPinned(s))
            {
                s.Charging = false;
                continue;
            }
            if (!s.Charging)
            {
                s.Charging = true;
                s.ChargeStartTick = tick;
                s.ChargeStarts++;
                s.PausedTicks = 0;
            }
            var state = World.Get(s.Id);
            if (JumpCharge.Paused(s.Plan.Hull, World.GetFit(s.Id).Stats, state.CargoMass, state.Velocity.Length))
            {
                s.PausedTicks++;
                continue;
            }
            if (tick - s.ChargeStartTick - s.PausedTicks >= JumpCharge.Ticks(s.Plan.Hull, s.Plan.JumpCut))
            {
                s.DepartTick = tick;
                Leave(s);
            }
        }
    }
}
