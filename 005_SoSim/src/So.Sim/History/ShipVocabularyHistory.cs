namespace So.Sim.History;

/// <summary>Read-model-side helpers (spec §4.3). Read-only over the log.</summary>
public static class ShipVocabularyHistory
{
	/// <summary>Roll from the retained record with its history facts.</summary>
	public static ShipVocabulary Of(HistoryRecord history, HistorySpecies sp, bool raider = false)
		=> ShipDesignLibrary.Roll(sp,
			wars: history.Events.Count(e => e.Kind == EventKind.War && (e.A == sp.Id || e.B == sp.Id)),
			battles: history.Events.Count(e => e.Kind == EventKind.Battle && (e.A == sp.Id || e.B == sp.Id)),
			raider: raider,
			ruled: history.Events.Any(e => e.Kind == EventKind.Rule && e.B == sp.Id)
				|| history.Events.Any(e => e.Kind == EventKind.Absorption && e.B == sp.Id),
			collapsed: history.Events.Any(e => e.Kind == EventKind.Collapse && e.A == sp.Id));
}
