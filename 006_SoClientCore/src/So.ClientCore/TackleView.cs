using static So.ClientCore.ClientText;

namespace So.ClientCore
{

/// <summary>
/// The platform-independent part of the tackle lines in the Flight
/// block: reading what is holding the selected target, and what is
/// holding us. Pulled out of <c>DrawFlightBlock</c> for the same
/// reason <c>OrdnanceForm</c> was: these are the lines the player
/// reads when they are bracing for a holding party, and a line that
/// names the wrong ship or the wrong source there is a lie about a
/// fight.
/// </summary>
public static class TackleView
{
    /// <summary>
    /// Null, not an empty list, when there is nothing to show. Without a welcome, our id is 0.
    /// </summary>
    public static IReadOnlyList<string>? TargetLines(GameClient c, uint ship)
    {
        var me = c.Welcome?.YourShipId ?? 0;
        So.Contracts.TackleLinkKind byMe   = 0, byThem = 0;
        foreach (var l in c.Links)
        {
            if (l.Target != ship) continue;
            // Kinds are merged over all links, so several holders show as one line per kind.
            if (l.By == me) byMe |= l.Kind; else byThem |= l.Kind;
        }

        var lines = new List<string>();
        var all   = byMe | byThem;
        if ((all & So.Contracts.TackleLinkKind.Dampener) != 0)
            lines.Add((byMe & So.Contracts.TackleLinkKind.Dampener) != 0
                ? T("DAMPENED by you")
                : T("DAMPENED by another ship"));
        if ((all & So.Contracts.TackleLinkKind.Pin) != 0)
            lines.Add((byMe & So.Contracts.TackleLinkKind.Pin) != 0
                ? T("JUMP HELD by you")
                : T("JUMP HELD by another ship"));
        if ((all & So.Contracts.TackleLinkKind.Tether) != 0)
            lines.Add((byMe & So.Contracts.TackleLinkKind.Tether) != 0
                ? T("TETHERED by you")
                : T("TETHERED by another ship"));
        if ((all & So.Contracts.TackleLinkKind.Mark) != 0)
            lines.Add((byMe & So.Contracts.TackleLinkKind.Mark) != 0
                ? T("MARKED by you")
                : T("MARKED by another ship"));
        // This line shows only when no link lines apply and the hold is armed on this ship.
        if (lines.Count == 0 && c.TackleTarget == ship)
            lines.Add(T("Hold armed: out of reach"));
        return lines.Count > 0 ? lines : null;
    }

    /// <summary>
    /// Warning is true for threats against us, false for our own gear's state.
    /// </summary>
    public static IEnumerable<(string Text, bool Warning)> OwnLines(GameClient c)
    {
        if (c.Damped is { } d)
            yield return (F("Drive dampened: top speed {0:0}%, thrust {1:0}%. Break away to shake it.",
                d.TopSpeed * 100, d.Thrust * 100), true);
        if (c.Held)
            yield return (T("Interdicted: your jump charge is held."), true);
        // Ticks divide by 30 to give seconds. Values round half away from zero, so 45 ticks show
        // as 2 s. A running field hides its cooldown line.
        if (c.Tick < c.FieldOnUntilTick)
            yield return (F("Interdiction Field running ({0:0} s). You are shown within 20 km.",
                (c.FieldOnUntilTick - c.Tick) / 30.0), false);
        else if (c.Tick < c.FieldReadyTick)
            yield return (F("Interdiction Field cooling down ({0:0} s).",
                (c.FieldReadyTick - c.Tick) / 30.0), false);

        // Marked is a state OF US - somebody put it on us, and we are the
        // ones who take more for it. Read off the links rather than a
        // field of its own, because the link is what the cast maintains.
        var me   = c.Welcome?.YourShipId ?? 0;
        foreach (var l in c.Links)
            if (l.Target == me && (l.Kind & So.Contracts.TackleLinkKind.Mark) != 0)
            {
                yield return (T("Marked: their party hits you harder and sees further through a cloak."), true);
                // One line, however many marks are on us.
                break;
            }
        if (c.Tick < c.ScreenUpUntilTick)
            yield return (F("Shard Screen up: {0:0} points, {1:0} s. Beams go through.",
                c.ScreenLeft, (c.ScreenUpUntilTick - c.Tick) / 30.0), false);
        else if (c.Tick < c.ScreenReadyTick)
            yield return (F("Shard Screen reforming ({0:0} s).",
                (c.ScreenReadyTick - c.Tick) / 30.0), false);
        if (c.FormationBonus > 0)
            yield return (F("Interval Battery in formation: +{0:0}%.", c.FormationBonus * 100), false);

        // Tethered is ours when the link is ours - and it says *who* is
        // on it, because the loot-hungry pilot and the escape-minded one
        // have opposite jobs about it and the line decides which one we
        // are doing.
        foreach (var l in c.Links)
            if (l.Target == me && (l.Kind & So.Contracts.TackleLinkKind.Tether) != 0)
            {
                yield return (T("Tethered: a barb in your hull. Speed held, jump calculation stopped. Pull past its length or shoot the line."),
                    true);
                // One line, however many tethers hold us.
                break;
            }
        if (c.Tick < c.BlindedUntilTick)
            // Sentinel duals (SN.3): blindness cuts the SIGHT side only -
            // our pings and probes shrink the same way the eye does - so
            // the line names that, and says what is NOT cut, which is the
            // whole reason the warfare gear is the answer to it.
            yield return (F("Blinded: sight {0:0}%, no missile lock ({1:0} s).",
                c.BlindSight * 100, (c.BlindedUntilTick - c.Tick) / 30.0), true);
        if (c.Tick < c.CorrodedUntilTick)
            yield return (F("Corroded: your armour takes +10% ({0:0} s).",
                (c.CorrodedUntilTick - c.Tick) / 30.0), true);
        if (c.Latches > 0)
            yield return (F("{0} broodlings feeding on your hull, under the shields.", c.Latches), true);
        // Burning is a state of ours - fire eating the armour we have left
        // and then the hull, under the shields - so it belongs on our own
        // line and not only on the target's: the lesson "break the blaze
        // before the shields wash it away" is ours to learn.
        if (c.Tick < c.BurningUntilTick)
            yield return (F("Burning: fire on your armour and hull, under the shields ({0:0} s).",
                (c.BurningUntilTick - c.Tick) / 30.0), true);
        // BankMax above zero keeps the percentage from dividing by zero. 200 of 1000 reads 20%,
        // which is under the 25% bar.
        if (c.BankMax > 0 && c.BankStored < c.BankMax * 0.25)
            yield return (F("Capacitor Bank low: {0:0}% left.", c.BankStored / c.BankMax * 100), true);

        // The tactical read of the selected target: its layers, its grid
        // load and the layer it is weakest in.
        {
            var t = c.Tactical;
            if (t is { Target: not 0 })
                yield return (F("Tactical: shield {0:0}, armour {1:0}, hull {2:0}. Grid {3:0}%{4}{5}. Weakest: {6}.",
                    t.Shield, t.Armour, t.Hull, t.GridLoad * 100,
                    t.JumpCharging ? T(", jump charging") : "",
                    t.Cloaked ? T(", cloaked") : "",
                    t.Weakest switch
                    {
                        0    => T("shields"),
                        1    => T("armour"),
                        _    => T("hull"),
                    }), false);
        }
    }
}
}
