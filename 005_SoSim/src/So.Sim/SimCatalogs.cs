using So.Catalog;
using So.Sim.Economy;
using So.Sim.Skills;
using So.Sim.Fitting;
using So.Sim.Crafting;
using So.Sim.Encounters;
using So.Sim.Logistics;
using So.Sim.Creatures;
using So.Sim.Science;

namespace So.Sim;

/// Every catalog the domain reads, opened once and named here.
public static class SimCatalogs
{
    /// Opens everything, the sets together, so every catalog is computed over the same basis.
    /// One act, one basis. Returns the set once it has been preloaded.
    public static CatalogSet Load(CatalogSet set)
    {
        // Economy and skills come first because later catalogs are checked against them.
        set.Get(EconomyCatalog.Part);
        set.Get(SkillCatalog.Part);
        set.Get(SkillReveals.Part);
        // The fitting catalogs load together: hulls are read against the module set, and the
        // fit file against the hulls.
        set.Get(Modules.Part);
        // Hulls must be read after the modules they reference and before the fit file that
        // references them.
        HullCatalog.Preload(set);
        set.Get(Fit.Part);
        set.Get(CraftingCatalog.Part);
        set.Get(EncounterGenerator.Part);
        set.Get(EncounterCatalog.Part);
        // The voices: the file and every one of its pools, read now, inside the act.
        VoicePacks.Preload(set);
        set.Get(Happenings.Part);
        // The retired rows, read inside the act under the same set.
        set.Get(RetiredRows.Part);
        set.Get(FaunaCatalog.Part);
        set.Get(ScienceCatalog.Part);
        set.Get(MissionCatalog.Part);
        // Preload completes the set before it is handed back for use.
        return set.Preload();
    }
}
