/*
 * Serves the fleet interface during the tutorial, reading ship, credit and dock state from the
 * tutorial runner. Commands are recorded, not carried out: each command method stores one pending
 * request with a fresh id and returns that id. A new command replaces any request not yet taken,
 * so the client script must call TakePending after each command to see every one. The shipyard
 * exists only while docked at a market and offers a single hull, the runner's starter fit, at the
 * fixed workboat price.
 */
using So.Contracts;
using So.Sim.Traffic;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.Economy;

namespace So.ClientCore.Tutorial;

/// <summary>Fleet commands during the tutorial, queued for the client script. Purchase offers a
/// workboat at the station dock.</summary>
public sealed class TutorialFleetControl(TutorialRunner runner) : IFleetControl
{
    private TutorialRunner _runner = runner;
    /// <summary>
    /// Holds at most one request. Queue overwrites it, and TakePending clears it.
    /// </summary>
    private TutorialFleetCommand? _pending;

    /// <summary>Latest request for the client script, then cleared.</summary>
    public TutorialFleetCommand? TakePending()
    {
        var p = _pending;
        _pending = null;
        return p;
    }

    /// <summary>
    /// Version 7 GUIDs begin with a timestamp, so later commands get ids that sort after earlier
    /// ones.
    /// </summary>
    private Guid Queue(string kind, uint fleetId = 0, FleetOrderInfo? order = null,
        EscortCommandCode escort = default)
    {
        var id = Guid.CreateVersion7();
        _pending = new TutorialFleetCommand(kind, id, fleetId, order, escort);
        return id;
    }

    public FleetView? Fleet => _runner.FleetView();
    public IReadOnlySet<uint> Known => _runner.Known;
    public long Credits => _runner.Credits;
    public bool IsDocked => _runner.World.GetPilot(_runner.Player).Docked;

    public ShipyardView? Shipyard
    {
        get
        {
            // A null market means the player is not docked at one, so the shipyard and
            // ShipyardViews show nothing.
            var yard = _runner.DockedMarket;
            if (yard is null) return null;
            return new()
            {
                SystemId = yard.Spec.SystemId,
                BodyId = yard.Spec.BodyId,
                Owned = _runner.Owned.Count(),
                Offers = [new()
                {
                    HullId = _runner.StarterFit.Hull.Id,
                    Name = _runner.StarterFit.Hull.Name,
                    Price = FleetRules.WorkboatPrice,
                    Cargo = _runner.StarterFit.Stats.CargoCapacity,
                    Summary = _runner.StarterFit.Hull == HullDef.Starter
                        ? ClientText.T("Factory fit: two turrets, mass driver, CX-20 mining laser, survey scanner, cargo pod.")
                        : ClientText.F("Factory fit: {0}.", string.Join(", ",
                            _runner.StarterFit.Modules.Select(m => m.Module.Name).Distinct())),
                }],
            };
        }
    }
    /// <summary>
    /// Reading Shipyard builds a whole new view each time, just to test whether it is null.
    /// </summary>
    public int ShipyardViews => Shipyard is null ? 0 : 1;
    public CommandReceipt? LastReceipt => _runner.FleetReceipt;
    public string SystemName(uint id) => _runner.Galaxy.Find(id)?.Name ?? ClientText.F("system {0}", id);

    /// <summary>
    /// Queues nothing and returns an empty id, because Shipyard is computed whenever it is read.
    /// </summary>
    public Guid QueryShipyard() => Guid.Empty;
    /// <summary>
    /// The hull id and name are not passed on, so every purchase stands for the single starter-fit
    /// offer.
    /// </summary>
    public Guid BuyShip(string hullId, string name = "") => Queue("buy");
    public Guid SetFleetOrder(uint fleetId, FleetOrderInfo order) => Queue("order", fleetId, order);
    public Guid RecallShip(uint fleetId) => Queue("recall", fleetId);
    public Guid ReplaceShip(uint fleetId) => Queue("replace", fleetId);
    public Guid RedeployShip(uint fleetId) => Queue("redeploy", fleetId);
    public Guid CommandEscort(uint fleetId, EscortCommandCode command) => Queue("escort", fleetId, null, command);
}
