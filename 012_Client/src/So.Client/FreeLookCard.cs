using So.ClientCore;
using So.UI;
using So.Sim;
using So.Contracts;
using So.Sim.Survey;
using So.Sim.World;
using So.Sim.Economy;

namespace So.Client;

/// <summary>
/// The read-only card shown while free look has an object picked. It shows what the
/// client knows about the object and its distance from your ship. It carries a Target
/// button for ships and a Close button.
/// </summary>
internal sealed class FreeLookCard
{
    /// <summary>
    /// What free look has picked, or null when nothing is.
    /// </summary>
    public FocusTarget? Selected { get; set; }

    /// <summary>Resolves a picked id to the structure it names, if any.</summary>
    public Func<uint, StructurePick?>? StructureOf { get; set; }

    /// <summary>
    /// Returns the card's header and fact lines for a picked object, chosen by the
    /// object's kind.
    /// </summary>
    public static (string Header, List<string> Lines) Describe(FocusTarget t, uint rockId, GameClient? online, Vec2 own, IReadOnlyList<MapResourceField> fields, StarSystem? system, StructureNote? structure = null)
    {
        var lines = new List<string>();
        // Detection reach in metres, since DetectionKm is in km. With no client the reach falls
        // back to 12 km, which is 12000 m.
        var bodyReach = (online?.OwnFit.DetectionKm ?? 12) * 1000.0;
        // 0 when there is no client.
        var sysId = online?.SystemId ?? 0u;
        switch (t.Kind)
        {
            case FocusKind.Ship:
                // A ship is read from the live sim only while it is among the remotes.
                var rv = online?.Remotes.FirstOrDefault(r => r.Id == t.Id);
                if (rv == null)
                {
                    lines.Add(Loc.T("No live contact: out of sensor range"));
                    return (Loc.F("SHIP  ·  {0}", t.Name), lines);
                }

                // A ship is measured with radius 0, so this is the distance to its centre.
                lines.Add(Dist(rv.Present.Position, 0));
                // The bracketed figure is the detection reach, not the distance: a reach of 12000
                // m reads "(12 km)".
                lines.Add(Loc.T("Live  ·  in sensor range") + Loc.F(" ({0:0} km)", bodyReach / 1000.0));
                lines.Add(Loc.F("{0:0} m/s", rv.Present.Velocity.Length));
                // online cannot be null here, because rv was found through it.
                if (online!.Target == t.Id) lines.Add(Loc.T("Your target"));
                return (Loc.F("SHIP  ·  {0}", t.Name), lines);

            // This guarded case must stay above the plain Station case, because a switch takes the
            // first case that matches. Without a client a shelter reads as an ordinary station.
            case FocusKind.Station when Shelters.IsShelterBody(t.Id) && online != null:
                // A shelter's pad reads as a landing, never as a holder's port.
                {
                    lines.Add(Dist(t.Position, t.Radius));
                    HiddenSiteInfo? hidden = online.HiddenSites.TryGetValue(Shelters.SiteIdOf(t.Id), out var found) ? found : null;
                    HoldingInfo? holding = online.Holding(sysId, t.Id);
                    // The order of the tests sets the precedence: your own holdfast, then an NPC
                    // holder, then a colony, then the plain shelter line.
                    lines.Add(hidden is { YouHold: true } ? Loc.T("Your holdfast. Come down in the marked lane.")
                        : holding is { OwnerKind: HolderKindCode.Npc }
                            ? Loc.F("A holdfast held by {0}. Its guns answer an attack, not a landing.", holding.OwnerName)
                            : hidden is { Kind: HiddenKindCode.Colony }
                                ? Loc.T("A hidden colony's pad. It lets down only those it trusts.")
                                : Loc.T("A shelter. Whatever is down there has not been asked."));
                    lines.Add(Loc.T("Outside the corridor the world burns the hull."));
                    return (Loc.F("PAD  ·  {0}", t.Name), lines);
                }

            case FocusKind.Station:
            case FocusKind.Body:
                lines.Add(Dist(t.Position, t.Radius));
                if (t.Kind == FocusKind.Station)
                {
                    var holder = StationVisuals.HolderOf(online, sysId, t.Id, system?.Faction ?? "");
                    lines.Add(holder.Length > 0 ? Loc.F("Held by {0}", holder) : Loc.T("Held by nobody"));
                    if (system != null)
                        lines.Add(StationVisuals.ClassOf(system.Id, t.Id, system.Faction) switch
                        {
                            MarketClass.Capital => Loc.T("A capital port: market, shipyard, refit and repair"),
                            MarketClass.Hub => Loc.T("A hub port: market, shipyard, refit and repair"),
                            MarketClass.Port => Loc.T("A port: market, refit and repair"),
                            MarketClass.Colony => Loc.T("A colony dock: market and repair"),
                            _ => Loc.T("An outpost: a small market and repair"),
                        });
                }

                // Reach is measured to the surface: centre distance minus radius. A centre 15 km
                // away with a 4 km radius is 11 km, which is inside a 12 km reach.
                var inReach = (t.Position - own).Length - t.Radius <= bodyReach;
                if (online == null)
                {
                    // Nothing connected: only the range is known.
                    if (inReach) lines.Add(Loc.T("Live  ·  in sensor range"));
                    else lines.Add(Loc.T("Out of sensor range"));
                }
                else
                {
                    // The merged knowledge line, then a world's resource and giant lines.
                    lines.Add(online.KnowledgeLine(ScanKindCode.Body, sysId, t.Id, inReach));
                    // Stations share this branch, but only worlds get resource and giant lines.
                    if (t.Kind == FocusKind.Body)
                    {
                        lines.AddRange(online.BodyResourceLines(sysId, t.Id));
                        lines.AddRange(online.GiantLines(sysId, t.Id));
                    }
                }

                return (Loc.F(t.Kind == FocusKind.Station ? "STATION  ·  {0}" : "WORLD  ·  {0}", t.Name), lines);

            case FocusKind.Structure:
                lines.Add(Dist(t.Position, t.Radius));
                if (structure == null)
                {
                    // No structure in view.
                    lines.Add(Loc.T("Out of view"));
                }
                else
                {
                    lines.AddRange(StructurePicks.Lines(structure));
                }
                return (Loc.F("STRUCTURE  ·  {0}", t.Name), lines);

            case FocusKind.Field:
                {
                    // The field the picked rock belongs to, then what is known of the rock.
                    var field = fields.FirstOrDefault(f => f.Rocks != null && f.Rocks.Any(r => r.Item1 == t.Position));
                    var rocks = field?.Rocks;
                    if (rocks != null)
                    {
                        // The name "Belt" is compared exactly and case-sensitively.
                        lines.Add(field!.Name == "Belt" ? Loc.F("{0} rocks known in this belt", rocks.Count)
                            : Loc.F("{0} rocks known in this field", rocks.Count));
                    }

                    lines.Add(Loc.F("Rock  ·  {0}", Dist(t.Position, t.Radius)));
                    if (online == null)
                    {
                        lines.Add(Loc.T("Offline: no knowledge record"));
                    }
                    else
                    {
                        // A rock the client can see gets its live figures; any other
                        // is known only by what its scans kept.
                        if (rockId != 0 && online.FindAsteroid(rockId) is { } a)
                        {
                            // A rock the client can find counts as in reach for its knowledge
                            // line. A rock id of 0 means there is no rock to look up.
                            lines.Add(online.KnowledgeLine(ScanKindCode.Rock, sysId, rockId, true));
                            lines.Add(Loc.F("{0}  ·  {1} left", ScanText.OreName(a), ScanText.Remaining(a)));
                        }
                        else lines.Add(rockId != 0 ? online.KnowledgeLine(ScanKindCode.Rock, sysId, rockId, false) : Loc.T("Not scanned  ·  no live contact"));
                    }

                    // The header is the field's name when a field was found, otherwise the picked
                    // name.
                    return ((field?.Name ?? t.Name).ToUpperInvariant(), lines);
                }

            case FocusKind.Herd:
                lines.Add(Dist(t.Position, t.Radius));
                // The same surface-reach test as for bodies and stations.
                lines.Add((t.Position - own).Length - t.Radius <= bodyReach ? Loc.T("Live  ·  in sensor range") : Loc.T("Out of sensor range"));
                return (Loc.T("GRAZER HERD"), lines);

            case FocusKind.Fauna:
                // Fauna is read from the live sim only while the client can find it.
                var f = online?.FindFauna(t.Id);
                if (f != null)
                {
                    // A lamp gets only its warning; a known species gets its state
                    // and, when hurt, its health.
                    lines.Add(Dist(t.Position, t.Radius));
                    // A lamp takes priority over species. Fauna with no species and no lamp shows
                    // only its distance.
                    if (f.Lamp) lines.Add(Loc.T("It answers no hail. Scan it before you answer it"));
                    else if (f.Species.Length > 0)
                    {
                        lines.Add(f.State switch
                        {
                            FaunaStateCode.Hunt => Loc.T("Hunting"),
                            FaunaStateCode.Flee => Loc.T("Breaking off"),
                            FaunaStateCode.Dead => Loc.T("Dead"),
                            FaunaStateCode.Entering => Loc.T("Stirring"),
                            _ => Loc.T("Drifting"),
                        });
                        // Health is a 0..1 fraction: 0.37 reads "37% left". Full health adds no
                        // line.
                        if (f.Health < 1) lines.Add(Loc.F("{0:0}% left", f.Health * 100));
                    }

                    return (GameClient.FaunaName(f).ToUpperInvariant(), lines);
                }

                // Fauna the client cannot find falls through to the generic ending.
                break;

            case FocusKind.Site:
                // Without a system or a client, a site falls through to the generic ending.
                if (system != null && online != null)
                {
                    // The site at the picked anchor.
                    var site = system.Sites.FirstOrDefault(s => s.Position == t.Position);
                    lines.Add(Dist(t.Position, 0));
                    if (site != null)
                    {
                        // The phenomenon's knowledge line, then the first of its lines.
                        int phenIdx = GameClient.PhenomenonIndex(site.Phenomenon);
                        // Unlike bodies, a site's reach uses the centre distance with no radius.
                        var siteReach = (t.Position - own).Length <= bodyReach;
                        // A negative index means no phenomenon index, so the uint cast only ever
                        // sees values of 0 and up.
                        if (phenIdx >= 0) lines.Add(online.KnowledgeLine(ScanKindCode.Phenomenon, sysId, (uint)phenIdx, siteReach));
                        // At most three phenomenon lines, to keep the card short.
                        lines.AddRange(online.PhenomenonLines(system, site.Phenomenon).Take(3));
                    }

                    return (Loc.T("PHENOMENON"), lines);
                }

                break;
        }

        // The generic ending for fauna not found, for sites without a system or client, and for
        // any other kind: a distance and the name.
        lines.Add(Dist(t.Position, t.Radius));
        return (t.Name.ToUpperInvariant(), lines);

        // Distance from your ship to the object's surface.
        string Dist(Vec2 at, double radius) => Loc.F("{0:0.0} km from your ship", Math.Max(0, (at - own).Length - radius) / 1000.0);
    }

    /// <summary>Draws the card when something is picked and returns the clicked action: "target", "close" or null.</summary>
    public string? Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient? online, Vec2 own, IReadOnlyList<MapResourceField> fields, StarSystem? system)
    {
        // With nothing picked the card draws nothing and returns null.
        if (Selected is not { } t) return null;
        // The picked id is also passed as the rock id.
        var (header, lines) = Describe(t, t.Id, online, own, fields, system, StructureOf?.Invoke(t.Id)?.Note);
        var s = ui.Scale;
        var inset = 10f * s;
        var width = 320f * s;
        var btnH = MathF.Round(small.LineHeight + 10f * s);
        // Target is enabled only while flying and while the ship is among the remotes.
        var showTarget = t.Kind == FocusKind.Ship && online is { Flying: true }
            && online.Remotes.Any(r => r.Id == t.Id);
        // The card's height follows its line count, so the buttons always sit at the bottom.
        var h = inset * 2 + title.LineHeight + 6f * s + lines.Count * body.LineHeight + 8f * s + btnH;
        var rect = new UiRect(16f * s, 170f * s, width, h);
        ui.Panel(rect, 5f * s);
        float y = rect.Y + inset;
        // Headers and lines are cut two characters at a time until they fit the card width.
        // Cutting stops once 4 or fewer characters remain, even if the text is still too wide.
        var head = header;
        while (head.Length > 4 && title.Measure(head.AsSpan()) > rect.W - 2 * inset) head = head[..^2];
        ui.Label(title, rect.X + inset, y, head, Theme.Accent);
        y += title.LineHeight + 6f * s;
        foreach (var line in lines)
        {
            var l = line;
            while (l.Length > 4 && body.Measure(l.AsSpan()) > rect.W - 2 * inset) l = l[..^2];
            // "Live" lines draw in full text colour and all others dim. The second test catches
            // the translated wording.
            ui.Label(body, rect.X + inset, y, l, l.StartsWith("Live", StringComparison.Ordinal) || l.StartsWith(Loc.T("Live  ·  in sensor range"), StringComparison.Ordinal) ? Theme.Text : Theme.TextDim);
            y += body.LineHeight;
        }

        // Target for a picked ship is enabled while the ship is a live contact and is not
        // already the target. Close is always enabled.
        var by = rect.Bottom - inset - btnH;
        // Two buttons share the width, with one inset at each side and one between them.
        var bw = (rect.W - 3 * inset) / 2f;
        string? action = null;
        // Only ships get a Target button. It reads "Targeted" and is disabled once the ship is
        // already the target.
        if (t.Kind == FocusKind.Ship && ui.Button("freelook-target", new UiRect(rect.X + inset, by, bw, btnH),
            online?.Target == t.Id ? Loc.T("Targeted") : Loc.T("Target"), small, 4f * s, showTarget && online!.Target != t.Id))
            action = "target";
        // Close is tested after Target, so if both report a click, close is returned.
        if (ui.Button("freelook-close", new UiRect(rect.Right - inset - bw, by, bw, btnH), Loc.T("Close"), small, 4f * s))
            action = "close";
        return action;
    }
}
