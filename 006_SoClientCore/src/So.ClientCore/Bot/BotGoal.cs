/*
 * A goal for a bot, held as a record: a kind, a target name, an amount and a label for where it
 * came from. Parse builds a goal from a JSON text, looks the kind up in a case-insensitive name
 * table and tags the result with the source "file". ToString gives the human wording used in
 * messages. Rejection checks a goal against the bot's skills and the module and hull catalogs, and
 * returns a reason only when the goal cannot be run.
 */
using System;
using System.Collections.Generic;
using So.Sim.Skills;

namespace So.ClientCore.Bot;

/// <summary>
/// What a bot will work towards next. A bot does one goal at a time and asks
/// its goal source again for the next one.
/// </summary>
public sealed record BotGoal(BotGoalKind Kind, string Target = "", long Amount = 0, string Source = "rules")
{
    /// <summary>
    /// Kind names in JSON are matched ignoring case, so "Train_Skill" also maps to TrainSkill.
    /// </summary>
    static readonly Dictionary<string, BotGoalKind> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["train_skill"] = BotGoalKind.TrainSkill,
        ["fit_module"] = BotGoalKind.FitModule,
        ["buy_hull"] = BotGoalKind.BuyHull,
        ["earn_credits"] = BotGoalKind.EarnCredits,
        ["visit_system"] = BotGoalKind.VisitSystem,
        ["try_feature"] = BotGoalKind.TryFeature,
        ["take_job"] = BotGoalKind.TakeJob,
        ["buy_module"] = BotGoalKind.BuyModule,
        ["sell_module"] = BotGoalKind.SellModule,
    };

    /// <summary>
    /// The default arm covers TakeJob and any other kind without its own wording. For SellModule an
    /// Amount of 0 means every one at hand.
    /// </summary>
    public override string ToString() => Kind switch
    {
        BotGoalKind.TrainSkill => $"train {Target} to {Amount}",
        BotGoalKind.FitModule  => $"buy and fit {Target}",
        BotGoalKind.BuyHull    => $"buy hull {Target}",
        BotGoalKind.EarnCredits=> $"earn {Amount:N0} credits",
        BotGoalKind.VisitSystem=> $"visit {Target}",
        BotGoalKind.TryFeature => $"try {Target}",
        BotGoalKind.BuyModule  => Amount > 1 ? $"buy {Amount} {Target}" : $"buy {Target}",
        BotGoalKind.SellModule => Amount > 0 ? $"sell {Amount} {Target}" : $"sell every {Target} at hand",
        _                      => $"take a {Target} job",
    };

    /// <returns>the goal, or null with <paramref name="error"/> saying why.</returns>
    public static BotGoal? Parse(string json, out string? error)
    {
        // Cleared first, so a goal that is returned always comes with a null error.
        error = null;
        try
        {
            // Only JsonException is caught below, and the document is disposed when this block
            // ends.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) { error = "not a JSON object"; return null; }

            // The kind must be present, must be a JSON string and must be a key in Names; an
            // unknown name fails the same way as a missing one.
            if (!root.TryGetProperty("kind", out var kind)
                || kind.ValueKind != System.Text.Json.JsonValueKind.String
                || !Names.TryGetValue(kind.GetString()!, out var k))
            { error = "unknown or missing kind"; return null; }

            // A missing or non-string target becomes an empty string, and surrounding spaces are
            // trimmed.
            var target = root.TryGetProperty("target", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String
                       ? t.GetString()!.Trim() : "";

            // With no amount the goal keeps 0. A value such as 2.5, or a number too large for a
            // long, is refused.
            long amount = 0;
            if (root.TryGetProperty("amount", out var a))
            {
                if (a.ValueKind != System.Text.Json.JsonValueKind.Number || !a.TryGetInt64(out amount))
                { error = "amount is not a whole number"; return null; }
            }

            // The target is cut to its first 128 characters.
            return new BotGoal(k, target.Length > 128 ? target[..128] : target, amount, "file");
        }
        catch (System.Text.Json.JsonException ex) { error = "bad JSON: " + ex.Message; return null; }
    }

    /// <summary>
    /// Why this goal cannot be run, or null if it can.
    /// </summary>
    public string? Rejection(SkillSet skills)
    {
        switch (Kind)
        {
            case BotGoalKind.TrainSkill:
                var s = skills.Catalog.Find(Target);
                if (s is null) return $"no skill {Target}";
                if (!s.Live) return $"{s.Name} cannot be learned yet";
                // A skill with MaxRank 5 refuses Amount 0 or 6 but accepts 1 to 5.
                if (Amount < 1 || Amount > s.MaxRank) return $"rank {Amount} is outside 1-{s.MaxRank}";
                // Refused when the current rank is already at or above the wanted one, since there
                // would be nothing left to train.
                if (skills.Rank(Target) >= Amount) return $"{s.Name} is already rank {skills.Rank(Target)}";
                return null;

            case BotGoalKind.FitModule:
                // The same store check with a count of 1 comes first for FitModule, BuyHull and
                // BuyModule, before any catalog lookup.
                if (ProgressRules.Forbidden(Target, 1)) return "store items are never bought";
                var m = Sim.Fitting.Modules.Find(Target);
                if (m is null) return $"no module {Target}";
                if (!ProgressRules.CanUse(m, skills)) return $"{m.Name} needs a skill not learned yet";
                return null;

            case BotGoalKind.BuyHull:
                if (ProgressRules.Forbidden(Target, 1)) return "store items are never bought";
                var h = Sim.Fitting.Hulls.Find(Target);
                if (h is null) return $"no hull {Target}";
                if (!Sim.Fleet.Shipyards.Buyable(h)) return $"{h.Name} is not sold at any yard";
                return null;

            case BotGoalKind.BuyModule:
                if (ProgressRules.Forbidden(Target, 1)) return "store items are never bought";
                var buy = Sim.Fitting.Modules.Find(Target);
                if (buy is null) return $"no module {Target}";
                if (buy.Unique is not null) return $"{buy.Name} is a unique: no maker sells it";
                // An Amount of 0 and an Amount of 1 both buy one, which matches ToString.
                return Amount is < 0 or > 10 ? "amount must be 0 to 10 (0 or 1: one)" : null;

            case BotGoalKind.SellModule:
                var sell = Sim.Fitting.Modules.Find(Target);
                if (sell is null) return $"no module {Target}";
                if (sell.Unique is not null) return $"{sell.Name} is a unique: it never changes hands in a sale";
                return Amount < 0 ? "amount must be 0 (every one at hand) or more" : null;

            case BotGoalKind.EarnCredits:
                // The accepted range is 1 to 1,000,000,000,000 credits.
                return Amount is < 1 or > 1_000_000_000_000 ? "amount must be 1 to a trillion credits" : null;

            // VisitSystem, TryFeature and TakeJob goals reach this arm.
            default:
                // The client has no doer for this yet; say so now rather than
                // standing still while the log insists the bot is working.
                return $"'{Kind}' goals are not driven by this build yet";
        }
    }
}
