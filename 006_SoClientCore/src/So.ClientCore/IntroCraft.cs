using System.Collections.Generic;
using System.Linq;
using So.Contracts;
using So.Sim.Crafting;
using So.Sim.Logistics;

namespace So.ClientCore;

/// <summary>
/// The reachable preparation chain for the tutorial's crafted object:
/// every starter refinery recipe that yields one of the module's
/// inputs — dependency-first, then the module itself.
/// </summary>
public static class IntroCraft
{
    /// <summary>Dependency-first recipe chain for the selected intro craft.</summary>
    public static IReadOnlyList<RecipeDef> Chain(CraftingCatalog? catalog = null,
        string recipe = "craft.cargo_pod_s")
    {
        // A null catalog means the default one.
        catalog ??= CraftingCatalog.Default;
        var module = catalog.Recipe(recipe);
        // An unknown recipe gives an empty chain, and Line then falls back to its generic text.
        if (module == null) return [];
        var chain = new List<RecipeDef>();
        foreach (var (item, _) in module.Inputs)
        {
            // One level only: the first starter refining recipe for each input. An input with none
            // is skipped.
            var step = catalog.Recipes.FirstOrDefault(r =>
                CraftingCatalog.IsRefining(r) && r.Starter
                && r.Outputs.Any(o => o.Item == item));
            // A recipe that yields two of the inputs is listed once.
            if (step != null && !chain.Contains(step)) chain.Add(step);
        }
        chain.Add(module);
        return chain;
    }

    /// <summary>The craft recipes the tutorial accepts: the intro chain's
    /// craft choices for the default crate, otherwise just the recipe.</summary>
    public static IReadOnlyList<string> Choices(string recipe = "craft.cargo_pod_s") =>
        recipe == "craft.cargo_pod_s" ? IntroChain.CraftChoices : [recipe];

    /// <summary>Every recipe id the intro boards name: the selected chain for
    /// every craft choice, refining dependencies and modules.</summary>
    public static IReadOnlyList<string> Ids(string recipe = "craft.cargo_pod_s") =>
        Choices(recipe).SelectMany(m => Chain(null, m)).Select(r => r.Id).Distinct().ToArray();

    /// <summary>Reachable path hint for the tutorial objective line.</summary>
    public static string Line(string recipe = "craft.cargo_pod_s")
    {
        var chain = Chain(null, recipe);
        if (chain.Count == 0) return ClientText.T("refine ore and build one module in the Workshop");
        // The module, always last, is left out. Each step names only its first input and first
        // output; 2.5 shows as "2.5", 3 as "3".
        var steps = string.Join(" and ",
            chain.Take(chain.Count - 1).Select(r => ClientText.F("{0:0.#} t of {1} into {2}",
                r.Inputs[0].Qty, GameClient.ItemName(r.Inputs[0].Item),
                GameClient.ItemName(r.Outputs[0].Item))));
        // Every choice after the first becomes an alternative, and ids that do not resolve are
        // dropped. A single-entry list leaves this empty.
        string[] pick = Choices(recipe)
            .Skip(1)
            .Select(id => CraftingCatalog.Default.Recipe(id))
            .OfType<RecipeDef>()
            .Select(r => ClientText.Name(r.Name))
            .ToArray();
        string target = pick.Length == 0
            ? ClientText.Name(chain[^1].Name)
            : ClientText.F("{0} or a {1}", ClientText.Name(chain[^1].Name), string.Join(" or a ", pick));
        // With no refining steps, only the build is asked for.
        return steps.Length == 0
            ? ClientText.F("build a {0} in the Workshop", target)
            : ClientText.F("in the Workshop, refine {0}, then build a {1} (the recipes are at the top)", steps, target);
    }

    /// <summary>Recipe rows the standalone workshop places near the top:
    /// live intro Move progress only, otherwise none.</summary>
    public static IReadOnlyList<string> PinnedFor(IEnumerable<JobInfo> jobs)
    {
        // The first unfinished Move job that names an item decides, and that item is read as a
        // recipe id.
        var move = jobs.FirstOrDefault(j =>
            j.Kind == JobKindCode.Move && j.Item.Length > 0 && j.Progress < j.Quantity);
        return move == null ? [] : Ids(move.Item);
    }
}
