namespace So.ClientCore.Tutorial;

/// <summary>   A tutorial crafting request. <c>Kind</c> is <c>craft</c>,
/// <c>collect</c>, or <c>learn</c>; <see cref="Id"/> names
/// the recipe (craft) or the item (learn); <see cref="Runs"/>
/// is the number of runs for a
/// craft.         </summary>
public readonly record struct TutorialCraft(string Kind, string Id = "", int Runs = 1, bool ToHold = true)
{
    /// <summary>Begin a craft of the named recipe for a number of runs.</summary>
    public static TutorialCraft Craft(string recipe, int runs) => new("craft", recipe, runs, true);

    /// <summary>   Collect the crafted goods, into the hold
    /// or not (<paramref name="toHold"/>).     </summary>
    public static TutorialCraft Collect(bool toHold) => new("collect", "", 1, toHold);

    /// <summary>Learn the recipe for the named item.</summary>
    public static TutorialCraft Learn(string item) => new("learn", item, 1, true);
}
