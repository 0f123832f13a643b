namespace So.Sim.History;

/// <summary>One placed catalog item: its definition, the site id it stands on, and its system.</summary>
public sealed record DeadSite(DeadSiteDef Def, int SiteId, int System);
