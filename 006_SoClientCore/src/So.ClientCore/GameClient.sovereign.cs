using So.Contracts;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>The Blank Star Sovereign from the client's side — the deployed service's
/// view, the hail, and the outcomes the chapter ends in.</summary>
public sealed partial class GameClient
{
    public SovereignChart? SovereignChart { get; private set; }

    /// <summary>The outcomes that happened here, oldest first.</summary>
    public IReadOnlyList<SovereignNotice> SovereignLog => _sovereignLog;
    /// <summary>How many outcomes were delivered — a test's signal that one fired.</summary>
    public int SovereignNotices { get; private set; }

    /// <summary>
    /// This is false until a chart has arrived, and true only for the system that chart names.
    /// </summary>
    public bool IsBlankStar(uint system) => SovereignChart is { } c && c.SystemId == system;
    public HudTimer? SovereignTimer => HudReadouts.Sovereign(Sovereign, Tick);

    /// <summary>One outcome, phrased — its words and whether the moment deserves the
    /// central readout.</summary>
    public static (string Text, bool Central) SovereignLine(SovereignNotice n) => n.Code switch
    {
        SovereignNoticeCode.Targeted => (ClientText.F("You are the oldest ship here. The crater's light is on you: {0:0} s. Jump out", n.Seconds), true),
        SovereignNoticeCode.Fired => (n.Pilot.Length > 0
            ? ClientText.F("The station fired once. {0} is gone", n.Pilot)
            : ClientText.T("The station fired once. A ship is gone"), true),
        SovereignNoticeCode.VaultTaken => (ClientText.T("The vault gave up what it held. Now leave alive: jump out before the light comes for you"), true),
        SovereignNoticeCode.VaultEmpty => (ClientText.T("The vault holds nothing for you until the chapter turns"), false),
        SovereignNoticeCode.Escaped => (n.Number == 1 ? ClientText.T("You came back from the blank star with what its vault held, the first this chapter. Title: Sovereign-Spared. The Almanac has your name")
            : ClientText.T("You came back from the blank star with what its vault held. Title: Sovereign-Spared"), false),
        SovereignNoticeCode.CacheLost => (ClientText.T("What the vault held went with your ship"), true),
        SovereignNoticeCode.Stripped => (ClientText.T("The drones stripped the wreck to nothing. Nothing here can be salvaged"), false),
        _ => ("", false),
    };

    /// <summary>
    /// The view, hail and chart each replace the one held before. Only notices accumulate.
    /// </summary>
    bool HandleSovereign(object message)
    {
        if (message is SovereignView v) { _sovereign = v; return true; }
        if (message is SovereignHail h) { _hail = h; StewardHails++; return true; }
        if (message is SovereignNotice n)
        {
            SovereignNotices++;
            _sovereignLog.Add(n);
            // Only the newest MaxRecent notices are kept. SovereignNotices keeps counting past
            // that, so tests can still see each one fire.
            if (_sovereignLog.Count > MaxRecent) _sovereignLog.RemoveAt(0);
            return true;
        }
        if (message is SovereignChart c) { SovereignChart = c; return true; }
        return false;
    }
}
