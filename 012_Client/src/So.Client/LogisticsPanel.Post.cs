/*
 * Draws the Post tab of the logistics panel: a form for posting delivery, supply, hunter or bounty
 * contracts, and below it the player's posted jobs with cancel buttons. Each frame, DrawPost reads
 * the panel's _post fields and repairs the chosen good and destination against what is reachable.
 * It then draws either an open pick list that fills the panel or the whole form. Posting or
 * cancelling sends a command through the game client and keeps its id in _postCommand and
 * _lastCommand, so a refused receipt carrying that id is shown under the button. PostedState and
 * ContractLine turn a ContractInfo into status text and a one-line summary.
 */
namespace So.Client;

using So.Contracts;
using So.Sim;
using So.Sim.Economy;
using So.Sim.World;
using So.UI;

internal sealed partial class LogisticsPanel : IFullPanel
{
    /// <summary>The Post tab: name a good, how much, where, how soon, what it pays.</summary>
    void DrawPost(UiContext ui, UiFont body, UiFont small, ClientCore.GameClient online, UiRect r, float y, float footer)
    {
        // Every size below is multiplied by the UI scale s, so the layout grows with it; pad is
        // the inset on both sides of the form.
        float s = ui.Scale, pad = 18f * s;
        float x = r.X + pad, w = r.W - 2f * pad;
        // Docked is true when the client reports a docked body or _boardForSheet is set; hunter,
        // bounty and supply jobs can only be posted when it holds.
        bool docked = online.DockedBody is { } || _boardForSheet;
        bool supply = _postKind == PlayerContractKindCode.Supply;
        bool hunting = _postKind is PlayerContractKindCode.Hunter or PlayerContractKindCode.Bounty;
        bool delivery = _postKind == PlayerContractKindCode.Delivery;
        // Only the list for the current kind is filled; the other stays empty, so its later Length
        // checks fail.
        var offered = delivery ? DeliveryGoods(online) : [];
        var wanted = supply ? SupplyGoods() : [];

        // A delivery picks the good from what we can actually reach. Prefer the good at the last origin, else the first one there is,
        // the way supply defaults to its first wanted good.
        if (delivery && offered.Length > 0 && !offered.Any(g => g.Item == _postItem))
        {
            // When no offered good sits at the last origin, pick is the default entry, whose Item
            // is not a non-empty string, so offered[0] is taken instead.
            var pick = offered.FirstOrDefault(g => g.Body == _postFrom.Body && g.System == _postFrom.System);
            var chosen = pick.Item is { Length: > 0 } ? pick : offered[0];
            _postItem = chosen.Item;
            _postFrom = (chosen.System, chosen.Body);
        }
        // A supply job keeps its good only if it is still wanted; otherwise it falls back to the
        // first wanted good, or to an empty string when nothing is wanted.
        if (supply && (_postItem.Length == 0 || wanted.All(g => g.Item != _postItem)))
        {
            _postItem = wanted.Length > 0 ? wanted[0].Item : "";
        }
        // The repair above always leaves _postItem among the offered goods when any exist, so
        // First finds a match here; otherwise pickedGood stays default.
        var pickedGood = delivery && offered.Length > 0 ? offered.First(g => g.Item == _postItem) : default;
        // A delivery starts at the storage that holds the picked good, while other kinds start
        // where the player is. Targets and jump counts are both measured from this origin.
        var origin = delivery ? (pickedGood.System, pickedGood.Body) : (_postHere.System, _postHere.Body);
        var targets = PostTargets(origin);
        // HopsFrom yields jump counts indexed by system id. The array is empty when the galaxy
        // does not know the origin.
        var localJumps = online.Galaxy.Exists(origin.System) ? HopsFrom(online.Galaxy, origin.System) : [];
        // Returns -1 for any system outside the array, which callers treat as an unknown distance.
        int Hops(uint system) => system < localJumps.Length ? localJumps[system] : -1;

        // An open pick list takes the whole panel.
        if (_picker.OpenId is "post.item" or "post.dest")
        {
            // The pick list runs from the current y down to 6 scaled units above the footer.
            var area = new UiRect(x, y, w, footer - 6f * s - y);
            if (_picker.OpenId == "post.item")
            {
                if (delivery)
                {
                    // Each entry is the good's name, its quantity and site, and its item key.
                    // FindIndex gives -1 when the current good is absent, and Math.Max turns that
                    // into a starting index of 0.
                    var picked = _picker.Draw(ui, area, body, small, So.UI.Loc.T("POST WHICH GOOD? (ANY STORAGE YOU REACH)"), [.. offered.Select(g => (
                        ClientCore.GameClient.ItemName(g.Item),
                        So.UI.Loc.F("{0:0.##} at {1}", g.Quantity, g.Site), g.Item))], Math.Max(0, Array.FindIndex(offered, g => g.Item == _postItem)));
                    // A non-negative result is a choice. The origin moves with the good, because
                    // the same item can be stored at different places.
                    if (picked >= 0)
                    {
                        _postItem = offered[picked].Item;
                        _postFrom = (offered[picked].System, offered[picked].Body);
                    }
                }
                else
                {
                    var picked = _picker.Draw(ui, area, body, small, So.UI.Loc.T("WHICH GOOD IS WANTED?"), [.. wanted.Select(g =>
                        (ClientCore.GameClient.ItemName(g.Item), (string?)null, g.Item))], Math.Max(0, Array.FindIndex(wanted, g => g.Item == _postItem)));
                    if (picked >= 0) { _postItem = wanted[picked].Item; }
                }
            }
            else
            {
                var caption = _postKind switch
                {
                    PlayerContractKindCode.Hunter => So.UI.Loc.T("HUNT AROUND"),
                    _ when supply => So.UI.Loc.T("WANTED AT"),
                    _ => So.UI.Loc.T("DELIVER IT TO"),
                };
                // Station bodies (Body > 0) get a class word as their second column; a bare system
                // gets none.
                var picked = _picker.Draw(ui, area, body, small, caption,
                    [.. targets.Select(d => (online.PlaceName(d.System), d.Body > 0 ? (string?)ClassWord((int)(online.PlacedStation(d.System, d.Body)?.Class ?? 0)) : null, d.Name))],
                    _postDest % Math.Max(1, targets.Length));
                if (picked >= 0) { _postDest = picked; }
            }
            // While a list is open, the form and the jobs list are not drawn this frame.
            return;
        }

        var jobs = online.MyContracts?.Contracts ?? [];
        var postKind = _postKind;
        // For deliveries the limit comes from the server's contract list when it has arrived;
        // otherwise, and for every other kind, it is MarketRules' limit with 0 as the second
        // argument.
        var max = postKind == PlayerContractKindCode.Delivery
            ? online.MyContracts?.Limit ?? MarketRules.ContractLimit((ContractKind)postKind, 0)
            : MarketRules.ContractLimit((ContractKind)postKind, 0);
        // Open counts only untaken jobs of the selected kind. The header shows it, and once it
        // reaches max the Post button is disabled.
        var open = jobs.Count(k => k.Kind == postKind && !k.Taken);

        ui.Label(small, x, y, So.UI.Loc.F("POST A JOB  ·  {0}/{1} POSTED  ·  THE REWARD IS HELD IN ESCROW, NO FEE", open, max), Theme.Accent);
        y += small.LineHeight + 10f * s;

        // What job this is.
        const float f = 28f, numW = 90f;
        // Four tabs share the width with three 6-unit gaps, hence the 18 units taken off before
        // dividing by 4.
        var tw = (w - 18f * s) / 4f;
        PlayerContractKindCode[] kinds = [PlayerContractKindCode.Delivery, PlayerContractKindCode.Supply, PlayerContractKindCode.Hunter, PlayerContractKindCode.Bounty];
        foreach (var kind in kinds)
        {
            // The kind's numeric code is its column, so the tabs sit in code order.
            var tab = new UiRect(x + (byte)kind * (tw + 6f * s), y, tw, 24f * s);
            // Switching kind clears the destination index and the good, so the repair at the top
            // picks fresh defaults on the next frame.
            if (ui.Named(So.UI.Loc.F("Post a {0} contract", PostKindName(kind))).Button($"post.kind.{(int)kind}", tab, PostKindName(kind), small, 4f * s, true, _postKind == kind ? PostKindColour(kind) : null)
                && kind != _postKind) { _postKind = kind; _postDest = 0; _postItem = ""; }
            ui.Draw.Rect(new UiRect(tab.X + 3f * s, tab.Y + 5f * s, 3f * s, tab.H - 10f * s), PostKindColour(kind));
        }
        y += 24f * s + 8f * s;

        if (hunting)
        {
            // A hunter or bounty names a pilot, up to 32 characters. The placeholder text is drawn
            // only while the box is empty and unfocused.
            ui.Named(So.UI.Loc.T("Pilot name")).TextBox("post.target", new UiRect(x, y, w, f * s), ref _postTarget, small, 32);
            if (_postTarget.Length == 0 && !ui.HasFocus("post.target"))
            { ui.Label(small, x + 8f * s, y + 6f * s, _postKind == PlayerContractKindCode.Hunter ? So.UI.Loc.T("Pilot to hunt (leave empty: any pilot Wanted there)") : So.UI.Loc.T("Pilot the bounty is on"), Theme.TextDim); }
        }
        else
        {
            // The good field leaves room on its right for the quantity box and an 8-unit gap.
            var good = new UiRect(x, y, w - numW * s - 8f * s, f * s);
            if (delivery && offered.Length > 0)
            {
                _picker.Choice(ui, "post.item", good,
                    So.UI.Loc.F("{0}  ·  {1:0.##} at {2}", ClientCore.GameClient.ItemName(pickedGood.Item), pickedGood.Quantity, pickedGood.Site),
                    small, pickedGood.Item, So.UI.Loc.T("Choose the good to post, from any storage you reach"));
            }
            else if (supply && wanted.Length > 0)
            {
                _picker.Choice(ui, "post.item", good, ClientCore.GameClient.ItemName(_postItem), small, _postItem, So.UI.Loc.T("Choose the good you want"));
            }
            else
            {
                // This line is shown when neither list has anything to choose from, and the
                // quantity box still follows it.
                ui.Label(small, x, y + 6f * s, Hud.Fit(small, So.UI.Loc.T("Nothing in storage you can reach. Store goods at a port, or buy them by Broker; a Broker Link reaches storage elsewhere."), good.W), Theme.TextDim);
            }
            ui.Named(So.UI.Loc.T("How many")).TextBox("post.qty", new UiRect(good.Right + 8f * s, y, numW * s, f * s), ref _postQty, small, 8);
        }
        y += f * s + 6f * s;

        const float rewardW = 110f, hoursW = 70f;
        // The destination field leaves room for the reward and hours boxes plus their two 8-unit
        // gaps.
        var dest = new UiRect(x, y, w - rewardW * s - hoursW * s - 16f * s, f * s);
        if (_postKind == PlayerContractKindCode.Bounty)
        {
            ui.Label(small, x, y + 6f * s, Hud.Fit(small, So.UI.Loc.T("Paid wherever they die, to whoever kills them."), dest.W), Theme.TextDim);
        }
        else if (targets.Length > 0)
        {
            var pick = targets[_postDest % targets.Length];
            var verb = _postKind switch
            {
                PlayerContractKindCode.Supply => So.UI.Loc.F("wanted at {0}", pick.Name),
                PlayerContractKindCode.Hunter => So.UI.Loc.F("around {0}", GalaxyName(online, pick.System)),
                _ => pick.System == _postHere.System && pick.Body == _postHere.Body && _postHere.Body != 0 ? So.UI.Loc.F("to {0}  ·  where you are", pick.Name) : So.UI.Loc.F("to {0}", pick.Name),
            };
            // The jump count is added only when Hops knows the distance, which means a result of 0
            // or more.
            _picker.Choice(ui, "post.dest", dest, verb + (Hops(pick.System) >= 0 ? So.UI.Loc.F("  ·  {0} jumps", Hops(pick.System)) : ""), small, null, So.UI.Loc.T("Choose where"));
        }
        else
        {
            ui.Label(small, x, y + 6f * s, Hud.Fit(small, hunting || supply ? So.UI.Loc.T("Dock to post this kind of job.") : So.UI.Loc.T("You know no other port to deliver to."), dest.W), Theme.TextDim);
        }
        ui.Named(So.UI.Loc.T("Reward in credits")).TextBox("post.reward", new UiRect(dest.Right + 8f * s, y, rewardW * s, f * s), ref _postReward, small, 10);
        if (_postReward.Length == 0 && !ui.HasFocus("post.reward")) { ui.Label(small, dest.Right + 16f * s, y + 6f * s, So.UI.Loc.T("Reward Cr"), Theme.TextDim); }
        ui.Named(So.UI.Loc.T("Hours until the deadline")).TextBox("post.hours", new UiRect(dest.Right + rewardW * s + 16f * s, y, hoursW * s, f * s), ref _postHours, small, 4);
        y += f * s + 6f * s;

        // Parsing uses the invariant culture, and anything unparsable becomes 0, which then fails
        // the checks in ok. For example, "1,5" is rejected by the Float style (no thousands
        // separator allowed) and reads as 0.
        var quantity = double.TryParse(_postQty, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : 0;
        var reward = long.TryParse(_postReward, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        var hours = double.TryParse(_postHours, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var h) ? h : 0;
        var npcAfter = double.TryParse(_postNpcHours, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
        // With no targets this stays default. Bounty posting does not use it, and the other kinds
        // need targets before ok turns true.
        var target = targets.Length > 0 ? targets[_postDest % targets.Length] : default;
        // The board rate is a quote on the same distance the carrier is paid on, shown before the job is posted.
        if (delivery)
        {
            // An unknown distance (-1) is quoted as 0 jumps.
            var jumps = Math.Max(0, Hops(target.System));
            if (targets.Length > 0 && offered.Length > 0)
            {
                ui.Label(small, x, y, Hud.Fit(small, So.UI.Loc.F("Board rate for this run ~{0:N0} Cr  ·  NPC protected {1:N0} Cr  ·  {2} jumps",
                    ClientCore.PostHints.BoardRate(jumps, 0), ClientCore.PostHints.NpcFee(_postItem, quantity, jumps), jumps), w), Theme.TextDim);
                y += small.LineHeight + 6f * s;
            }
            var half = (w - 12f * s) / 2f;
            ui.Checkbox("post.open", new UiRect(x, y, half, 22f * s), So.UI.Loc.T("Open cargo (lootable: offer more)"), small, ref _postOpenCargo);
            ui.Checkbox("post.npc", new UiRect(x + half + 12f * s, y, half - 60f * s, 22f * s), So.UI.Loc.T("NPC hauler if no pilot takes it in (h)"), small, ref _postNpc);
            ui.Named(So.UI.Loc.T("Hours before an NPC hauler takes it")).TextBox("post.npchours", new UiRect(x + w - 52f * s, y - 2f * s, 52f * s, 26f * s), ref _postNpcHours, small, 4);
            y += 22f * s + 8f * s;
        }
        // Asking for an NPC fallback needs its wait above the floor and before the deadline, so a pilot has a window first.
        var npcOk = !delivery || !_postNpc || (npcAfter >= 0.25 && npcAfter < hours);
        // Reward must be positive, hours between 1 and 720 inclusive, and the open count below the
        // limit, so 3 open of 3 disables the button. Delivery alone does not require being docked.
        var ok = reward > 0 && hours is >= 1 and <= 720 && open < max && npcOk && _postKind switch
        {
            PlayerContractKindCode.Bounty => docked && _postTarget.Trim().Length > 0,
            PlayerContractKindCode.Hunter => docked && targets.Length > 0,                                          // any pilot Wanted there, no name needed
            PlayerContractKindCode.Supply => docked && wanted.Length > 0 && targets.Length > 0 && quantity > 0,
            _ => offered.Length > 0 && targets.Length > 0 && quantity > 0,               // any storage you reach, delivered anywhere
        };
        // Measures the button width, which also narrows the explanation label beside it.
        var post = Em.ButtonW(ui, small, So.UI.Loc.T("Post job"), 100, 20);
        // Goods posted from storage at another port name that port as their origin.
        var origOrigin = delivery && (origin.System != _postHere.System || origin.Body != _postHere.Body);
        var explain = _postKind switch
        {
            PlayerContractKindCode.Bounty => So.UI.Loc.F("{0} credits leave your bank now, paid at the kill. {1:0.#} h, then it comes back.", reward, hours),
            PlayerContractKindCode.Hunter => So.UI.Loc.F("{0} credits leave your bank now, paid at the kill. {1:0.#} h, then it comes back.", reward, hours),
            PlayerContractKindCode.Supply => So.UI.Loc.F("{0} credits leave your bank now. The carrier brings the goods. {1:0.#} h to fill it.", reward, hours),
            _ => So.UI.Loc.F("{0} credits leave your bank now; the {1:0.##} t sit in escrow. Pilots see it on {2}'s board; the carrier puts down {3} Cr.",
                reward, quantity, origOrigin ? pickedGood.Site : So.UI.Loc.T("this port"), reward > 0 ? MarketRules.ContractDeposit(reward) : 0)
                + (_postNpc && npcOk ? So.UI.Loc.F(" No pilot in {0:0.#} h: an NPC hauler takes it.", npcAfter) : ""),
        };
        ui.Label(small, x, y + 5f * s, Hud.Fit(small, explain, w - post - 12f * s), Theme.TextDim);
        if (ui.Named(So.UI.Loc.T("Post this job")).Button("post.go", new UiRect(r.Right - pad - post, y, post, 26f * s), So.UI.Loc.T("Post job"), small, 4f * s, ok, Theme.Accent))
        {
            // Each kind calls its own client command. A bounty carries no place, and a delivery
            // sends 0 NPC hours when no fallback is asked for.
            var commandId = _postKind switch
            {
                PlayerContractKindCode.Supply => online.PostSupply(_postItem, quantity, target.System, target.Body, reward, hours),
                PlayerContractKindCode.Hunter => online.PostHunter(_postTarget.Trim(), target.System, reward, hours),
                PlayerContractKindCode.Bounty => online.PostBounty(_postTarget.Trim(), reward, hours),
                _ => online.PostContract(_postItem, quantity, target.System, target.Body, reward, hours, _postOpenCargo,
                    origOrigin ? origin.System : 0, origOrigin ? origin.Body : 0,
                    _postNpc ? npcAfter : 0),
            };
            // Keeping the id lets the receipt check below match a refusal to this post.
            _postCommand = _lastCommand = commandId;
        }
        y += 32f * s;

        var receipt = online.LastReceipt;
        // A refusal is shown only when the latest receipt answers this panel's own last post or
        // cancel; receipts for other commands are ignored here.
        if (receipt is not null && !receipt.Accepted && receipt.CommandId == _postCommand)
        {
            ui.Label(small, x, y, Hud.Fit(small, PostRefusal(receipt.Reason), w), Theme.Hostile);
            y += small.LineHeight + 6f * s;
        }

        y += 6f * s;
        ui.Label(small, x, y, So.UI.Loc.F("YOUR POSTED JOBS  ·  {0} OF {1}", open, max), Theme.Accent);
        y += small.LineHeight + 6f * s;
        // With no jobs at all, the list and its scroll area are skipped.
        if (jobs.Length == 0)
        {
            ui.Label(small, x, y, So.UI.Loc.T("None posted."), Theme.TextDim);
            return;
        }
        var cancelW = Em.ButtonW(ui, small, So.UI.Loc.T("Cancel"), 80, 16);
        // The list keeps at least one row of height even when the form has pushed y near the
        // footer.
        var listH = MathF.Max(f * s, footer - 6f * s - y);
        // Content height is one row per job, and Begin returns the y at which the first row is
        // drawn.
        var rowY = _postList.Begin(ui, new UiRect(r.X, y, r.W, listH), jobs.Length * f * s);
        var nowP = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var k in jobs)
        {
            var row = new UiRect(x, rowY, w, f * s);
            rowY += f * s;
            // Rows outside the visible band are skipped, but rowY has already advanced, so the
            // rows after them keep their positions.
            if (row.Bottom < y - 0.5f || row.Y > y + listH)
            {
                continue;
            }
            // What this one is doing now.
            var (status, statusColor) = PostedState(k, nowP);
            // This is the number of whole minutes left, never below 0. For example, 7,500 s left
            // gives 125 min, shown as "2h 05m".
            var hLeft = Math.Max(0L, (k.EndsUnixSeconds - nowP) / 60);
            ui.Draw.Rect(new UiRect(row.X - 9f * s, row.Y + 4f * s, 3f * s, f * s - 8f * s), PostKindColour(k.Kind));
            var spec = So.UI.Loc.F("{0}  ·  {1:N0} Cr  ·  {2}h {3:00}m left", ContractLine(k), k.Reward, hLeft / 60, hLeft % 60);
            // The status text is measured first so the job summary is cut to fit the space that
            // remains.
            var statusW = small.Measure(status.AsSpan()) + 12f * s;
            ui.Label(small, row.X, row.Y + (f * s - small.LineHeight) / 2f, Hud.Fit(small, spec, row.W - cancelW - statusW - 12f * s), Theme.Text);
            ui.Label(small, row.Right - cancelW - 8f * s - statusW, row.Y + (f * s - small.LineHeight) / 2f, status, statusColor);
            // Only a job no pilot has taken yet can be pulled back.
            if (!k.Taken && ui.Named(So.UI.Loc.F("Cancel the contract: {0}", ContractLine(k))).Button($"post.cancel.{k.Id}", new UiRect(row.Right - cancelW, row.Y + 2f * s, cancelW, f * s - 4f * s), So.UI.Loc.T("Cancel"), small))
            {
                // Cancelling shares the command fields with posting, so a refused cancel shows its
                // reason in the same place.
                _lastCommand = _postCommand = online.CancelContract(k.Id);
            }
        }
        _postList.End(ui);
    }

    /// <summary>Where one of your jobs stands right now.</summary>
    internal static (string Text, uint Color) PostedState(ContractInfo k, long now)
    {
        // An untaken job whose NPC time has passed, or was never set to a future time, simply
        // waits on the board. Otherwise the countdown is shown as a warning.
        if (!k.Taken)
        {
            // Under 5,400 s (90 min) the wait is shown in minutes, rounded up with a minimum of 1:
            // 61 s gives (61+59)/60 = 2 min. Longer waits are shown in hours, so 7,200 s reads "2
            // h".
            return k.NpcAtUnixSeconds <= now
                ? (So.UI.Loc.T("waiting on the board"), Theme.TextDim)
                : (k.NpcAtUnixSeconds - now < 5400 ? So.UI.Loc.F("NPC in {0} min", Math.Max(1L, (k.NpcAtUnixSeconds - now + 59) / 60)) : So.UI.Loc.F("NPC in {0:0.#} h", (k.NpcAtUnixSeconds - now) / 3600.0),
                    Theme.Warning);
        }
        // A taken job shows its carrier, or "a pilot" when the name is empty.
        return (So.UI.Loc.F("{0} carrying", k.Carrier.Length > 0 ? k.Carrier : So.UI.Loc.T("a pilot")), Theme.Good);
    }

    /// <summary>A system's name, or "?" when the galaxy does not know it.</summary>
    static string GalaxyName(ClientCore.GameClient online, uint system)
        => !online.Galaxy.Exists(system) ? "?" : online.PlaceName(system);

    /// <summary>A one-line read of a job.</summary>
    internal static string ContractLine(ContractInfo k)
    {
        // An empty place name is shown as "?" rather than a blank.
        var to = k.ToName.Length > 0 ? ClientCore.ClientText.Name(k.ToName) : "?";
        var from = k.FromName.Length > 0 ? ClientCore.ClientText.Name(k.FromName) : "?";
        // Supply and hunter jobs name only their destination, a bounty names only its target, and
        // a delivery shows quantity, good, origin → destination, and whether the cargo is open.
        return k.Kind switch
        {
            PlayerContractKindCode.Supply => So.UI.Loc.F("{0:0.##} {1} wanted at {2}", k.Quantity, ClientCore.GameClient.ItemName(k.Item), to),
            PlayerContractKindCode.Hunter => So.UI.Loc.F("hunt {0} around {1}", k.TargetName.Length > 0 ? k.TargetName : So.UI.Loc.T("any Wanted pilot"), to),
            PlayerContractKindCode.Bounty => So.UI.Loc.F("bounty on {0}", k.TargetName),
            _ => So.UI.Loc.F("{0:0.##} {1}, {2} → {3}{4}", k.Quantity, ClientCore.GameClient.ItemName(k.Item), from, to, k.OpenCargo ? So.UI.Loc.T(", open cargo") : ""),
        };
    }

    public ClientCore.NoticeStack Notices { get; set; }

    public uint? EditFleetRequest { get; set; }

    public bool WorkshopRequest { get; set; }

    /// <summary>Opens the Jobs tab on the running view, optionally highlighting one entry.</summary>
    public void ShowRunning(ClientCore.GameClient online, string? key = null)
    {
        // Resetting the running list returns it to its start before the new view draws, and the
        // fleet query asks the server for current fleet data.
        Open = true; Showing = Tab.Jobs; View = JobsView.Running; _runHighlight = key; _runningList.Reset(); online.QueryFleet();
    }

    /// <summary>
    /// The invariant culture keeps the digits the same on every locale; for example, fleet 42 gives
    /// "fleet:42".
    /// </summary>
    internal static string FleetKey(uint fleetId) => "fleet:" + fleetId.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
