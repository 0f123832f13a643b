using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Crafting;
using So.Sim.Logistics;
using So.Sim.Net;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

internal sealed partial class Hud
{
    /// <summary>Body marks: the protected-zone ring as a dashed circle, a bracket of arcs round the selected body,
    /// and a name plate set off the disc toward the screen centre (above it when the body is small and there is room).
    /// A body that is a waypoint wears the waypoint colour and a diamond; a body with a stage line shows it under the
    /// plate with a faint ring. A small tick points from the plate back to the body.</summary>
    private void DrawBodyMarks(UiContext ui, HudFrame f, Body? selected)
    {
        float scale = ui.Scale;
        Vector2 centre = new Vector2(ui.Width / 2f, ui.Height / 2f);
        float diag = new Vector2(ui.Width, ui.Height).Length();
        foreach (var b in f.Bodies)
        {
            // The zone ring below is drawn at sp, the projected centre. The plate and bracket use
            // at, which BodyOnScreen may move.
            Vector2 sp = f.ToScreen(b.Position);
            Vector2 at = sp;
            float r = (float)(b.Radius * f.PixelsPerMetre);
            if (f.BodyOnScreen?.Invoke(b) is { } onScreen)
            {
                at = onScreen.Item1;
                r = onScreen.Item2;
            }
            Vector2 toCentre = centre - at;
            float dist = toCentre.Length();

            if (b.KeepOut > 0)
            {
                float zr = (float)(b.KeepOut * f.PixelsPerMetre);
                // The ring is drawn only when its rim passes within 0.6 of the screen diagonal
                // from the centre. On a 1920x1080 window that is about 1322 px. A ring that wholly
                // encloses the view, or lies far away, is skipped.
                if (MathF.Abs((centre - sp).Length() - zr) < diag * 0.6f)
                {
                    // Each segment spans 1/144 of a turn out of a 1/72 step, so dashes and gaps
                    // are both 2.5 degrees.
                    for (int s = 0; s < 72; s++)
                    {
                        float a0 = MathF.Tau * s / 72f;
                        ui.Draw.ArcBetween(sp, zr, a0, a0 + MathF.Tau / 144f, MathF.Max(1, scale), ZoneRing);
                    }
                }
            }

            // The zone ring is drawn before this cut, so a ring can still show for a body whose
            // disc is too far off to mark.
            if (dist - r > diag * 0.6f) continue;

            // The bracket is skipped once the disc is over twice the diagonal, where arcs that
            // large would not read as a bracket.
            if (selected is { } sel && sel.Id == b.Id && r < diag * 2)
            {
                float ar = r + 10 * scale;
                // The bearing points from the body toward the screen centre. The two arcs leave a
                // 0.16-radian gap facing the view.
                float bearing = MathF.Atan2(toCentre.Y, toCentre.X);
                ui.Draw.ArcBetween(at, ar, bearing - 0.5f, bearing - 0.08f, 2 * scale, AccentAt(170));
                ui.Draw.ArcBetween(at, ar, bearing + 0.08f, bearing + 0.5f, 2 * scale, AccentAt(170));
            }

            if (dist <= r) continue; // the view sits inside the disc: no plate

            Vector2 above = at - Vector2.UnitY * (r + 22 * scale);
            // A small disc with at least 60 points of room above takes its plate straight up.
            // Otherwise the plate sits toward the screen centre. With a non-negative radius, dist
            // is above zero here, since dist <= r has already left.
            Vector2 dir = r < MathF.Min(ui.Width, ui.Height) * 0.3f && above.Y > 60 * scale ? -Vector2.UnitY : toCentre / dist;
            Vector2 plate = at + dir * (r + 22 * scale);
            string name = BodyShown(b.Name).ToUpperInvariant();
            float w = small.Measure(name);
            // The plate may overhang the sides by its own width but must stay within the screen's
            // height.
            if (plate.X < -w || plate.X > ui.Width + w || plate.Y < 0 || plate.Y > ui.Height) continue;

            // While docked, no body takes the waypoint colour or diamond.
            bool marked = f.Docked == null && f.Waypoints.Any(wp => wp.Body == b.Id);
            ui.Label(small, plate.X - w / 2, plate.Y - small.LineHeight / 2, name, marked ? WaypointColour : Theme.Text);
            if (marked)
                Diamond(ui, new Vector2(plate.X - w / 2 - 9 * scale, plate.Y), 5 * scale, WaypointColour);

            string? stage = f.BodyStage?.Invoke(b.Id);
            if (stage != null)
            {
                float sw = _tiny.Measure(stage);
                ui.Label(_tiny, plate.X - sw / 2, plate.Y + small.LineHeight / 2 + 1 * scale, stage, Theme.Rgba(230, 196, 110, 220));
                // The stage ring is drawn only for a disc between 6 points and one screen diagonal
                // in radius.
                if (r > 6 * scale && r < diag)
                    ui.Draw.Ring(at, r + 4 * scale, 1.2f * scale, Theme.Rgba(230, 196, 110, 90));
            }

            // The arms open toward the plate, so the chevron's point aims at the body.
            Vector2 tick = plate - dir * (small.LineHeight / 2 + 7 * scale);
            Vector2 side = new Vector2(-dir.Y, dir.X);
            ui.Draw.Polyline(
                new[] { tick + dir * 4 * scale + side * 4 * scale, tick, tick + dir * 4 * scale - side * 4 * scale },
                1.5f * scale, Theme.Accent);
        }
    }

    static IReadOnlyList<string> Join(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // Returns one input unchanged when the other is null or empty, so the caller may get back
        // the very list it passed. With both null, the result is null.
        if (a == null || a.Count == 0) return b;
        if (b == null || b.Count == 0) return a;
        var all = new string[a.Count + b.Count];
        int i = 0; foreach (var s in a) all[i++] = s; foreach (var s in b) all[i++] = s;
        return all;
    }

    private void EnsureShipLabelRoom(int count)
    {
        // Growth at least doubles the arrays. Their old contents are dropped, which is harmless
        // because the keys and order are rebuilt every frame.
        if (_shipLabelKeys.Length >= count) return;
        int cap = Math.Max(count, _shipLabelKeys.Length * 2);
        _shipLabelKeys = new double[cap];
        _shipLabelOrder = new int[cap];
    }

    /// <summary>
    /// Neighbours get 1e10 added, and distance is capped at 9.9e9, so any hostile sorts before any
    /// neighbour. A hostile 300 px away ranks 90,000; a neighbour 10 px away ranks 1e10 + 100.
    /// </summary>
    internal static double ShipLabelRank(bool hostile, float screenDistSq) =>
        (hostile ? 0.0 : 1e10) + Math.Min((double)screenDistSq, 9.9e9);

    /// <summary>Contact labels over the hunt sector, laid out round the whole crowd instead of one at a
    /// time against itself: with a wing out, target + four foes has to clear a corner. Claimed in the
    /// order ShipLabelRank names (hostiles over neighbours, then nearest the own ship); a label whose
    /// every stagger cell is claimed does not draw, which is the only way a corner stays readable.</summary>
    private void DrawShipMarks(UiContext ui, HudFrame f, HudContact? target)
    {
        float scale = ui.Scale;
        // The mark offset is at least 22 points, or 13 m in pixels when that is larger: at a scale
        // of 2 pixels per metre it is 26 px.
        float bob = Math.Max(22 * scale, (float)(13.0 * f.PixelsPerMetre));
        Vector2 origin = f.ToScreen(f.Position);

        // Outside a safe zone and undocked, a small chevron under the own ship.
        if ((f.Flags & HudFlags.InSafe) == 0 && f.Docked == null)
            ui.Draw.Polyline(
                new Vector2[] { origin + new Vector2(-5 * scale, bob + 4 * scale), origin + new Vector2(0, bob + 9 * scale), origin + new Vector2(5 * scale, bob + 4 * scale) },
                1.6f * scale, AccentAt(200));

        // A destroyed target is treated as no target: no mark, no label, no edge arrow.
        var tg = target is { } tt && (tt.Combat.Flags & ShipFlags.Destroyed) == 0 ? tt : (HudContact?)null;
        Vector2 tSp = tg is { } t ? f.ToScreen(t.Position) + Jitter(t.Id, f, scale) : default;
        // The target counts as on screen only strictly inside the window. Other contacts are
        // allowed a margin of one mark offset.
        bool tOn = tg != null && tSp.X >= 0 && tSp.X <= ui.Width && tSp.Y >= 0 && tSp.Y <= ui.Height;

        float labelWidth = ShipLabelWidth * scale;
        int order = 0;
        EnsureShipLabelRoom(f.Contacts.Count);
        for (int i = 0; i < f.Contacts.Count; i++)
        {
            var ct = f.Contacts[i];
            if (f.Clutter > 0 && Static(ct.Id, f.Time) < f.Clutter * 0.45) continue; // smoke swallows the hull, not the box
            if ((ct.Combat.Flags & ShipFlags.Destroyed) != 0) continue;
            var ctSp = f.ToScreen(ct.Position) + Jitter(ct.Id, f, scale);
            bool ctOn = ctSp.X > -bob && ctSp.X < ui.Width + bob && ctSp.Y > -bob && ctSp.Y < ui.Height + bob;
            // The target gets its own mark and label below.
            if (ct.Id == target?.Id) continue;
            if (!ctOn) continue;
            if (ct.Hostile)
                ui.Draw.Triangle(ctSp + new Vector2(-5 * scale, -bob - 10 * scale),
                    ctSp + new Vector2(5 * scale, -bob - 10 * scale), ctSp + new Vector2(0, -bob - 3 * scale), Theme.Hostile);

            // Hostiles claim first, then the nearest: a hostile label must never lose its corner to a decoy.
            _shipLabelOrder[order] = i;
            _shipLabelKeys[order++] = ShipLabelRank(ct.Hostile, Vector2.DistanceSquared(ctSp, origin));
        }

        Array.Sort(_shipLabelKeys, _shipLabelOrder, 0, order); // ascending: hostiles first, then nearest
        _shipLabelClaims.Begin(6 * scale, _tiny.LineHeight / 2);

        string tLabel = tOn ? Fit(_tiny, Upper(tg!.Value.Name), labelWidth) : "";
        // The target's label cell is claimed before any contact, so no contact label can cover it.
        if (tOn)
        {
            float tw = _tiny.Measure(tLabel);
            // This rectangle must stay in step with the target label's y computed below (bob + gap
            // + line + 8); otherwise a contact could draw over the target's name.
            _shipLabelClaims.Claim(tSp.X - tw / 2, tSp.Y - bob - 10 * scale - _tiny.LineHeight - 8 * scale, tw, _tiny.LineHeight);
        }

        for (int k = 0; k < order; k++)
        {
            var ct = f.Contacts[_shipLabelOrder[k]];
            // Recomputed the same way as in the first pass, so the label sits under the pip that
            // was ranked.
            var ctSp = f.ToScreen(ct.Position) + Jitter(ct.Id, f, scale);
            var ctLabel = Fit(_tiny, Upper(ct.Name), labelWidth); // elided, not chopped: NLI 7.15
            var size = _tiny.Measure(ctLabel);
            var p = new Vector2(ctSp.X - size / 2, ctSp.Y + bob * 0.8f);
            if (!_shipLabelClaims.Claim(p.X, p.Y, size, _tiny.LineHeight)) continue; // every corner taken: stay silent
            ui.Label(_tiny, p.X, p.Y, ctLabel, Theme.Rgba(180, 192, 208, 170));
        }

        if (tg == null) return; // no live target: nothing more to mark
        var c = tg.Value;
        var tint = c.Hostile ? Theme.Hostile : Theme.Warning;
        // The same strict bounds as tOn, so the label cell was claimed only for a target drawn
        // here.
        if (tSp.X < 0 || tSp.X > ui.Width || tSp.Y < 0 || tSp.Y > ui.Height) // target off the board
        {
            EdgeArrow(ui, origin, tSp, 40 * scale, tint,
                FormatDistance((c.Position - f.Position).Length), false);
            return;
        }

        // A dashed ring at the reach of the target's weapons (DangerReach).
        if (f.DangerReach?.Invoke(c.Id) is double reach && reach > 0)
        {
            float rp = (float)(reach * f.PixelsPerMetre);
            // Steps of 2 out of 96 give 48 dashes, each 1/96 of a turn, with equal gaps. The reach
            // is in metres and is converted by PixelsPerMetre.
            for (int s = 0; s < 96; s += 2)
            {
                float a1 = MathF.Tau * s / 96, a2 = MathF.Tau * (s + 1) / 96;
                ui.Draw.Line(tSp + new Vector2(MathF.Cos(a1), MathF.Sin(a1)) * rp,
                             tSp + new Vector2(MathF.Cos(a2), MathF.Sin(a2)) * rp, 1.2f * scale, DrawList.WithAlpha(tint, 0.55f));
            }
        }

        float pin = MathF.Max(7 * scale, bob * 0.38f); // the corner brackets clear the body
        foreach (var (cornerX, cornerY) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
        {
            var cp = tSp + new Vector2(cornerX * bob, cornerY * bob);
            ui.Draw.Polyline(new[] { cp - new Vector2(0, cornerY * pin), cp, cp - new Vector2(cornerX * pin, 0) },
                2 * scale, tint);
        }

        float teeth = 46 * scale, gap = 10 * scale;
        float by = tSp.Y - bob - gap - _tiny.LineHeight - 8 * scale;
        if (tLabel.Length > 0) ui.Label(_tiny, tSp.X - _tiny.Measure(tLabel) / 2, by, tLabel, Theme.Text);
        // Shield and hull arrive as 0 to 255, so 128 fills about half. Each bar is at least 2 px
        // tall, and the hull bar sits 5 points below the shield bar.
        ui.Meter(new UiRect(MathF.Round(tSp.X - teeth / 2), MathF.Round(by + _tiny.LineHeight + 2 * scale), teeth, MathF.Max(2, MathF.Round(3 * scale))),
            c.Combat.Shield / 255.0, Theme.Shield);
        ui.Meter(new UiRect(MathF.Round(tSp.X - teeth / 2), MathF.Round(by + _tiny.LineHeight + 7 * scale), teeth, MathF.Max(2, MathF.Round(3 * scale))),
            c.Combat.Hull / 255.0, Theme.Hostile);
    }

    public static uint WaypointColour => Theme.Swap(Theme.Rgba(236, 200, 96), Theme.Rgba(204, 121, 167));

    private void EdgeArrow(UiContext ui, Vector2 own, Vector2 to, float margin, uint colour, string label, bool diamond)
    {
        float scale = ui.Scale;
        Vector2 d = to - own;
        // A point within 1 px of the own ship draws nothing. Normalize on a zero vector would give
        // NaN.
        if (d.LengthSquared() < 1f) return;
        d = Vector2.Normalize(d);
        // This is the distance along d to each inset edge. An axis with no motion gets MaxValue so
        // the other decides, and the smaller one is the edge reached first. From (960,540) on a
        // 1920-wide screen with margin 40 and d = (1,0), the arrow lands at (1880,540).
        float tx = d.X > 0 ? ((ui.Width - margin) - own.X) / d.X : d.X < 0 ? (margin - own.X) / d.X : float.MaxValue;
        float ty = d.Y > 0 ? ((ui.Height - margin) - own.Y) / d.Y : d.Y < 0 ? (margin - own.Y) / d.Y : float.MaxValue;
        Vector2 edge = own + d * MathF.Min(tx, ty);
        Vector2 side = new Vector2(-d.Y, d.X);
        ui.Draw.Triangle(
            edge + d * 12 * scale,
            edge - d * (4 * scale) + side * (9 * scale),
            edge - d * (4 * scale) - side * (9 * scale),
            colour);
        // The label sits 26 points back toward the ship; a diamond pushes it a further 14.
        var labelAt = edge - d * (26 * scale);
        if (diamond)
        {
            // Diamond glyph: marks a real place.
            Diamond(ui, labelAt, 4 * scale, colour);
            labelAt -= d * 14 * scale;
        }
        ui.Label(_tiny, labelAt.X - _tiny.Measure(label) / 2, labelAt.Y - _tiny.LineHeight / 2, label, colour);
    }

    /// <summary>The tactical waypoints the HUD marks, resolved from the standing goals in the current
    /// system: each a point or a body with its label, first goal first (marked brighter). Resolving is
    /// here so the per-frame draw reads a finished list: a goal whose body is elsewhere draws nothing, a
    /// rock field is the nearest live asteroid (a smashed one no longer counts).</summary>
    public static List<HudWaypoint> Waypoints(uint system, IReadOnlyList<JobGoal> goals, IReadOnlyList<Body> bodies,
        IEnumerable<AsteroidView> rocks, Vec2 ship)
    {
        var list = new List<HudWaypoint>();
        for (int k = 0; k < goals.Count; k++)
        {
            var g = goals[k];
            if (g.System != system || !g.HasPlace) continue;
            HudWaypoint mark;
            if (g.Body != 0)
            {
                // Body is a value, so a missing body comes back as the default, with Id 0. The Id
                // check below tells it apart, since g.Body is non-zero here.
                Body b = bodies.FirstOrDefault(x => x.Id == g.Body);
                // Already on the list: two goals on one body would mark it twice.
                if (b.Id != g.Body || list.Any(m => m.Body == g.Body)) continue;
                // Near: within 3 km of the body's surface.
                mark = new HudWaypoint(b.Id, b.Position, b.Radius, BodyShown(b.Name),
                    k == 0, (b.Position - ship).Length - b.Radius <= 3_000, "");
            }
            else if (g.Site)
            {
                // A site is a bare point, so it is never marked near.
                mark = new HudWaypoint(0, new Vec2(g.SiteX, g.SiteY), 0, EscapeQuest.IsJob(g.JobId) ? g.TargetName : Loc.T("Job site"), k == 0, false, "");
            }
            else
            {
                AsteroidView? ice = null;
                foreach (var a in rocks)
                {
                    if (a.Tonnes <= 0) continue; // smashed: no longer counts
                    if (ice == null || (a.Position - ship).Length < (ice.Value.Position - ship).Length) ice = a;
                }
                // With no rock of positive tonnage, the goal draws nothing. Ties keep the first
                // rock seen.
                if (ice == null) continue;
                var a2 = ice.Value;
                mark = new HudWaypoint(0, a2.Position, a2.Radius, Loc.T("Asteroid belt"), k == 0, false, "");
            }
            // Point marks closer than a metre to one already listed are the same place: mark it once.
            if (mark.Body != 0 || !list.Any(m => m.Body == 0 && (m.Position - mark.Position).Length < 1))
                list.Add(mark with { JobId = g.JobId });
        }
        return list;
    }

    /// <summary>Every docking pad's shelter on the player's sector: the position of its body, its radius,
    /// the outward direction of the pad, its name, and whether it is a holdfast.</summary>
    public static List<ShelterMark> ShelterMarks(GameClient online)
    {
        var list = new List<ShelterMark>();
        foreach (var pad in online.Pads)
        {
            Body? station = online.PadBody(pad.Id);
            if (station is not { } b) continue;
            double off = pad.Offset.Length;
            // A pad with no offset faces straight up.
            list.Add(new ShelterMark(b.Position, pad.Radius, off < 1e-6 ? new Vec2(0, 1) : pad.Offset * (1 / off),
                pad.Name, pad.Name.StartsWith("Holdfast", StringComparison.Ordinal)));
        }
        return list;
    }

    /// <summary>The shelters: a pulsing ring at the shelter radius with a faint outer ring, a lane of two rails
    /// flaring outward from the pad with a dashed centre line, and the shelter's label above.</summary>
    private void DrawShelterMarks(UiContext ui, HudFrame f)
    {
        // Inside a safe zone no shelter is marked.
        if (f.Shelters.Count == 0 || (f.Flags & HudFlags.InSafe) != 0) return;
        float scale = ui.Scale;
        uint edge = EdgeColour;
        foreach (var shelter in f.Shelters)
        {
            Vector2 sp = f.ToScreen(shelter.Position);
            // A minimum of 6 points keeps a small shelter visible when zoomed out.
            float r = MathF.Max(6 * scale, (float)(shelter.Radius * f.PixelsPerMetre));
            // Alpha swings from 0.2 to 0.9.
            float pulse = 0.55f + 0.35f * MathF.Sin((float)f.Time * 3f);
            ui.Draw.Ring(sp, r, 2 * scale, DrawList.WithAlpha(edge, pulse));
            ui.Draw.Ring(sp, r + 6 * scale, 1 * scale, DrawList.WithAlpha(edge, pulse * 0.4f));

            float ppm = (float)f.PixelsPerMetre;
            // The lane runs 2500 m out, with a half-width of 150 m at the pad flaring to 275 m at
            // the mouth. At 0.1 pixels per metre that is 15 px to 27.5 px over 250 px.
            float innerHalf = 150 * ppm;
            float outerHalf = 275 * ppm;
            Vector2 mouth = f.ToScreen(shelter.Position + shelter.Outward * 2500);
            Vector2 lane = mouth - sp;
            // Under 2 px of lane skips the rails and the label too; the rings above stay.
            if (lane.LengthSquared() < 4f) continue;
            Vector2 dir = Vector2.Normalize(lane);
            Vector2 side = new Vector2(-dir.Y, dir.X);
            uint rail = DrawList.WithAlpha(edge, 0.45f);
            ui.Draw.Line(sp + side * innerHalf, mouth + side * outerHalf, MathF.Max(1, scale), rail);
            ui.Draw.Line(sp - side * innerHalf, mouth - side * outerHalf, MathF.Max(1, scale), rail);
            // Steps of 2 out of 14 give seven dashes with equal gaps.
            for (int s = 0; s < 14; s += 2)
                ui.Draw.Line(sp + lane * (s / 14f), sp + lane * ((s + 1) / 14f), MathF.Max(1, scale), DrawList.WithAlpha(edge, 0.6f));

            string label = shelter.Held ? Loc.T("HOLDFAST") : Loc.T("SHELTER");
            ui.Label(_tiny, sp.X - _tiny.Measure(label) / 2, sp.Y - r - _tiny.LineHeight - 4 * scale, label, edge);
        }
    }

    /// <summary>The hidden sites of the kinds the HUD marks in the current system, each with its opening radius,
    /// whether it is opened, whether the ship is inside that radius, and, for a dark body, its dark radius.</summary>
    public static List<FoundSiteMark> FoundSiteMarks(GameClient online, Vec2 ship)
    {
        var list = new List<FoundSiteMark>();
        foreach (var site in online.HiddenIn(online.SystemId))
        {
            // Only these four kinds get a mark.
            if (site.Kind is not (HiddenKindCode.Corona or HiddenKindCode.DeepCloud or HiddenKindCode.Veiled or HiddenKindCode.DarkBody)) continue;
            // Only a dark body has a dark field; its opening radius reaches past it.
            double dark = site.Kind == HiddenKindCode.DarkBody ? AnywhereSites.DarkRadius(site.SiteId) : 0;
            Vec2 place = online.HiddenPositionNow(site);
            // The opening radius is the dark radius plus 350 m. A dark body with an 800 m field
            // opens at 1150 m, and the other kinds at 350 m.
            double open = dark + 350;
            // Beside includes the boundary: exactly at the opening radius counts as inside.
            list.Add(new FoundSiteMark(place, open, site.Kind, site.Opened, (ship - place).Length <= open, dark));
        }
        return list;
    }

    /// <summary>The found sites: unopened ones pulse, opened ones hold a steady faint ring in their colour.
    /// A dark body also draws its dark field as a black disc with a faint rim.</summary>
    private void DrawFoundSites(UiContext ui, HudFrame f)
    {
        if (f.FoundSites.Count == 0 || (f.Flags & HudFlags.InSafe) != 0) return; // nothing to mark inside a safe zone
        float scale = ui.Scale;
        foreach (var site in f.FoundSites)
        {
            var sp = f.ToScreen(site.Position);
            // The fallback colour and label serve the dark body, the fourth kind FoundSiteMarks
            // keeps.
            uint warm = site.Kind switch
            {
                HiddenKindCode.Corona => Theme.Rgba(255, 150, 50),
                HiddenKindCode.DeepCloud => Theme.Rgba(110, 170, 255),
                HiddenKindCode.Veiled => Theme.Rgba(170, 90, 150),
                _ => Theme.Rgba(190, 215, 230),
            };
            // The dark field: a near-black disc with a faint rim in the site's colour.
            if (site.DarkRadius > 0)
            {
                // The field is at least 5 points across, so a distant dark body still shows.
                float dr = MathF.Max(5 * scale, (float)(site.DarkRadius * f.PixelsPerMetre));
                // A 32-sided polygon stands in for the disc, so the convex fill can draw it.
                var band = new Vector2[32];
                for (int sIdx = 0; sIdx < band.Length; sIdx++)
                {
                    float a = sIdx * MathF.Tau / band.Length;
                    band[sIdx] = sp + new Vector2(MathF.Cos(a), MathF.Sin(a)) * dr;
                }
                ui.Draw.ConvexFill(band, Theme.Rgba(2, 2, 4));
                ui.Draw.Ring(sp, dr, 1 * scale, DrawList.WithAlpha(warm, 0.25f));
            }
            float r = MathF.Max(7 * scale, (float)(site.OpenRadius * f.PixelsPerMetre));
            // An opened site holds alpha 0.25. An unopened one swings from 0.2 to 0.8.
            float pulse = site.Opened ? 0.25f : 0.5f + 0.3f * MathF.Sin((float)f.Time * 3f);
            // The ring doubles in width while the ship is inside it.
            ui.Draw.Ring(sp, r, (site.Beside ? 2 : 1) * scale, DrawList.WithAlpha(warm, pulse));
            var label = site.Kind == HiddenKindCode.Corona ? Loc.T("CORONA SITE")
                      : site.Kind == HiddenKindCode.DeepCloud ? Loc.T("DEEP-CLOUD SITE")
                      : site.Kind == HiddenKindCode.Veiled ? Loc.T("VEILED SITE")
                      : Loc.T("DARK BODY");
            // Once opened, the site reads OPENED even while the ship is beside it.
            if (site.Beside && !site.Opened) label = Loc.F("{0}: STAY. IT IS GIVING WAY", label);
            else if (site.Opened) label = Loc.F("{0}: OPENED", label);
            ui.Label(_tiny, sp.X - _tiny.Measure(label) / 2, sp.Y - r - _tiny.LineHeight - 4 * scale,
                label, DrawList.WithAlpha(warm, site.Opened ? 0.5f : 0.9f));
        }
    }

    /// <summary>The station body with the given id, if there is one.</summary>
    static Body? StationBody(IReadOnlyList<Body> bodies, uint id)
    {
        // The id must also be a station: a non-station body with that id gives null.
        for (int k = 0; k < bodies.Count; k++)
            if (bodies[k].Id == id && bodies[k].Kind == BodyKind.Station) return bodies[k];
        return null;
    }

    private static void Diamond(UiContext ui, Vector2 c, float r, uint colour) =>
        ui.Draw.ConvexFill(new[] { c + new Vector2(0, -r), c + new Vector2(r, 0), c + new Vector2(0, r), c + new Vector2(-r, 0) }, colour);
}
