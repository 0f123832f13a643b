using So.Sim.Encounters;
using So.Sim.World;

namespace So.Tests.Sim.Encounters;

public class RegionalSkyEventsTests
{
    [Fact]
    public void TheSkyAndTheHudFindTheBaselinesEventsWhereAndWhenTheScheduleOpensThem()
    {
        var galaxy = Galaxy.Launch;
        // Looks at the first 60 days after the epoch.
        var first = RegionalEvents.Schedule(galaxy).Between(Chapters.EpochUnix, Chapters.EpochUnix + 60L * 86_400);

        // the HUD's signal strip and the sky's point of light: the signal sounds at its seeded start
        var signal = first.First(e => e.Def.Kind == "lone_signal");
        var sounds = SkyEvents.SignalStart(signal);
        Assert.Same(signal, RegionalEvents.At(galaxy, signal.Centre, sounds));
        Assert.True(SkyEvents.SignalLive(signal, sounds));
        // The signal lasts SignalSeconds and its end is exclusive.
        Assert.False(SkyEvents.SignalLive(signal, sounds + SkyEvents.SignalSeconds));

        // the halo's lances: drawn in the burst's witness phase, at every system of its region
        var halo = first.First(e => e.Def.Kind == "halo_burst");
        var burst = halo.Window;
        Assert.All(halo.Systems, s => Assert.Same(halo, RegionalEvents.At(galaxy, s, burst.Start)));
        Assert.True(halo.PhaseAt(burst.Start)?.Def.Witness);
        // At the halo's end no event is found, so the end is exclusive.
        Assert.Null(RegionalEvents.At(galaxy, halo.Centre, halo.End));
    }
}
