using System;
using So.Contracts;

namespace So.Client;

// A crafting, research or install-module intent, captured from any keybind across many
// single-frame routine updates and consumed once by CraftingService which drives the request
// panel, deliver, collect and place cycle. Inert unless one was taken this frame, so set it
// before returning from Update. The variants carry their own target.
internal abstract record CraftingRequest
{
    // Craft building the recipe runs times (0 or 1 takes one batch). Base is the material,
    // module or any other item recipe, else a hull or ship frame the shipyard lays down.
    public sealed record Craft(string Recipe, int Runs) : CraftingRequest;

    // Research one tier of the project with the given number of labs. The project id stands
    // for the whole line (empire advanced research unlocks the other tiers). Labs defaults
    // to 0 which skips the guess and reads this frame lab count at commit.
    public sealed record Research(string Project, int Labs = 0) : CraftingRequest;

    // Install the named module shape, consuming one if HOLD holds it or ordering it from
    // the shipyard, left in HOLD ready for SHIP to exec the install home command.
    public sealed record Install(string Item) : CraftingRequest;

    // Have a hull's base lab module conveyed to the shipyard: a foreign lab read off the list,
    // else a miner bought there, done by the Section 3 planner (WishWiseAlign). The client's own
    // action because the shipboard only carries. The CHEM facility peer of LAB (WishMergeChem).
    public sealed record BuildLab : CraftingRequest;

    // Collect a built research or station build from the lab that holds it,
    // onto the deck (free) or into HOLD once (one unit of hold space), then listing off once done.
    public sealed record Collect(bool IsResearch, bool ToHold) : CraftingRequest;

    // Queue the named research (a level-one auto study or a unique local scan), reading the
    // science ships tech levels and this frame lab count. The object is the ship the module lands
    // in. Routes through local research or remote offload at commit.
    public sealed record Learn(string Item) : CraftingRequest;

    // Sort material-bench ore order with a ship of refinery supply, reordering natives first
    // and imported ones last so the newest trickle sits above the base for ordinal collect.
    public sealed record RefineOrder(string[] Ores) : CraftingRequest;

    // Print an isolated Place as a settled price sheet, one cost line per option
    // PriceEntries computes (its client-resolved rows: the facility provide solve and,
    // when Reserve is on, the research reserve line), bought bill and total. Only Place
    // routes here: Warp, Produce and Collect act immediately.
    public sealed record Preview(BuildKindCode Kind, string Job, int Runs, HullFacilityCode Facility, string CargoRecipe = "", int CargoRuns = 0) : CraftingRequest;

    // Resolve a crafting Place into a build order and grant the commitment. Floor is the
    // absolute accepted minimum and Card the asked amount; the grant is the lowest of ship
    // bought-then-recipe runs, spare station coin, total minus reserve, Floor and Card.
    // BuyMissing power buys the whole shortfall (store and build-ship feed). Repeat places
    // manufacturing batches back-to-back, stopping at a hold wall, a refusal or the cap
    // (zero means as many as fit). Reserve locks research units for each batch's build
    // time, skipping any lab with too few and refunding the rest when the order completes
    // early; a no-op for the store, which banked the reserve at commit. Split sends the
    // batches out of the dock worker at its free time so the several build ships fly in
    // parallel, else a whole repeat rides one build and the legs run in series.
    public sealed record Place(BuildKindCode Kind, string Job, int Runs, HullFacilityCode Facility, bool BuyMissing, int Repeat = 0, bool Reserve = false, bool Split = false, string CargoRecipe = "", int CargoRuns = 0) : CraftingRequest;

    // Unit action on the crafting order listed under cursor, sent straight to the owning
    // station or the build ship's crafting queue, no commitment made.
    public sealed record Queue(QueueCommandCode Kind, Guid Order) : CraftingRequest;

    // Upgrade hangar bays to the largest frame the hull can hold, printing a price sheet and
    // listing the frame on confirm (an upgrade takes time, no frame is laid down at once).
    public sealed record UpgradeHangar : CraftingRequest;

    // Reload ammunition, reading the bought kind off the magazine to order the fewest.
    public sealed record Reload : CraftingRequest;

    // Analyse a minable item at the scanner, charging for the count taken. Aboard uploads the good
    // to the lab for aboard analysis; false pays the ETA and mines it for export.
    public sealed record Analyse(string Item, int Count, bool Aboard) : CraftingRequest;

    // Collect a built scanner, onto the deck or into HOLD, then pull the scanner back in.
    public sealed record CollectBench(string Slot, bool ToHold) : CraftingRequest;

    // Refresh the science ship record (and its replica) once, with no module change.
    public sealed record ScienceRefresh : CraftingRequest;

    // Unload the science bench, dump marketable contents, jettison the rest, refresh the replica.
    public sealed record Purge : CraftingRequest;

    // Build the first cattle ranch (COW + FEED to the cattle deck) or the first farm (CROP + WATER
    // to the farm deck), set as a process-backed ProductionPlan (WishCattle, WishFarm); idempotent.
    public sealed record BuildStation : CraftingRequest;

    // Buy a cattle-ranch or farm kind at its fixed price DISPLAYED from the broadcast advert (the
    // listed markup applies at a settlement), through the selected cattle-ranch / farm (WishCattleBuy).
    public sealed record StationBuy(string Kind, int Price) : CraftingRequest;

    // Market sell of unplotted samples (WishSellSamples). SampleLab's flow only; non-analysis ignores it.
    public sealed record SellSamples(string Item, int Count) : CraftingRequest;

    // Take an observed station's advertised stock permit (WishWiseStockTake). The client forms it;
    // the claim must exist server-side (unknown is a no-op save).
    public sealed record TakeStock : CraftingRequest;

    // Buy telomerase for a HOLD-held biohack (WishClonesBuy), passed through; the COST projection
    // is the client's graph math (rung by full rungs off the owner's telomerase).
    public sealed record CloneFee(int PerLevel) : CraftingRequest;

    // Install the named purchased biohack into the equipped body and MED's attached clone from HOLD,
    // then request the MED replay of pending edits (WishMedBiohack / WishMedClone).
    public sealed record InstallBiohack(string Item) : CraftingRequest;

    // Remove the installed biohack a clone lost to a purge, back into HOLD under the catalog name it
    // was mounted with, then replay the pending edits (WishMedBiohack / WishMedClone).
    public sealed record RemoveBiohack(string Biohack) : CraftingRequest;
}
