using So.Contracts;

namespace So.ClientCore;

/// <summary>The item store from the pilot's account: the published catalogue, payment
/// orders, the owned skins and their worn choices, and the command trail.</summary>
public sealed partial class GameClient
{
    public StoreView? StoreCatalogue { get; private set; }
    /// <summary>How many catalogue pages were delivered.</summary>
    public int StoreViews { get; private set; }
    public IReadOnlyDictionary<Guid, StoreOrder> Orders => _orders;
    public StoreOrder? LastOrder { get; private set; }
    public int OrderUpdates { get; private set; }
    public OwnedSkins? Skins { get; private set; }
    public int SkinUpdates { get; private set; }

    public int StationSkinUpdates { get; private set; }
    /// <summary>
    /// A stored entry with no Looks counts as no skin.
    /// </summary>
    public StationSkin? SkinOfStation(uint systemId, uint bodyId)
        => _stationSkins.TryGetValue((systemId, bodyId), out var s) && s.Looks.Length > 0 ? s : null;
    /// <summary>The skin seed, or 0 when skin data has not arrived.</summary>
    public int OwnSeed => Skins?.Seed ?? 0;

    /// <summary>The skin a ship wears, or null when none is known.</summary>
    public ShipSkin? SkinOfShip(uint shipId)
        => _shipSkins.TryGetValue(shipId, out var skin) && (skin.AssetRef.Length > 0 || skin.Looks.Length > 0) ? skin : null;

    /// <summary>The server's receipt for the newest store command this client sent.</summary>
    public CommandReceipt? StoreReceipt { get; private set; }
    public int StoreReceipts { get; private set; }
    public StoreAdminResult? StoreAdminAnswer { get; private set; }
    public int StoreAdminAnswers { get; private set; }

    public Guid QueryStore(string hullType = "") =>
        StoreCommand(_ => new StoreQuery { HullType = hullType });

    public Guid Checkout(string itemId) =>
        StoreCommand(id => new StoreCheckout { CommandId = id, ItemId = itemId });

    public Guid AuthorizeOrder(Guid orderId, bool approved) =>
        StoreCommand(id => new StoreAuthorize { CommandId = id, OrderId = orderId, Approved = approved });

    public Guid CancelOrder(Guid orderId) =>
        StoreCommand(id => new StoreCancel { CommandId = id, OrderId = orderId });

    /// <summary>Wear an owned skin on a hull's slot.</summary>
    public Guid ApplySkin(string hullType, string itemId, string slot = "paint") =>
        StoreCommand(id => new ApplySkin { CommandId = id, HullType = hullType, ItemId = itemId, Slot = slot });

    /// <summary>Administrator action with an explicit reason.</summary>
    public Guid StoreManage(string command, string reason) => AdminRequest(new AdminRequest
    {
        Action = AdminAction.StoreManage,
        Command = command,
        Target = command.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: > 1 } parts ? parts[1] : "",
        Reason = reason
    });

    /// <summary>Every owned skin for a hull, bundles left out.</summary>
    public IEnumerable<OwnedSkin> SkinsFor(string hullType)
        => Skins?.Skins.Where(s => s.HullType == hullType && s.Slot != "bundle") ?? [];

    /// <summary>The worn choice for a hull's slot, or null when none is worn.</summary>
    public SkinChoice? WornOn(string hullType, string slot = "paint")
        => Skins?.Choices.FirstOrDefault(c => c.HullType == hullType
               && StoreSlots.Normal(c.Slot) == slot && c.ItemId.Length > 0);

    public string? WornAsset(string target, string slot)
        => WornOn(target, slot)?.AssetRef;

    /// <summary>
    /// Cap on tracked command ids that are waiting for a receipt.
    /// </summary>
    const int StoreCommandLimit = 64;

    Guid StoreCommand(Func<Guid, object> make)
    {
        var id = Guid.CreateVersion7();
        _storeCommands.Add(id);
        // Once more than 64 ids are tracked the whole set is dropped, the id just added included,
        // so receipts for those commands are no longer claimed here.
        if (_storeCommands.Count > StoreCommandLimit) _storeCommands.Clear();
        // Before Welcome the message is not sent, yet the id is still tracked and returned.
        if (Welcome is not null) Send(make(id));
        return id;
    }

    bool HandleStore(object message)
    {
        switch (message)
        {
            case StoreView catalogue:
                StoreCatalogue = catalogue; StoreViews++; return true;
            case StoreOrder order:
                // A later update for the same OrderId replaces the earlier one.
                _orders[order.OrderId] = order;
                LastOrder = order; OrderUpdates++;
                // A credit order that settles re-reads the store.
                if (order.Provider == "credit" && order.Status is StoreOrderStatus.Verified or StoreOrderStatus.Authorized)
                    QueryStore();
                return true;
            case OwnedSkins skins:
                Skins = skins; SkinUpdates++; return true;
            case ShipSkins ships:
                // Ships are merged by ShipId. Ships missing from this message keep their earlier
                // skin.
                foreach (var skin in ships.Ships) _shipSkins[skin.ShipId] = skin;
                return true;
            case StationSkins stations:
                // One system's worn reads replace that system's readings only.
                foreach (var key in _stationSkins.Keys.Where(k => k.System == stations.SystemId).ToList())
                    _stationSkins.Remove(key);
                // At most 64 entries per message are read, and entries for another system are
                // skipped.
                foreach (var skin in stations.Stations.Take(64))
                    if (skin.SystemId == stations.SystemId)
                        _stationSkins[(skin.SystemId, skin.BodyId)] = skin;
                // Past 1024 entries every system's readings are dropped, the ones just stored
                // included.
                if (_stationSkins.Count > 1024) _stationSkins.Clear();
                StationSkinUpdates++;
                return true;
            case StoreAdminResult result:
                StoreAdminAnswer = result; StoreAdminAnswers++; return true;
            case SectorInfo:
                // A new system means a new ship-skin read.
                _shipSkins.Clear();
                // Returning false leaves the sector message for other handlers too.
                return false;
            // Only receipts for ids issued by StoreCommand match, and Remove lets each be claimed
            // once. Any other receipt falls to default and returns false.
            case CommandReceipt receipt when _storeCommands.Remove(receipt.CommandId):
                StoreReceipt = receipt; StoreReceipts++; return true;
            default: return false;
        }
    }
}
