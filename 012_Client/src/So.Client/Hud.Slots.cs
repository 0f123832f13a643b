using So.Sim.Fitting;

namespace So.Client;

internal sealed partial class Hud
{
    /// <summary>What the action bar's slot under the key <c>Slot n</c> (1-8) stands for, in the bar's own
    /// order (<see cref="SlotsFor"/>): a weapon fires and the mining laser cuts while the key is held; the
    /// others are the HUD action of the same name. None past the last slot.</summary>
    internal static (HudAction Action, bool Fire, bool Mine) SlotAt(Fit fit, bool bays, bool autoMine, int n)
    {
        // Rebuilt per call, so n indexes the same order the bar draws. n is 1-based, and anything
        // unlisted, i.e. Target, is NextTarget.
        var slots = SlotsFor(fit, bays, autoMine);
        if (n < 1 || n > slots.Count)
            return (HudAction.None, false, false);
        return slots[n - 1] switch
        {
            Slot.Laser or Slot.Driver => (HudAction.None, true, false),
            Slot.Mining => (HudAction.None, false, true),
            Slot.AutoMine => (HudAction.AutoMine, false, false),
            Slot.Bay => (HudAction.LaunchCraft, false, false),
            Slot.Recall => (HudAction.RecallCraft, false, false),
            Slot.Land => (HudAction.Land, false, false),
            _ => (HudAction.NextTarget, false, false),
        };
    }
}
