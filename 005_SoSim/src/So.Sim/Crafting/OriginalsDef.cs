using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace So.Sim.Crafting;

/// <summary>One original's copy knowledge, fixed by the catalog: how many times the sheet lasts, how many
/// copies it yields, and the cost of making each copy.</summary>
/// <param name="Recipe">The recipe the original is of.</param>
/// <param name="Uses">The recipe runs a fresh original is good for.</param>
/// <param name="Copies">The copies a fresh sheet yields.</param>
/// <param name="CopySeconds">The duration of one base copy of this original, in seconds.</param>
/// <param name="CopyCredits">The price of one base copy of this original.</param>
/// <param name="CopyInputs">The inputs one copy spends, sorted by name. Each name is one the catalog knows,
/// and each amount is positive.</param>
/// <param name="Relic">Whether the original is a relic.</param>
public sealed record OriginalRow(
    string Recipe,
    int Uses,
    int Copies,
    double CopySeconds,
    long CopyCredits,
    IReadOnlyList<(string Input, double Amount)> CopyInputs,
    bool Relic);

/// <summary>The catalog's original sheets. An original is named
/// <c>bpo.&lt;recipe&gt;#&lt;uses&gt;.&lt;copies&gt;.&lt;wear&gt;</c>: the recipe the sheet is of, the runs it
/// is still good for, the copies left and the days of wear it carries. A copy is named
/// <c>bpc.&lt;recipe&gt;</c>.</summary>
public sealed record OriginalsDef
{
    public const string OriginalPrefix = "bpo.";
    public const string CopyPrefix = "bpc.";

    /// <summary>The days a sheet sits unused before it starts to wear.</summary>
    public int DecayAfterDays { get; init; } = 60;

    /// <summary>The wear at which the sheet is gone.</summary>
    public int DecayDays { get; init; } = 30;

    public IReadOnlyList<OriginalRow> Rows { get; init; } = [];

    /// <summary>
    /// This is filled only by From. Any other instance keeps it empty, so Row gives null for every
    /// recipe.
    /// </summary>
    private Dictionary<string, OriginalRow> _byRecipe = new(StringComparer.Ordinal);

    /// <summary>No original sheets.</summary>
    public static OriginalsDef Empty { get; } = new();

    internal static OriginalsDef From(
        Model m, IReadOnlyList<RecipeDef> recipes, Func<string, bool> known)
    {
        // A catalog without an originals section has no sheets.
        if (m is null) return Empty;
        var rows = new List<OriginalRow>();
        var byRecipe = new Dictionary<string, OriginalRow>(StringComparer.Ordinal);
        foreach (var x in m.Rows)
        {
            // The recipe must exist and be marked as an original's recipe.
            var recipe = recipes.FirstOrDefault(r => r.Id == x.Recipe);
            if (recipe is null || !recipe.Original)
                throw new FormatException($"Original {x.Recipe}: not an original's recipe.");
            if (x.Uses < 1 || x.Copies < 0 || x.CopySeconds <= 0 || x.CopyCredits < 0)
                throw new FormatException(
                    $"Original {x.Recipe}: bad uses, copies or copy cost.");
            // The name at its longest wear must still fit in an item name.
            if (OriginalId(recipe.Id, x.Uses, x.Copies, m.DecayDays).Length > 64)
                throw new FormatException($"Original {x.Recipe}: the id is too long.");
            var inputs = new List<(string Input, double Amount)>();
            // A row with no copy inputs gives an empty list.
            foreach (var (input, amount) in x.CopyIn ?? new())
            {
                if (amount <= 0 || !known(input))
                    throw new FormatException($"Original {x.Recipe}: bad copy input {input}.");
                inputs.Add((input, amount));
            }

            // Inputs are sorted by name, so any key order in the catalog reads into the same row.
            var row = new OriginalRow(recipe.Id, x.Uses, x.Copies, x.CopySeconds, x.CopyCredits,
                inputs.OrderBy(i => i.Input, StringComparer.Ordinal).ToList(), x.Relic);
            // A recipe may have only one original row.
            if (!byRecipe.TryAdd(row.Recipe, row)) throw new FormatException(
                $"Original {x.Recipe}: two rows.");
            rows.Add(row);
        }

        if (m.DecayAfterDays < 1 || m.DecayDays < 1)
            throw new FormatException("Originals: decay days must be positive.");
        return new OriginalsDef
        {
            DecayAfterDays = m.DecayAfterDays,
            DecayDays = m.DecayDays,
            Rows = rows,
            _byRecipe = byRecipe,
        };
    }

    public OriginalRow? Row(string recipe) => _byRecipe.GetValueOrDefault(recipe);

    /// <summary>The sheet of a fresh original: uses and copies at their full count, no wear.</summary>
    public string NewOriginal(string recipe)
    {
        var row = Row(recipe) ?? throw new ArgumentException($"No original for {recipe}.");
        return OriginalId(recipe, row.Uses, row.Copies, 0);
    }

    /// <summary>The item name of an original with the given state.</summary>
    public static string OriginalId(string recipe, int uses, int copies, int wear)
        => string.Create(CultureInfo.InvariantCulture, $"{OriginalPrefix}{recipe}#{uses}.{copies}.{wear}");

    /// <summary>The item name of a copy of the recipe's original.</summary>
    public static string CopyId(string recipe) => CopyPrefix + recipe;

    /// <summary>The sheet an item names, if it is any original sheet or copy. A copy reads as one use, no
    /// copies and no wear. A name that is not a well-formed sheet's name gives null.</summary>
    public OriginalPattern? Pattern(CraftingCatalog catalog, string item)
    {
        if (item.StartsWith(CopyPrefix, StringComparison.Ordinal))
        {
            var copy = Row(item[CopyPrefix.Length..]);
            return copy is null ? null : new OriginalPattern(copy, true, 1, 0, 0);
        }
        if (!item.StartsWith(OriginalPrefix, StringComparison.Ordinal)) return null;
        var hash = item.LastIndexOf('#');
        // The last '#' is taken, so a recipe id that holds a '#' still splits at the state suffix.
        // An unknown recipe gives null.
        if (hash < 0 || Row(item[OriginalPrefix.Length..hash]) is not { } row) return null;
        var t = item[(hash + 1)..].Split('.');
        // NumberStyles.None refuses signs, spaces and separators, so negative counts never parse,
        // and an overflowing number gives null. Only uses must be at least one; copies and wear
        // may be any non-negative value.
        return t.Length == 3
            && int.TryParse(t[0], NumberStyles.None, CultureInfo.InvariantCulture, out var uses)
            && int.TryParse(t[1], NumberStyles.None, CultureInfo.InvariantCulture, out var copies)
            && int.TryParse(t[2], NumberStyles.None, CultureInfo.InvariantCulture, out var wear)
            && uses >= 1 ? new OriginalPattern(row, false, uses, copies, wear) : null;
    }

    /// <summary>The sheet after the given runs of its recipe: that many uses fewer, the same copies and wear.
    /// Null once no uses are left.</summary>
    public static string? AfterUses(string recipe, OriginalPattern p, int runs)
        => p.Uses - runs > 0 ? OriginalId(recipe, p.Uses - runs, p.Copies, p.Wear) : null;

    /// <summary>The sheet after a copy run: that many fewer copies, the same uses and wear. The counter never
    /// goes below zero.</summary>
    public static string AfterCopies(string recipe, OriginalPattern p, int copies)
        => OriginalId(recipe, p.Uses, Math.Max(0, p.Copies - copies), p.Wear);

    /// <summary>The sheet after the given days unused: past <see cref="DecayAfterDays"/> each whole day adds
    /// one wear. Null once the wear reaches <see cref="DecayDays"/>.</summary>
    public string? AfterAbsence(string recipe, OriginalPattern p, double offlineDays)
    {
        // Only whole days past the grace period count. With DecayAfterDays 60, an absence of 62.7
        // days adds 2 wear, and 59 days adds none.
        var days = (int)Math.Floor(Math.Max(0, offlineDays - DecayAfterDays));
        if (days <= 0) return OriginalId(recipe, p.Uses, p.Copies, p.Wear);
        var wear = p.Wear + days;
        // With DecayDays 30, a sheet at wear 28 that gains 2 reaches 30 and is gone.
        return wear < DecayDays ? OriginalId(recipe, p.Uses, p.Copies, wear) : null;
    }

    /// <summary>What a run of copies takes in seconds: the base copy time times the copies, less a tenth per
    /// skill rank past the first (at most four tenths), rounded up.</summary>
    public static long CopySeconds(OriginalRow row, int copies, Skills.SkillSet? skills)
    {
        var technicians = skills?.LiveRank("manufacturing.blueprint_copying") ?? 0;
        var discount = 1.0 - 0.1 * Math.Clamp(technicians - 1, 0, 4);
        // Subtracting a billionth keeps a product that lands a hair above a whole number from
        // rounding up an extra second. Rank 3 gives a discount of 0.8, so 100 s × 3 copies is 240
        // s. Rank 1 or less gives no discount, and rank 5 or more stops at 0.6.
        return (long)Math.Ceiling(row.CopySeconds * copies * discount - 1e-9);
    }

    /// <summary>The originals section as the catalog file states it.</summary>
    public sealed class Model
    {
        public string? Comment { get; set; }
        public int DecayAfterDays { get; set; } = 60;
        public int DecayDays { get; set; } = 30;
        public List<RowModel> Rows { get; set; } = new();
    }

    /// <summary>One original as the catalog file states it.</summary>
    public sealed class RowModel
    {
        public int Uses { get; set; }
        public int Copies { get; set; }
        public double CopySeconds { get; set; }
        public long CopyCredits { get; set; }
        public bool Relic { get; set; }
        public Dictionary<string, double>? CopyIn { get; set; }
        public string Recipe { get; set; } = "";
    }
}
