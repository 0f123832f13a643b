using So.Contracts;

namespace So.ClientCore;

/// <summary>What a window needs from the place it draws: the fleet snapshot, what it
/// costs to have one, and the handful of calls that change it. Narrow on purpose.
/// A window holds one of these, never a whole GameClient.</summary>
public interface IFleetControl
{
    FleetView Fleet { get; }
    IReadOnlySet<uint> Known { get; }
    long Credits { get; }
    bool IsDocked { get; }
    ShipyardView? Shipyard { get; }
    int ShipyardViews { get; }
    CommandReceipt? LastReceipt { get; }
    string SystemName(uint id);
    Guid QueryShipyard();
    Guid BuyShip(string hullId, string name = "");
    Guid SetFleetOrder(uint fleetId, FleetOrderInfo order);
    Guid RecallShip(uint fleetId);
    Guid ReplaceShip(uint fleetId);
    Guid RedeployShip(uint fleetId);

    Guid CommandEscort(uint fleetId, EscortCommandCode command);
    /// <summary>
    /// The default drops half and forwards to CommandEscort, so every half gives the same command
    /// until an implementation overrides this.
    /// </summary>
    Guid CommandEscortAt(uint fleetId, EscortCommandCode command, int half = 0)
        => CommandEscort(fleetId, command);

    /// <summary>A fleet page. Sends nothing unless the implementation does.</summary>
    Guid QueryFleet(int page = -1) => Guid.Empty;

    /// <summary>The salvage filter while the player is in flight.</summary>
    Guid SetSalvageFilter(int families) => Guid.Empty;

    /// <summary>
    /// Every skill ranks 0 until an implementation supplies live ranks.
    /// </summary>
    int LiveRank(string skill) => 0;
    /// <summary>The lode map's source for any system: its lodes in the launch galaxy,
    /// empty where the system is unknown.</summary>
    IReadOnlyList<So.Sim.Mining.LodeSite> LodesIn(uint system)
    {
        // This always reads the launch galaxy, whatever the implementation holds, so only an
        // override can take lodes from anywhere else.
        var star = So.Sim.World.Galaxy.Launch.Find(system);
        // An unknown system yields an empty list rather than null, so the lode map can iterate
        // without a check.
        if (star is null) return Array.Empty<So.Sim.Mining.LodeSite>();
        return So.Sim.Mining.Lodes.Of(star);
    }

    ColonyView? YourColonies => null;

    So.Sim.Skills.SkillSet? PilotSkills => null;
    Guid TrainSkill(string skill) => Guid.Empty;

    /// <summary>Insurance settings for one hull.</summary>
    Guid SetInsurance(uint fleetId, bool keepInsured, bool pvpCover, bool replaceIfUninsured) => Guid.Empty;

    Guid ResumeAll() => Guid.Empty;

    /// <summary>Take command of a fleet.</summary>
    Guid TakeCommand(uint fleetId) => Guid.Empty;

    ReadyToFlyView? ReadyFor(string hullId) => null;

    /// <summary>The Ready catalogue's rows for a hull, as far as this client can stand.
    /// Empty by default.</summary>
    IReadOnlyList<So.Sim.Licences.ReadyRow> ReadyRows(So.Sim.Fitting.HullDef hull)
        => Array.Empty<So.Sim.Licences.ReadyRow>();
    FlownInsuranceView? FlownInsurance => null;

    /// <summary>Why the player's fleet last moved with nobody aboard; empty when nothing
    /// has moved it.</summary>
    string FlownVoid => "";

    /// <summary>The recoveries already in hand. Null until the first answer.</summary>
    RareWreckView? Wrecks => null;
    /// <summary>
    /// Like the other defaults here, these send nothing and return Guid.Empty, so an empty id means
    /// no request went out.
    /// </summary>
    Guid QueryWrecks() => Guid.Empty;
    Guid CommandWreck(Guid wreckId, RareWreckCommandCode code) => Guid.Empty;

    /// <summary>The player's hangars. Null until the first answer.</summary>
    HangarView? Hangars => null;

    /// <summary>Counts every HangarView the client has accepted.</summary>
    int HangarViews => 0;
    Guid QueryHangars() => Guid.Empty;
    Guid BuyBerth(int step) => Guid.Empty;
    Guid BuyHullPattern(string hullId) => Guid.Empty;
    Guid Overhaul(uint fleetId) => Guid.Empty;
    Guid CancelYardOrder(Guid orderId) => Guid.Empty;

    Guid DismissMercenary(uint fleetId) => Guid.Empty;
    Guid ShipSale(ShipSaleCode kind, uint fleetId, long price) => Guid.Empty;
    Guid RelocateShip(uint fleetId, uint toSystem, uint toBody, bool confirm) => Guid.Empty;
    RelocationInfo? LastRelocation => null;

    /// <summary>The mailbox. Null until the first answer.</summary>
    MailView? Mail => null;
}
