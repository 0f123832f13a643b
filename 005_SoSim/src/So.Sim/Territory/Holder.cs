namespace So.Sim.Territory;

/// <summary>
/// What holds a body - a player, or one named NPC faction, or nothing.
///
/// Never both, and there is never a neutral third thing: an ownerless body counts as
/// NPC-owned (§§236, 258), which is how an unoccupied world generates NPC traffic (§192).
/// </summary>
public readonly record struct Holder(HolderKind Kind, Guid Account, string Faction)
{
    public static readonly Holder Nobody = new(HolderKind.None, Guid.Empty, "");

    public static Holder Player(Guid account) => new(HolderKind.Player, account, "");
    /// <summary>
    /// Faction holders always carry Guid.Empty, so two faction holders compare equal exactly when
    /// their names match.
    /// </summary>
    public static Holder Npc(string faction) => new(HolderKind.Faction, Guid.Empty, faction);

    public bool IsNobody => Kind == HolderKind.None;
    public bool IsPlayer => Kind == HolderKind.Player;

    /// <summary>
    /// Only the first eight hex digits of a player's account are printed, so two players can print
    /// alike; Name in TerritoryBook gives the stable form.
    /// </summary>
    public override string ToString() => Kind switch
    {
        HolderKind.Faction => "F:" + Faction,
        HolderKind.Player => "P:" + Account.ToString("N")[..8],
        _ => "-"
    };
}
