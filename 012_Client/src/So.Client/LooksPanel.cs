using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>
/// One row of the player's cosmetics: what it is, which target it sits on, when it came, and whether
/// it is the one they have chosen to wear.
/// </summary>
/// <param name="ItemId">The catalogue id — what a wear request names.</param>
/// <param name="Name">The look's name.</param>
/// <param name="Target">The hull or other target the look is made for.</param>
/// <param name="AcquiredMs">When it was bought, unix milliseconds.</param>
/// <param name="Worn">They have it on that slot right now.</param>
/// <param name="Test">One of the built-in test items.</param>
/// <param name="CanWear">It can be worn now: not a bundle, and a hull's look only for a hull the owner has.</param>
internal sealed record LookRow(string ItemId, string Name, string Target, long AcquiredMs,
    bool Worn, bool Test, bool CanWear)
{
    /// <summary>
    /// Which slot it goes on; <c>"paint"</c> unless set. Also tells the wear request which slot is
    /// being asked for.
    /// </summary>
    public string Slot { get; init; } = "paint";

    /// <summary>Which heading it is listed under, from <see cref="LooksPanel.GroupOf"/>.</summary>
    public int Group { get; init; }
}

/// <summary>
/// What the panel asked for on the frame it was used: either to wear a look (or take one off), or to
/// name the ship.
/// </summary>
internal abstract record LooksAction
{
    /// <summary>
    /// Put the look on a ship. <paramref name="ItemId"/> empty takes the slot off and leaves it on the
    /// ship's own look.
    /// </summary>
    /// <param name="Target">The target the look is made for.</param>
    /// <param name="Slot">The slot it goes on.</param>
    public sealed record Wear(string Target, string ItemId, string Slot) : LooksAction;

    /// <summary>Give the flown ship the name it now carries.</summary>
    public sealed record Name(string Text) : LooksAction;
}

/// <summary>
/// Every look the player carries, laid out by where each one goes, with a button on each row to wear
/// it or take it off.
/// </summary>
internal sealed class LooksPanel : IFullPanel
{
    private readonly ScrollList _list = new();
    private string _name = "";

    /// <summary>The headings of the groups, indexed by <see cref="GroupOf"/>.</summary>
    public static readonly string[] Groups =
    {
        "Your ship", "Other hulls", "Markings", "Lights", "Portrait", "Backdrop", "Interface",
        "Modules", "Craft", "Stations", "Bundles",
    };

    /// <summary>Whether it is on screen.</summary>
    public bool Open { get; private set; }

    /// <summary>Open, scrolled back to the top.</summary>
    /// <param name="shipName">The name it already carries, so renaming is a correction rather than a typing exercise.</param>
    public void Show(string shipName = "")
    {
        Open = true;
        // Each opening starts scrolled to the top.
        _list.Reset();
        _name = shipName;
    }

    /// <summary>Close the panel.</summary>
    public void Close() => Open = false;

    /// <summary>
    /// Closing through the panel interface ignores the context and does the same as Close.
    /// </summary>
    void IFullPanel.Close(UiContext ui) => Close();

    /// <summary>Whether a look is one of the built-in test items.</summary>
    /// <param name="itemId">The skin's item id.</param>
    public static bool IsTestItem(string itemId)
        => itemId.StartsWith("test_", StringComparison.Ordinal);

    /// <summary>
    /// The hulls the owner has a frame of — the flown ship and every fleet ship not destroyed — by the
    /// art they are skinned with.
    /// </summary>
    /// <param name="online">The connection.</param>
    public static HashSet<string> OwnedHulls(GameClient online)
    {
        HashSet<string> hulls = new(StringComparer.Ordinal);
        // Before the welcome arrives there is no flown ship to count, only the fleet.
        if (online.Welcome != null)
        {
            string id = online.OwnFit.Hull.Id;
            if (id is { Length: > 0 })
            {
                // Hulls are keyed by their skin art, so looks made for shared art match.
                hulls.Add(SkinArt.Of(id));
            }
        }

        foreach (FleetShipInfo s in online.Fleet?.Ships ?? Array.Empty<FleetShipInfo>())
        {
            // Lost ships and entries without a hull don't make their looks wearable.
            if (s.Status != FleetStatusCode.Lost && s.Hull.Length > 0)
            {
                hulls.Add(SkinArt.Of(s.Hull));
            }
        }

        return hulls;
    }

    /// <summary>
    /// The heading a look is listed under: by its slot first, then by the kind of target. A paint for
    /// any hull other than the flown one falls under other hulls.
    /// </summary>
    /// <param name="target">What it goes on.</param>
    /// <param name="slot">Which slot on the ship.</param>
    /// <param name="flownHull">The hull on screen, so its looks come under the flown ship.</param>
    public static int GroupOf(string target, string slot, string flownHull)
        => slot switch
        {
            "bundle" => 10,
            "number" or "emblem" or "nameplate" or "killmarks" or "overlay" => 2,
            "jumpflash" or "glow" or "lamp" or "beam" or "trail" => 3,
            "frame" or "portrait_bg" => 4,
            "backdrop" => 5,
            "comm" or "hud" => 6,
            _ => StoreSlots.KitSet(target) != null
                ? 7
                : StoreSlots.IsCraftTarget(target)
                    ? 8
                    : StoreSlots.IsStationTarget(target)
                        ? 9
                        : target == flownHull
                            ? 0
                            : 1,
        };

    /// <summary>
    /// One row per look, in the order the panel groups them: the flown ship's first, then other hulls,
    /// markings, lights, portrait, backdrop, interface, modules, craft, stations and bundles. Newest
    /// first within a group.
    /// </summary>
    /// <param name="skins">What the character owns and has fitted, or null before the first answer.</param>
    /// <param name="ownedHulls"><see cref="OwnedHulls"/>, taken once by the element rather than scanned per row.</param>
    /// <param name="flownHull">The hull on screen, the flown ship's group.</param>
    public static List<LookRow> Rows(OwnedSkins? skins, IReadOnlySet<string> ownedHulls, string? flownHull = null)
    {
        // Before the first answer there are no rows, and the panel shows its empty note.
        if (skins == null)
        {
            return new List<LookRow>();
        }

        return skins.Skins
            .Select(k =>
            {
                // With no flown hull given, no look matches it, so every hull look falls under
                // other hulls.
                int group = GroupOf(k.HullType, k.Slot, flownHull!);

                // A look for a hull is wearable only while the owner has that hull; a bundle is never
                // worn as a whole.
                bool hullFit = group is 0 or 1;
                // Only hull looks (groups 0 and 1) depend on owning the hull; every other look
                // except a bundle can always be worn.
                bool wearable = k.Slot != "bundle" && (!hullFit || ownedHulls.Contains(k.HullType));
                // The fitted choice's slot is normalised before it is compared with the owned
                // look's slot.
                bool worn = skins.Choices.Any(c
                    => c.HullType == k.HullType
                       && StoreSlots.Normal(c.Slot) == k.Slot
                       && c.ItemId == k.ItemId);
                return new LookRow(k.ItemId, k.Name, k.HullType, k.AcquiredMs, worn,
                    IsTestItem(k.ItemId), wearable)
                {
                    Slot = k.Slot,
                    Group = group,
                };
            })
            .OrderBy(r => r.Group)
            .ThenByDescending(r => r.AcquiredMs)
            .ThenBy(r => r.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Why the button is missing from a row, drawn where it would be.
    /// </summary>
    /// <param name="row">A <see cref="Rows"/> row with <c>CanWear</c> false.</param>
    public static string WaitNote(LookRow row) =>
        row.Slot == "bundle"
            ? Loc.T("Worn through its parts")
            : Loc.T("For a ship you don't have yet");

    /// <summary>What a slot is called, for a row to say rather than the catalogue id.</summary>
    /// <param name="slot">A skin slot.</param>
    public static string SlotName(string slot) => slot switch
    {
        "paint" => Loc.T("paint"),
        "model" => Loc.T("alternate model"),
        "modules" => Loc.T("module skin"),
        "glow" => Loc.T("engine glow"),
        "lamp" => Loc.T("lamp"),
        "jumpflash" => Loc.T("jump flash"),
        "nameplate" => Loc.T("nameplate"),
        "number" => Loc.T("hull number"),
        "emblem" => Loc.T("emblem"),
        "killmarks" => Loc.T("kill marks"),
        "frame" => Loc.T("portrait frame"),
        "portrait_bg" => Loc.T("portrait background"),
        "backdrop" => Loc.T("hangar and dock backdrop"),
        "hud" => Loc.T("HUD theme"),
        "bundle" => Loc.T("bundle"),
        "overlay" => Loc.T("hull weathering"),
        "beam" => Loc.T("weapon fire colour"),
        "trail" => Loc.T("engine trail"),
        "comm" => Loc.T("comm tone"),
        _ => slot,
    };

    /// <summary>What a row's target means in a sentence rather than as a key.</summary>
    /// <param name="target">A hull type, or <c>"any"</c>.</param>
    public static string TargetName(string target)
        => target switch
        {
            "any" => Loc.T("every ship"),
            "profile" => Loc.T("your profile"),
            "hud" => Loc.T("the interface"),
            _ when StoreSlots.KitSet(target) is { } kit
                => Loc.F("{0} modules", kit),
            _ when MarkingPeople.All.Contains(target)
                => Loc.F("{0} hulls", target),
            _ => target,
        };

    /// <summary>
    /// Draw it for the frame and hand back what the player asked for.
    /// </summary>
    /// <param name="ui">The frame's interface, already built.</param>
    /// <param name="title">The title font.</param>
    /// <param name="body">The face used for what you own.</param>
    /// <param name="small">The face for the caption.</param>
    /// <param name="rows">What the player owns, from <see cref="Rows"/>.</param>
    /// <param name="face">The pilot's portrait face. Null where there is no such face.</param>
    /// <param name="look">What the portrait is patterned in for them.</param>
    /// <param name="canName">Whether to show the row that names the flown ship.</param>
    /// <param name="area">The region it belongs in, on the collection page; empty keeps its own panel.</param>
    /// <returns>What they chose, or null for nothing this frame.</returns>
    public LooksAction? Draw(UiContext ui, UiFont title, UiFont body, UiFont small,
        IReadOnlyList<LookRow> rows, string? face = null, ProfileLook look = default,
        bool canName = false,
        UiRect? area = null)
    {
        // A closed panel draws nothing and never asks for anything.
        if (!Open)
        {
            return null;
        }

        float k = ui.Scale;
        float m = 18 * k;
        float rowHeight = MathF.Round(body.LineHeight + small.LineHeight + 14 * k);
        float headerHeight = MathF.Round(body.LineHeight + small.LineHeight + 2 * k);

        // The naming row only while there is a ship to name.
        float nameHeight = canName ? MathF.Round(body.LineHeight + 14 * k) + 10 * k : 0;

        using var scope = ui.WindowScope();

        UiRect page;
        float y;
        float open;

        // The collection page passes its own region; on its own, the panel centres a window of its own
        // holding up to nine rows.
        if (area.HasValue)
        {
            page = area.GetValueOrDefault();
            y = page.Y + 10 * k;
            // The list always keeps room for at least one row, even on a short page.
            open = MathF.Max(rowHeight, page.Bottom - m - (y + headerHeight + 10 * k + nameHeight));
        }
        else
        {
            float width = MathF.Min(760 * k, ui.Width - 32 * k);
            // Nine rows at most, and fewer when the screen can't spare 260 scaled pixels for the
            // rest.
            open = MathF.Max(rowHeight, MathF.Min(ui.Height - 260 * k - nameHeight, 9 * rowHeight));
            float height = m * 2 + title.LineHeight + 10 * k + headerHeight + 10 * k + nameHeight + open;
            page = new UiRect(
                MathF.Round((ui.Width - width) / 2),
                MathF.Round(MathF.Max(HudChrome.PanelTop(k), (ui.Height - height) * 0.40f)),
                width, height);
            PanelChrome.BeginWindow(ui, "looks", ref page, title, m);
            PanelHead chrome = PanelChrome.Begin(ui, page, title, body, Loc.T("Looks"), "looks", m);
            // Closing from the header still draws this frame; the panel disappears from the next
            // one.
            if (chrome.Closed)
            {
                Open = false;
            }

            PanelChrome.Hint(ui, ref chrome, small, null, float.NaN, null);
            y = chrome.Below + 10 * k;
        }

        float left = page.X + m;
        LooksAction? result = null;

        // The pilot's portrait beside the heading, where there is a face to draw.
        float textLeft = left;
        if (face != null)
        {
            float size = headerHeight;
            PilotPortraits.Draw(ui.Draw, face, look,
                new UiRect(left, y, size, size), 3 * k, 1f);
            textLeft = left + size + 10 * k;
        }

        ui.Label(body, textLeft, y, Loc.T("Everything you own, worn where it fits"), Theme.Text);
        ui.Label(small, textLeft, y + body.LineHeight + 2 * k, Loc.T("Cosmetic only. Bought looks stay yours on every character."), Theme.TextDim);
        y += headerHeight + 10 * k;

        if (canName)
        {
            float rowH = MathF.Round(body.LineHeight + 14 * k);
            string caption = Loc.T("Ship name");
            ui.Label(body, left, y + (rowH - body.LineHeight) / 2, caption, Theme.TextDim);
            float field = body.Measure(caption.AsSpan()) + 12 * k;
            float put = Math.Max(110 * k, body.Measure(Loc.T("Name it").AsSpan()) + 28 * k);
            UiRect box = new UiRect(left + field, y,
                page.W - m * 2 - field - put - 10 * k, rowH);
            // Either the button or an edit in the box sends the name, trimmed, and drops focus
            // from the box.
            bool edited = ui.Named(Loc.T("Ship name")).TextBox("looks.name", box, ref _name, body, 32);
            if (ui.Named(Loc.T("Name your ship")).Button(
                "looks.name.save", new UiRect(box.Right + 10 * k, y, put, rowH), Loc.T("Name it"), body, 6 * k) || edited)
            {
                result = new LooksAction.Name(_name.Trim());
                ui.Focus(null);
            }

            y += rowH + 10 * k;
        }

        UiRect list = new UiRect(page.X, y, page.W, open);
        if (rows.Count == 0)
        {
            ui.Label(small, left, list.Y + 4 * k,
                Loc.T("You own no looks yet. The store is at any port."), Theme.TextDim);
        }

        // This header count sizes the scroll content. It only holds while rows come sorted by
        // group, because the loop below draws a header each time the group changes.
        int headers = rows.Select(q => q.Group).Distinct().Count();

        // Buttons are only live when wholly inside the list, so a click can't land on a row
        // scrolled half out of view.
        bool Visible(UiRect x) => x.Y >= list.Y && x.Bottom <= list.Bottom;

        float groupHeight = small.LineHeight + 6 * k;
        // Extent starts at the scrolled top of the content and walks down through headers and
        // rows.
        float extent = _list.Begin(ui, list, rows.Count * rowHeight + headers * groupHeight);
        float buttonWidth = Math.Max(110 * k, Math.Max(body.Measure(Loc.T("Wear it").AsSpan()),
            body.Measure(Loc.T("Take off").AsSpan())) + 28 * k);
        int last = -1;
        foreach (LookRow row in rows)
        {
            if (row.Group != last)
            {
                last = row.Group;
                // Headers and rows outside the list are skipped, but they still advance the
                // extent, so what follows stays in place.
                if (extent + groupHeight >= list.Y && extent <= list.Bottom)
                {
                    ui.Label(small, left, extent + 3 * k, Loc.T(Groups[last]).ToUpperInvariant(),
                        Theme.Accent);
                }

                extent += groupHeight;
            }

            if (extent + rowHeight >= list.Y && extent <= list.Bottom)
            {
                string rowTitle = row.Test
                    ? string.Concat(row.Name, "  ·  ", Loc.T("test"))
                    : row.Name;
                ui.Label(body, left, extent + 4 * k, rowTitle,
                    row.Worn ? Theme.Accent : Theme.Text);

                // Shown in local time with a fixed pattern, so it reads the same whatever the
                // culture.
                string acquired = DateTimeOffset
                    .FromUnixTimeMilliseconds(row.AcquiredMs)
                    .ToLocalTime()
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string tail = Loc.F("{0}  ·  {1}  ·  acquired {2}",
                    SlotName(row.Slot), TargetName(row.Target), acquired);
                ui.Label(small, left, extent + 4 * k + body.LineHeight,
                    Hud.Fit(small, tail, page.W - m * 3 - buttonWidth), Theme.TextDim);

                UiRect put = new UiRect(page.Right - m - buttonWidth, extent + (rowHeight - 30 * k) / 2,
                    buttonWidth, 30 * k);
                if (row.Worn)
                {
                    // Button ids carry the item id, so every row's button stays distinct.
                    if (Visible(put) && ui.Named(Loc.F("Take off {0}", row.Name)).Button("looks.off." + row.ItemId, put,
                        Loc.T("Take off"), body, 6 * k, edge: Theme.Accent))
                    {
                        // An empty item id takes the slot off the target.
                        result = new LooksAction.Wear(row.Target, "", row.Slot);
                    }
                }
                else if (row.CanWear)
                {
                    if (Visible(put) && ui.Named(Loc.F("Wear {0} on {1}", row.Name, TargetName(row.Target))).Button("looks.wear." + row.ItemId, put,
                        Loc.T("Wear it"), body, 6 * k))
                    {
                        // If two buttons fire in one frame, the lower row's request wins, because
                        // result is overwritten.
                        result = new LooksAction.Wear(row.Target, row.ItemId, row.Slot);
                    }
                }
                else
                {
                    string note = WaitNote(row);
                    ui.Label(small, put.Right - small.Measure(note.AsSpan()), put.Y + (put.H - small.LineHeight) / 2, note, Theme.TextDim);
                }
            }

            extent += rowHeight;
        }

        _list.End(ui);

        return result;
    }
}
