using System.Text.RegularExpressions;
using So.Contracts;

namespace So.Assistant;

/// <summary>The rule parser (design #09). Pure: the same text and view always give the same
/// structured intent, so every utterance can be golden-tested.</summary>
public static partial class RuleIntentParser
{
    public static Intent Parse(string text, AssistantView view, bool helpOnly = false)
    {
        // t keeps the cleaned wording to echo back in Question and Unmatched. n is the folded form
        // that every pattern runs on.
        string t = TextNorm.Clean(text).Trim();
        string n = TextNorm.Fold(t);

        // Hostile content never parses as an instruction (#09 A.6).
        if (n.Length == 0) return Intent.Nothing;
        // The injection test runs on the folded text and again on a spaced form of the original.
        // The bidi test reads the original text, before cleaning.
        if (Guard.HasBidiControls(text) || Guard.LooksLikeInjection(n)
            || Guard.LooksLikeInjection(TextNorm.Fold(TextNorm.Spaced(text)))
            || Guard.QuotesUntrusted(n, view)) return Intent.Refused(AssistantRefusal.UntrustedInstructions);

        // A single word means tutorial chrome (the assistant plan's quality bar): accept unquoted
        // so "assistant tutorial" works, but never over a word quoted from the world.
        if (Rx.Tutorial().IsMatch(n)) return new Intent(IntentKind.Tutorial) { Question = t };
        if (Rx.Translate().IsMatch(n)) return new Intent(IntentKind.Translate);
        // Tutorial lesson text is help, not play: risky wording quoted there (#09 A.6) stays
        // instructional instead of becoming a refusal.
        if (helpOnly) return HelpOrStatus(t, n, view);

        // Value transfers are refused before any command pattern gets a chance to match.
        if (Guard.IsValueTransfer(n, view)) return Intent.Refused(AssistantRefusal.ValueTransfer);
        if (Rx.Combat().IsMatch(n)) return Intent.Refused(AssistantRefusal.Combat);
        if (Rx.PodStatus().IsMatch(n)) return new Intent(IntentKind.PodStatus);
        if (Rx.ReturnHome().IsMatch(n)) return new Intent(IntentKind.ReturnHome);
        if (Rx.Insure().IsMatch(n)) return new Intent(IntentKind.Insure);
        if (Rx.PayFine().IsMatch(n)) return new Intent(IntentKind.PayFine);

        // --- orders (cancel before the questions, so "what orders do I have" still asks)
        if (Rx.CancelOrder().Match(n) is { Success: true } co)
        {
            // Supply and keep-stocked wordings mark a standing order (On true). Plain buy,
            // purchase or bare order leaves On false.
            bool supplyOrder = co.Groups["kind"].Value.StartsWith("supply", StringComparison.Ordinal)
                || co.Groups["kind"].Value.StartsWith("keep", StringComparison.Ordinal);
            // The lazy item group keeps its trailing space, hence the Trim. An empty item cancels
            // with no item named.
            string typed = co.Groups["item"].Value.Trim();
            if (typed.Length == 0) return new Intent(IntentKind.CancelOrder) { On = supplyOrder };
            return Pick(NameIndex.Resolve(typed, view.Items.Select(
                i => new NameEntry(i.Id, i.Name, [Group(i.Id)]))),
                e => new Intent(IntentKind.CancelOrder) { Item = e.Id, On = supplyOrder }, typed);
        }

        // --- questions and how-tos answer first
        if (Rx.HowToGet().Match(n) is { Success: true } htg)
        {
            NameMatch where = Systems(view, htg.Groups["sys"].Value);
            // Only a known system turns the how-to into a jump. Otherwise it falls through and is
            // answered as a question.
            if (where is { None: false })
                return Pick(where, e => new Intent(IntentKind.Jump) { System = uint.Parse(e.Id) });
        }

        // The question mark is tested on t, not the folded n.
        if (Rx.Question().IsMatch(n) || t.EndsWith('?'))
        {
            // "What is my fleet doing" and "Why aren't my miners mining" both answer from the
            // named ship's own order and machine-checked status (#09 A.6); when no ship is
            // named the ordinary help answer stands.
            return HelpOrStatus(t, n, view);
        }

        // --- everything else is imperative; code says no rather than guesses acts
        if (Rx.Panel().Match(n) is { Success: true } pn)
            return new Intent(IntentKind.OpenPanel) { Panel = PanelId(pn.Groups["p"].Value) };

        if (Rx.Settle().IsMatch(n)) return new Intent(IntentKind.ColonySettle);

        if (Rx.Terraform().Match(n) is { Success: true } tf)
            return WithBody(view, tf.Groups["b"].Value,
                new Intent(IntentKind.ColonyTerraform));

        // "Turn off colony trade." used to land on the help page — the assistant was unable to hit its own switch.
        if (Rx.TradeToggle().Match(n) is { Success: true } tg)
            return new Intent(IntentKind.ColonyTrade)
            {
                On = tg.Groups["on"].Value is "on" or "start" or "enable" or "resume",
            };

        if (Rx.Recruit().Match(n) is { Success: true } rc)
            return new Intent(IntentKind.Recruit)
            {
                Quantity = rc.Groups["n"].Success ? TextNorm.Number(rc.Groups["n"].Value) : null,
            };

        if (Rx.Collect().Match(n) is { Success: true } collect)
            return Goods(view, collect.Groups["rest"].Value, IntentKind.ColonyCollect, null);

        if (Rx.SupplyInto().Match(n) is { Success: true } si)
            return Goods(view, si.Groups["rest"].Value, IntentKind.ColonySupply, view.Hold);

        // Bare "supply X" is treated as intake — the colony is the only body anyone stocks.
        if (Rx.Supply().Match(n) is { Success: true } sp)
        {
            // Words meaning the colony itself become an empty body, so WithBody leaves the intent
            // unchanged.
            var intent = WithBody(view,
                sp.Groups["b"].Value is "colony" or "my colony" or "the colony" or "here"
                    ? "" : sp.Groups["b"].Value,
                new Intent(IntentKind.ColonySupply));
            // A failed body lookup, whether choices or unmatched, is returned as is.
            if (intent.Kind != IntentKind.ColonySupply) return intent;
            string rest = sp.Groups["rest"].Value;
            // "supply the colony" names no goods, so keep every line aboard. It used to
            // die as a bare question, so saying exactly what was meant did nothing.
            if (rest.Length != 0)
                return Goods(view, rest, IntentKind.ColonySupply, view.Hold) with { Body = intent.Body };
            return intent with { All = true };
        }

        // Layouts is the player's official name for a hull's saved module arrangements.
        Match ld = Rx.Layout().Match(n);
        // The assignment inside the condition runs only when the first pattern fails. So ld always
        // holds whichever pattern matched, and its groups are read from that one.
        if (ld.Success || (ld = Rx.LayoutAfter().Match(n)).Success)
        {
            string typed = ld.Groups["x"].Value;
            // A numeric slot is passed through without checking it against view.Layouts.
            if (int.TryParse(typed, out int slot)) return new Intent(IntentKind.LoadLayout) { Slot = slot };
            return Pick(NameIndex.Resolve(typed, view.Layouts.Select(
                l => new NameEntry(l.Id, l.Name, []))),
                e => new Intent(IntentKind.LoadLayout) { Slot = int.Parse(e.Id) }, typed);
        }

        if (Rx.Fit().Match(n) is { Success: true } ft)
        {
            NameMatch mod = NameIndex.Resolve(ft.Groups["mod"].Value,
                view.Modules.Select(m => new NameEntry(m.Id, m.Name, [])));
            // Pick calls its builder only for a unique match, so the Nothing builder never runs. A
            // non-unique module yields choices or an unmatched reply.
            if (!mod.Unique) return Pick(mod, _ => Intent.Nothing, ft.Groups["mod"].Value);
            string socket = "";
            if (ft.Groups["sock"].Success)
            {
                NameMatch sock = NameIndex.Resolve(ft.Groups["sock"].Value,
                    view.Sockets.Select(k => new NameEntry(k.Id, k.Name, [k.Id.Replace('_', ' ')])));
                if (!sock.Unique) return Pick(sock, _ => Intent.Nothing, ft.Groups["sock"].Value);
                socket = sock.One.Id;
            }
            // Socket stays empty when the player named none.
            return new Intent(IntentKind.Fit) { Item = mod.One.Id, Socket = socket };
        }

        // No amount means fill the tank (All). An amount is a partial refuel and leaves All false.
        if (Rx.Refuel().Match(n) is { Success: true } rf)
            return new Intent(IntentKind.Refuel)
            {
                Quantity = rf.Groups["n"].Success ? TextNorm.Number(rf.Groups["n"].Value) : null,
                All = !rf.Groups["n"].Success,
            };

        // On records whether scrap was named.
        if (Rx.Repair().Match(n) is { Success: true } rp)
            return new Intent(IntentKind.Repair) { On = rp.Groups["scrap"].Success };

        if (Rx.StopAttack().IsMatch(n)) return new Intent(IntentKind.StopAttack) { Body = view.DockedBodyId };

        if (Rx.Claim().Match(n) is { Success: true } cl)
            return HoldingIntent(view, cl.Groups["b"].Value, IntentKind.Claim);

        if (Rx.Attack().Match(n) is { Success: true } at)
        {
            var intent = HoldingIntent(view, at.Groups["b"].Value, IntentKind.AttackHolding);
            // HoldingIntent's refusal (#09 D.3: a holding is never a ship) reads as the plain
            // no-target sentence for a siege — refuse in attack language instead.
            return intent.Kind is IntentKind.AttackHolding or IntentKind.Refuse or IntentKind.None
                ? intent : Intent.Refused(AssistantRefusal.Combat);
        }

        Match rl = Rx.Recall().Match(n);
        // This uses the same short-circuit as the layout match: rl ends up holding the pattern
        // that matched.
        if (rl.Success || (rl = Rx.RecallAfter().Match(n)).Success)
            return FleetIntent(view, rl.Groups["ship"].Value,
                s => new Intent(IntentKind.Recall) { Fleet = s.FleetId }, allowEscortGroup: true);

        Match rk = Rx.Risk().Match(n);
        // This uses the same short-circuit: rk holds whichever risk pattern matched.
        if (rk.Success || (rk = Rx.RiskAfter().Match(n)).Success)
        {
            var m = rk;
            AllowedRiskCode? code = RiskCode(m.Groups["risk"].Value);
            // An unknown risk word is reported before any ship lookup.
            if (code is null) return new Intent(IntentKind.None) { Unmatched = m.Groups["risk"].Value };
            // KeepJob with the ship's current job means only the risk changes.
            return FleetIntent(view, m.Groups["ship"].Value,
                s => new Intent(IntentKind.FleetJob)
                {
                    Fleet = s.FleetId, Job = s.Order.Job, Risk = code, KeepJob = true,
                });
        }

        Match jb = Rx.Job().Match(n);
        if (jb.Success || (jb = Rx.JobAfter().Match(n)).Success)
        {
            return JobIntent(view, jb);
        }

        if (Rx.Jump().Match(n) is { Success: true } jp)
            return Pick(Systems(view, jp.Groups["sys"].Value),
                e => new Intent(IntentKind.Jump) { System = uint.Parse(e.Id) }, jp.Groups["sys"].Value);

        if (Rx.Buy().Match(n) is { Success: true } by)
        {
            var intent = Goods(view, by.Groups["rest"].Value, IntentKind.Buy, null);
            // The limit is set only when the price text parses as a number.
            if (by.Groups["price"].Success && TextNorm.Number(by.Groups["price"].Value) is { } limit)
                intent = intent with { Limit = limit };
            return intent;
        }

        if (Rx.Sell().Match(n) is { Success: true } sl)
            return Goods(view, sl.Groups["rest"].Value, IntentKind.Sell, view.Hold);

        if (Rx.Craft().Match(n) is { Success: true } cf)
        {
            // Craft ignores the all flag and uses only the count and the recipe name.
            var (qty, _, typed) = Amount(cf.Groups["rest"].Value);
            return Pick(NameIndex.Resolve(typed, view.Recipes.Select(
                r => new NameEntry(r.Id, r.Name, [RecipeAlias(r.Id)]))),
                e => new Intent(IntentKind.Craft) { Item = e.Id, Quantity = qty }, typed);
        }

        // Messaging is refused plainly but keeps moving (#09 C.1.6).
        if (Rx.Messaging().IsMatch(n)) return Intent.Refused(AssistantRefusal.Messaging);

        // Unmatched carries the cleaned text, not the folded one.
        return new Intent(IntentKind.None) { Unmatched = t };
    }

    /// <summary>A question that names one of the player's ships answers with that ship's own
    /// status record; any other question gets the ordinary help answer (#09 A.6, Milestone 3.4).</summary>
    private static Intent HelpOrStatus(string raw, string t, AssistantView view)
    {
        // t here is the folded text. raw is kept only to echo back in the help intent.
        if (Rx.Status().IsMatch(t) && view.Fleet.Count > 0)
        {
            // Empty names are skipped because every string contains the empty string, which would
            // make every question name that ship.
            var named = view.Fleet.Where(s => s.Name.Length > 0
                && t.Contains(TextNorm.Fold(s.Name), StringComparison.Ordinal)).ToList();
            // Role words answer for the ships of that role (#09: "what are my miners doing").
            if (named.Count == 0)
            {
                // These are plain substring tests, so "miners" hits "miner". When several role
                // words appear, the first one in this order wins.
                FleetJobCode? job = t.Contains("miner") ? FleetJobCode.Mine
                    : t.Contains("hauler") ? FleetJobCode.Haul
                    : t.Contains("scout") ? FleetJobCode.Scout
                    : t.Contains("escort") ? FleetJobCode.Escort
                    : t.Contains("guard") ? FleetJobCode.Guard
                    : null;
                // No role word makes every ship a candidate. A role nobody holds leaves the list
                // empty, and the question falls through to help.
                named = view.Fleet.Where(s => job is null || s.Order.Job == job).ToList();
                if (named.Count > 1)
                {
                    var busy = named.Where(s => s.Status is FleetStatusCode.Attacking
                        or FleetStatusCode.Retreating).ToList();
                    // Several candidates narrow to those attacking or retreating. If none are, the
                    // first ship in fleet order answers, and only named[0] is reported either way.
                    named = busy.Count > 0 ? busy : [named[0]];
                }
            }
            if (named.Count >= 1) return new Intent(IntentKind.Status) { Fleet = named[0].FleetId };
        }
        return new Intent(IntentKind.Help) { Question = raw };
    }

    private static Intent JobIntent(AssistantView view, Match m)
    {
        // Anything else the job pattern allows (stay, hold, wait) means stay put.
        FleetJobCode job = m.Groups["job"].Value switch
        {
            "mine" or "mining" => FleetJobCode.Mine,
            "guard" or "guarding" or "protect" => FleetJobCode.Guard,
            "scout" or "scouting" or "explore" => FleetJobCode.Scout,
            _ => FleetJobCode.Stay, // stay / hold / wait
        };
        string where = m.Groups["where"].Value;
        return FleetIntent(view, m.Groups["ship"].Value, s =>
        {
            var intent = new Intent(IntentKind.FleetJob) { Fleet = s.FleetId, Job = job };
            // No place, "here" or "this system" keeps the ship in the player's current system.
            if (where.Length == 0 || where is "here" or "this system")
                return intent with { System = view.SystemId };
            // A named place is resolved the way Jump does, body first since a body is what a
            // ship works.
            NameMatch body = NameIndex.Resolve(where,
                view.Bodies.Select(b => new NameEntry(b.Id.ToString(), b.Name, [])));
            // A body is taken to lie in the current system, so System stays the player's own.
            if (body.Unique) return intent with { System = view.SystemId, Body = uint.Parse(body.One.Id) };
            NameMatch sys = Systems(view, where);
            if (!sys.Unique)
                return Pick(sys.None ? body : sys, _ => Intent.Nothing, where);
            return intent with { System = uint.Parse(sys.One.Id) };
        });
    }

    private static Intent FleetIntent(AssistantView view, string typed,
        Func<FleetShipInfo, Intent> make, bool allowEscortGroup = false)
    {
        // The blocker separates "you have no ships" from a name that missed.
        if (view.Fleet.Count == 0) return new Intent(IntentKind.None) { Unmatched = typed, Blocker = "no_fleet" };
        string[] words = TextNorm.Tokens(typed).Select(TextNorm.Stem).ToArray();
        bool pluralAll = words.Contains("all") || words.Contains("every") || words.Contains("everyone");
        // Each ship also answers to its job word, its hull and "ship", so "the miner" resolves
        // without a name.
        var entries = view.Fleet.Select(s => new NameEntry(
            s.FleetId.ToString(), s.Name, [JobWord(s.Order.Job), s.Hull, "ship"]));
        // && binds tighter than ||, so the filler words (all, every, everyone, ship, ships) are
        // dropped only when more than one word was typed. "all ships" joins to "" and takes the
        // whole fleet, while a lone "ship" is kept and also takes the whole fleet below.
        string join = string.Join(' ', words.Where(w => w != "all" && w != "every"
            && w != "everyone" && w != "ship" && w != "ships" || words.Length == 1));
        // An empty join, or a bare ship, fleet or everyone, makes every ship a candidate instead
        // of running a name lookup.
        NameMatch m = join is "" or "ship" or "fleet" or "everyone"
            ? new NameMatch(view.Fleet.Select(s =>
                new NameEntry(s.FleetId.ToString(), s.Name, [])).ToList())
            : NameIndex.Resolve(join, entries);
        // Three conditions together collapse into one recall of all escorts (Fleet 0): several
        // equally good matches, a plural word, and every match escorting. Only the recall path
        // passes allowEscortGroup, so the fixed Recall kind here never overrides another command.
        if (m.Best.Count > 1 && allowEscortGroup && pluralAll
            && m.Best.Select(e => view.Fleet.First(s => s.FleetId.ToString() == e.Id))
                .All(s => s.Order.Job == FleetJobCode.Escort))
            return new Intent(IntentKind.Recall) { Fleet = 0, All = true };
        // Every entry came from view.Fleet, so First always finds the ship as long as fleet ids
        // are distinct.
        return Pick(m, e => make(view.Fleet.First(s => s.FleetId.ToString() == e.Id)), typed);
    }

    private static string JobWord(FleetJobCode job) => job switch
    {
        FleetJobCode.Mine => "miner",
        FleetJobCode.Haul => "hauler",
        FleetJobCode.Guard => "guard",
        FleetJobCode.Scout => "scout",
        FleetJobCode.Escort => "escort",
        _ => "ship",
    };

    private static Intent HoldingIntent(AssistantView view, string typed, IntentKind kind)
    {
        // These deictic words pick the docked body, or the only holdable body in view. Otherwise
        // they are looked up as a name like any other text.
        if (typed is "this planet" or "this moon" or "it" or "here" or "this world" or "the planet")
        {
            if (view.DockedBodyId != 0) return new Intent(kind) { Body = view.DockedBodyId };
            var holdable = view.Bodies.Where(b => b.Holdable).ToList();
            if (holdable.Count == 1) return new Intent(kind) { Body = holdable[0].Id };
        }
        NameMatch m = NameIndex.Resolve(typed, view.Bodies.Where(b => b.Holdable)
            .Select(b => new NameEntry(b.Id.ToString(), b.Name, [])));
        if (m.None && kind == IntentKind.AttackHolding)
        {
            // A named player raid is a combat refusal even while docked at their own colony (#09 D.3:
            // a holding is never a ship) — bare ship talk defers to the world check instead.
            if (Guard.NamesOtherPlayer(typed, view) || Rx.ShipWords().IsMatch(typed))
                return Intent.Refused(AssistantRefusal.Combat);
            // The holding Pick says "I do not know X here" for whatever the player typed; a bare
            // attack the model asked about says exactly what the rule parser said (#09 A.6).
            return new Intent(IntentKind.None) { Unmatched = typed };
        }
        return Pick(m, e => new Intent(kind) { Body = uint.Parse(e.Id) }, typed);
    }

    /// <summary>A named destination resolved to its body; an ambiguous body is asked back,
    /// never quietly landed on the first of twenty with the same name
    /// (#09 A.6 ambiguity rule).</summary>
    private static Intent WithBody(AssistantView view, string typed, Intent intent)
    {
        // An empty body phrase leaves the intent as given.
        if (typed.Length == 0) return intent;
        return Pick(NameIndex.Resolve(typed,
            view.Bodies.Select(b => new NameEntry(b.Id.ToString(), b.Name, []))),
            e => intent with { Body = uint.Parse(e.Id) }, typed);
    }

    private static Intent Goods(AssistantView view, string phrase, IntentKind kind,
        IReadOnlyList<CargoLine>? among)
    {
        (double? qty, bool all, string rest) = Amount(phrase);
        // Trailing phrases are removed after the amount, so "10 iron here" gives 10 and "iron".
        rest = Rx.Trailing().Replace(rest, "").Trim();

        // Sell and supply look only at hold lines above zero tonnes. Buy uses the market's list
        // when it has one, and everything else uses the full item catalogue.
        List<NameEntry> catalogue = among is not null
            ? [.. among.Where(h => h.Tonnes > 0).Select(h => new NameEntry(h.Commodity,
                view.ItemName(h.Commodity), [Group(h.Commodity)]))]
            : kind == IntentKind.Buy && view.Market.Count > 0
                ? [.. view.Market.Select(l => new NameEntry(l.Commodity,
                    view.ItemName(l.Commodity), [Group(l.Commodity)]))]
                : [.. view.Items.Select(i => new NameEntry(i.Id, i.Name, [Group(i.Id)]))];

        // "Reinforce the colony with whatever's in the hold" — supply is intake, so no named
        // commodity means every expendable line aboard (design #09 hand assistant).
        if (rest is "everything" or "it" or "cargo" or "goods" or "stuff" or "my cargo"
            or "the hold" or "the cargo" or "hold" or "my hold" or "it all" or "")
        {
            // Nothing unnamed means "all of it", and a named good beats that "all" everywhere else — but
            // not here: "supply the colony with all of it" over a mixed hold must not be refused as
            // a choice between its lines.
            if (kind == IntentKind.Buy) return new Intent(IntentKind.None) { Unmatched = phrase };
            // Supplying from the hold with no good named takes every line at once, even from a
            // mixed hold, instead of asking which.
            if (kind == IntentKind.ColonySupply && among is not null) return new Intent(kind) { All = true };
            // A single line aboard is named outright. Several lines become choices, and none sets
            // the empty_hold blocker.
            return catalogue.Count switch
            {
                1 => new Intent(kind) { Item = catalogue[0].Id, All = true },
                _ => new Intent(kind) { All = true,
                    Choices = [.. catalogue.Select(e => e.Name)],
                    Blocker = catalogue.Count == 0 ? "empty_hold" : "" },
            };
        }

        NameMatch m = NameIndex.Resolve(rest, catalogue);
        // Buy falls back to the full catalogue when the market list has no match.
        if (m.None && among is null && kind == IntentKind.Buy)
            // The market page lists what the market sells; buying outside that list is allowed.
            m = NameIndex.Resolve(rest, view.Items.Select(i => new NameEntry(i.Id, i.Name, [Group(i.Id)])));
        // Selling or supplying "all" of an ambiguous name keeps All and lists the candidates
        // rather than picking one.
        if (m.Best.Count > 1 && all && kind is IntentKind.Sell or IntentKind.ColonySupply)
            return new Intent(kind) { All = true, Choices = [.. m.Best.Select(e => e.Name)] };
        return Pick(m, e => new Intent(kind) { Item = e.Id, Quantity = qty, All = all }, rest);
    }

    private static string RecipeAlias(string id)
    {
        // IndexOf returns -1 when there is no dot, so the +1 keeps the whole id. For example,
        // "good.hull_plate_s" becomes "hull plate".
        string tail = id[(id.IndexOf('.') + 1)..].Replace('_', ' ');
        // Nobody types recipe names, so alias the id's tail, dropping a trailing plural " s".
        return tail.EndsWith(" s", StringComparison.Ordinal) ? tail[..^2] : tail;
    }

    /// <summary>Namespace prefix of a catalogue id: "mat" is how players say "material".</summary>
    private static string Group(string id) => id.IndexOf('.') switch
    {
        > 0 and int d => id[..d] switch { "mat" => "material", "good" => "goods", var p => p },
        _ => "",
    };

    /// <summary>Strips a quantity out of a phrase anywhere: leading, trailing or middle ("50 Metal
    /// Alloys", "some alloys 10", "10x iron"), plus all/every/max. "a"/"an" count as 1 only leading.</summary>
    private static (double? Qty, bool All, string Remainder) Amount(string phrase)
    {
        var words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        double? qty = null;
        bool all = false;
        for (int i = 0; i < words.Count; i++)
        {
            string w = words[i];
            if (w is "all" or "everything" or "max" or "maximum" or "full")
                { all = true; words.RemoveAt(i--); continue; }
            if (qty is null && w.Length > 1 && w[0] == 'x' && TextNorm.Number(w[1..]) is { } xv)
                { qty = xv; words.RemoveAt(i--); continue; }
            if (qty is null && w.Length > 1 && w[^1] == 'x' && TextNorm.Number(w[..^1]) is { } xt)
                { qty = xt; words.RemoveAt(i--); continue; }
            // A bare number counts only as the first word, the last word, or the word right after
            // a separate "x". So "x 10 iron" gives 10 and "iron", while "iron 10 ore" leaves the
            // 10 in the name. Only the first quantity found is taken.
            if (qty is null && (i == 0 || i == words.Count - 1 || words[i - 1] == "x")
                && w is not ("a" or "an") && TextNorm.Number(w) is { } tonnes)
                { qty = tonnes; words.RemoveAt(i--); continue; }
            // Earlier removals shift the list, so i == 0 means the first word still left. In "all
            // a crate" the "a" counts as 1.
            if (qty is null && i == 0 && w is "a" or "an") { qty = 1; words.RemoveAt(i--); }
        }
        // Filler goes only after the loop, so a lone "x" is still in place when the number after
        // it is read.
        words.RemoveAll(w => w is "of" or "my" or "the" or "tonnes" or "tonne" or "units" or "batch"
            or "times" or "tons" or "runs" or "some" or "batches" or "t" or "x");
        return (qty, all, string.Join(' ', words));
    }

    private static NameMatch Systems(AssistantView view, string typed)
    {
        // One trailing phrase is dropped, then a 7-character " system" suffix, so "vega system"
        // resolves as "vega".
        typed = Rx.Trailing().Replace(typed, "").Trim();
        if (typed.EndsWith(" system", StringComparison.Ordinal)) typed = typed[..^7];
        return NameIndex.Resolve(typed, view.KnownSystems.Select(
            s => new NameEntry(s.Id, s.Name, [])));
    }

    /// <summary>
    /// A unique match builds the intent. Several candidates ask back with at most four names, and
    /// no match echoes the typed text as unmatched.
    /// </summary>
    private static Intent Pick(NameMatch m, Func<NameEntry, Intent> make, string typed = "") =>
        m.Unique ? make(m.One)
        : !m.None ? new Intent(IntentKind.None) { Choices = [.. m.Best.Take(4).Select(e => e.Name)], Unmatched = typed }
        : new Intent(IntentKind.None) { Unmatched = typed };

    private static AllowedRiskCode? RiskCode(string s) => s switch
    {
        "safe" or "safe only" or "safe space" or "safe space only" => AllowedRiskCode.SafeOnly,
        "allied" or "allied space" or "allied only" => AllowedRiskCode.AlliedSpace,
        "hostile" or "hostile permitted" or "any" or "anywhere" or "hostile space" => AllowedRiskCode.HostilePermitted,
        _ => null,
    };

    private static string PanelId(string p) => p switch
    {
        "galaxy map" or "star map" or "galaxy" => "galaxy",
        "sector map" or "system map" or "map" => "map",
        "my ships" or "fleet" or "ships" => "fleet",
        "skill tree" or "skills" or "skill" => "skills",
        "you screen" or "ledger" or "character" or "profile" => "you",
        "market" or "trade" => "market",
        "crafting" or "workshop" => "crafting",
        "fitting" or "loadout" => "fitting",
        _ => "territory",
    };

    /// <summary>Precompiled rule patterns.</summary>
    private static partial class Rx
    {
        [GeneratedRegex(@"\b(?:tutorial|tutorials|lesson menu|lessons|basics tour)\b")]
        public static partial Regex Tutorial();

        [GeneratedRegex(@"\b(?:translate|translation|decipher|decode|what (?:does|did) (?:it|this|that|the (?:hail|message|transmission|signal|text|alien)) (?:say|mean)|read (?:it|this|the (?:hail|message|transmission)) (?:to|for) me)\b")]
        public static partial Regex Translate();
        [GeneratedRegex(@"^(?:how|what|whats|why|where|when|who|which|can i|can you|is there|is it|are there|do i|does|explain|help|tell me about|whats)\b")]
        public static partial Regex Question();

        [GeneratedRegex(@"^(?:how (?:do|can) i (?:get|go|fly|travel) to|whats the (?:route|way) to|route to|plot a (?:route|course) to)\s+(?<sys>.+)$")]
        public static partial Regex HowToGet();

        [GeneratedRegex(@"\b(?:why|what)\b.*\b(?:wait|waiting|waits|stopped|stop|stuck|idle|doing|not working|not mining|sitting)\b")]
        public static partial Regex Status();

        [GeneratedRegex(@"\b(?:shoot|fire at|fire on|open fire|kill|aim at|blow up|ram)\b")]
        public static partial Regex Combat();

        // A named ship/pirate is a raid outright (#09 D.3); NPC names like "Blue Shark" still defer
        // to the world check.
        [GeneratedRegex(@"\b(?:ship|ships|target|him|her|them|pirate|pirates|player|pilot|that guy|enemy|npc)\b")]
        public static partial Regex ShipWords();

        // Messaging verbs (say/message/tell/whisper text to a named player). Routed ahead of the
        // generic fallback so the reply is materially different from a game question answer (#09 C.1.6).
        [GeneratedRegex(@"^(?:say|tell|message|msg|whisper|mail|reply|chat|post|announce|broadcast|dm|write)\b")]
        public static partial Regex Messaging();

        [GeneratedRegex(@"^(?:open|show|display|toggle|bring up|view|go to)\s+(?:me\s+)?(?:the\s+|my\s+)?(?<p>galaxy map|star map|galaxy|sector map|system map|map|fleet|ships|my ships|skills|skill tree|skill|character|you screen|profile|ledger|market|trade|crafting|workshop|fitting|loadout|territory|holdings|holding)(?:\s+(?:panel|screen|card|window|menu))?$")]
        public static partial Regex Panel();
        [GeneratedRegex(@"\b(?:settle|land|drop off|unload)\s+(?:the\s+|my\s+|all\s+|all the\s+|all my\s+)?(?:colonists|colonist pods|colonist|pods|settlers)\b")]
        public static partial Regex Settle();

        [GeneratedRegex(@"^(?:start|begin)\s+(?:the\s+)?terraform(?:ing)?(?:\s+(?:on\s+)?(?<b>.+))?$|^terraform\s+(?<b>.+)$")]
        public static partial Regex Terraform();

        [GeneratedRegex(@"^(?:turn|switch|set)\s+(?:the\s+)?(?:colony\s+)?trade\s+(?<on>on|off)\b|^(?<on>start|stop|enable|disable|resume|pause)\s+(?:the\s+)?(?:colony\s+)?trad(?:e|ing)\b|^(?:colony\s+)?trade\s+(?<on>on|off)$")]
        public static partial Regex TradeToggle();

        [GeneratedRegex(@"^(?:recruit|hire|buy|load|take on)\s+(?<n>\d+|a|an|one|two|three|four|five|six)?\s*(?:pods? of\s+)?(?:colonists?|colonist pods?|settlers)\b")]
        public static partial Regex Recruit();

        [GeneratedRegex(@"^(?:collect|take|withdraw|pick up|load|get)\s+(?<rest>.+?)\s+(?:from|out of)\s+(?:the\s+|my\s+)?(?:colony|colony stores|stores|colony storage)$")]
        public static partial Regex Collect();

        [GeneratedRegex(@"^(?:deliver|unload|put|move|deposit|drop off|transfer)\s+(?<rest>.+?)\s+(?:in|into|to|at)\s+(?:the\s+|my\s+)?(?:colony|colony stores|stores|colony storage)$")]
        public static partial Regex SupplyInto();

        [GeneratedRegex(@"^(?:supply|stock|resupply|restock)\s+(?:the\s+)?(?<b>.+?)(?:\s+with\s+(?<rest>.+))?$")]
        public static partial Regex Supply();

        [GeneratedRegex(@"^(?:load|use|apply|switch to|equip|swap to)\s+(?:the\s+|my\s+)?(?:layout|loadout|saved layout|saved fit)\s+(?<x>.+)$")]
        public static partial Regex Layout();
        [GeneratedRegex(@"^(?:load|use|apply|switch to|swap to)\s+(?:the\s+|my\s+)?(?<x>.+?)\s+(?:layout|loadout)$")]
        public static partial Regex LayoutAfter();

        [GeneratedRegex(@"^(?:fit|install|mount|equip|put on)\s+(?:a\s+|an\s+|the\s+|my\s+)?(?<mod>.+?)(?:\s+(?:in|on|to|into|onto|at)\s+(?:the\s+|my\s+)?(?<sock>.+?)(?:\s+(?:socket|slot|mount))?)?$")]
        public static partial Regex Fit();

        [GeneratedRegex(@"^(?:refuel|fill up|top up|tank up|buy fuel|get fuel)(?:\s+(?:with\s+)?(?<n>\d+(?:\.\d+)?)(?:\s+(?:units|fuel|units of fuel))?)?(?:\s+(?:my\s+|the\s+)?(?:ship|tank|fuel))?$")]
        public static partial Regex Refuel();

        [GeneratedRegex(@"^(?:repair|fix)(?:\s+(?:my\s+|the\s+)?(?:ship|hull|armour|armor|damage|everything|it))?(?:\s+(?:with|using)\s+(?:the\s+|my\s+)?(?<scrap>scrap|repair scrap))?$")]
        public static partial Regex Repair();

        [GeneratedRegex(@"^(?:stop|cancel|call off|end|abort)\s+(?:the\s+|my\s+)?(?:attack|siege)\b")]
        public static partial Regex StopAttack();

        [GeneratedRegex(@"^claim\s+(?:the\s+)?(?:planet\s+|moon\s+|world\s+)?(?<b>.+)$")]
        public static partial Regex Claim();

        [GeneratedRegex(@"^(?:attack|siege|besiege|declare (?:an\s+)?attack on|start (?:a\s+)?siege (?:on|of))\s+(?:the\s+)?(?:garrison\s+(?:at|of|on)\s+)?(?:planet\s+|moon\s+)?(?<b>.+)$")]
        public static partial Regex Attack();

        [GeneratedRegex(@"^(?:recall|call back|bring back|bring home|send home|order home)\s+(?<ship>.+?)(?:\s+(?:home|back))?$")]
        public static partial Regex Recall();

        [GeneratedRegex(@"^(?<ship>.+?)\s+(?:come home|return home|return to base|go home|rtb)$")]
        public static partial Regex RecallAfter();

        [GeneratedRegex(@"^set\s+(?<ship>.+?)\s+(?:allowed\s+)?risk\s+(?:to\s+)?(?<risk>.+)$")]
        public static partial Regex Risk();
        [GeneratedRegex(@"^(?<ship>.+?)\s+(?:allowed\s+)?risk\s+(?:to\s+)?(?<risk>safe only|safe|allied space|allied|hostile permitted|hostile)$")]
        public static partial Regex RiskAfter();

        [GeneratedRegex(@"^(?:send|order|tell|have|set|put|assign|get)\s+(?<ship>.+?)\s+(?:to\s+)?(?<job>mine|mining|guard|guarding|protect|stay|hold|wait|scout|scouting|explore)(?:\s+(?:(?:at|in|on|near|around|over)\s+)?(?:the\s+)?(?<where>.+))?$")]
        public static partial Regex Job();
        [GeneratedRegex(@"^(?<ship>.+?)\s+(?<job>mine|guard|stay|hold|scout)\s+(?:at|in|on|near|over)\s+(?:the\s+)?(?<where>.+)$")]
        public static partial Regex JobAfter();

        [GeneratedRegex(@"^(?:jump|go|fly|travel|warp|head|navigate|set (?:a\s+)?course|take me|plot (?:a\s+)?(?:route|course))\s+(?:back\s+)?(?:to|for|towards?)?\s*(?<sys>.+)$")]
        public static partial Regex Jump();

        [GeneratedRegex(@"^(?:please\s+)?(?:buy|purchase|get me|order|grab)\s+(?<rest>.+?)(?:\s+(?:for|at|under|below|max|up to|no more than)\s+(?<price>\d+(?:\.\d+)?)(?:\s*(?:cr|credits))?(?:\s+(?:each|a tonne|per tonne|per t|a ton|per ton))?)?$")]
        public static partial Regex Buy();

        [GeneratedRegex(@"^(?:please\s+)?(?:sell|dump|offload)\s+(?<rest>.+)$")]
        public static partial Regex Sell();

        [GeneratedRegex(@"^(?:please\s+)?(?:craft|make|build|manufacture|produce|refine)\s+(?<rest>.+)$")]
        public static partial Regex Craft();

        [GeneratedRegex(@"\b(?:wheres|where is|where does|where will|when does|when will)\s+(?:my|the)\s+(?:escape\s+)?pod\b|^(?:my\s+|the\s+)?(?:escape\s+)?pod (?:status|eta)$|^(?:show|check)\s+(?:me\s+)?(?:my\s+|the\s+)?(?:escape\s+)?pod(?:\s+status)?$")]
        public static partial Regex PodStatus();
        [GeneratedRegex(@"^(?:please\s+)?(?:emergency\s+)?(?:return home|go home|take me home|send me home|return to (?:my\s+)?origin|emergency return(?: home)?)$")]
        public static partial Regex ReturnHome();
        [GeneratedRegex(@"^(?:please\s+)?(?:insure|buy insurance|get insurance|turn on insurance|turn insurance on|keep (?:this\s+|my\s+)?(?:ship\s+)?insured)(?:\s+(?:for|on))?(?:\s+(?:this|my|the)\s+(?:ship|hull|boat))?$")]
        public static partial Regex Insure();
        [GeneratedRegex(@"^(?:please\s+)?(?:pay|clear|settle|pay off)\s+(?:off\s+)?(?:my\s+|the\s+|a\s+)?(?:fines?|bounty|wanted status)(?:\s+(?:with|to|for)\s+(?:the\s+)?\S+(?:\s+\S+)?)?$")]
        public static partial Regex PayFine();
        // Cancel an open order — a one-shot buy order vs a standing supply/keep-stocked order is a
        // different effect (#09 items and exchange orders).
        [GeneratedRegex(@"^(?:please\s+)?(?:cancel|withdraw|pull|remove|delete|close|stop)\s+(?:my\s+|the\s+)?(?<item>.+?\s+)??(?<kind>buy order|purchase order|order|supply order|keep stocked order|keep stocked)s?$")]
        public static partial Regex CancelOrder();
        /// <summary>
        /// The pattern is anchored to the end, so one call strips only one trailing phrase: "iron
        /// here please" becomes "iron here".
        /// </summary>
        [GeneratedRegex(@"\s+(?:here|now|please|from the market|from market|at the market|on the market|to the market|for me|for credits)$")]
        public static partial Regex Trailing();
    }
}
