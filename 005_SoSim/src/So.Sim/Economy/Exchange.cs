namespace So.Sim.Economy;

/// <summary>
/// The broker: every session-scale entity of the Exchange — listings, orders,
/// parcels, stock targets, relocations, contracts and custody lots — plus the
/// pure rules over them. One indexed table, one apply path.
/// </summary>
public sealed class Exchange
{
    /// <summary>
    /// Sorted by id, so the walks in Due and Depart, and the enumerations below, run in the same
    /// order on every run.
    /// </summary>
    private readonly SortedDictionary<Guid, ExchangeEntry> _entries = [];

    public Exchange(Func<string, double> unitTonnes, double saleFee)
    {
        UnitTonnes = unitTonnes;
        SaleFeeRate = saleFee;
    }

    /// <summary>Tonnage of one unit — the library's, held by the caller.</summary>
    public Func<string, double> UnitTonnes { get; }

    /// <summary>The broker's percentage on a sale of goods.</summary>
    public double SaleFeeRate { get; }

    /// <summary>
    /// Who owns the port at a place, null where no one does. Held by the
    /// caller; defaults to no owner.
    /// </summary>
    public Func<uint, uint, Guid?> PortOwner { get; set; } = (_, _) => null;

    /// <summary>The owner's per-turn fee modifiers, held by the caller.</summary>
    public Func<Guid, double> SaleFeeFactor { get; set; } = _ => 1;
    public Func<Guid, double> ListingFeeFactor { get; set; } = _ => 1;

    /// <summary>
    /// The holder that takes a share of a fee at a place, and that share.
    /// Held by the caller; defaults to no holder, so no share.
    /// </summary>
    public Func<uint, uint, Guid, Pocket?> FeeHolder { get; set; } = (_, _, _) => null;
    public double HolderShareRate { get; set; } = Social.EmpireRules.Default.HolderShare;
    public double LevyCap { get; set; } = Social.EmpireRules.Default.LevyCap;

    /// <summary>
    /// The crown's claim — the ruler's mint and that realm's rate — where the
    /// state charges its own mark. Held by the caller; defaults to no claim.
    /// </summary>
    public Func<uint, uint, Guid, (Pocket Mint, double Rate)?> CrownLevy
    {
        get;
        set;
    } = (_, _, _) => null;

    /// <summary>
    /// The seller's per-turn factor scales the base rate before MarketRules turns it into credits.
    /// </summary>
    private long SaleFeeOf(Guid seller, long gross) =>
        MarketRules.SaleFee(gross, SaleFeeRate * SaleFeeFactor(seller));

    /// <summary>The holder's share of a fee, or null where there is none.</summary>
    public (Pocket Holder, long Amount)? HolderCut(uint system, uint body, Guid seller, long fee)
    {
        Pocket? claim = FeeHolder(system, body, seller);
        // The share is only computed when a holder exists. A share of zero or less reports no
        // holder.
        long amount = claim is null ? 0 : Social.EmpireLaw.HolderShare(fee, HolderShareRate, LevyCap);
        return claim is null || amount <= 0 ? null : (claim.Value, amount);
    }

    /// <summary>Both cuts of a fee: the holder's, and the crown's levy taken out of it.</summary>
    public ((Pocket Holder, long Amount)? Holder, (Pocket Mint, long Amount)? Levy) Cuts(
        uint system,
        uint body,
        Guid seller,
        long fee
    )
    {
        (Pocket Holder, long Amount)? holder = HolderCut(system, body, seller, fee);
        if (holder is null)
        {
            return (null, null);
        }
        (Pocket Mint, double Rate)? crown =
            holder.Value.Holder.Kind == PocketKind.Bank ? CrownLevy(system, body, holder.Value.Holder.Owner) : null;
        // The crown only claims where the holder's pocket is a bank, and then only for that bank's
        // owner.
        if (crown is null)
        {
            return (holder, null);
        }
        // The realm's rate is capped at LevyCap before use. The levy comes out of the holder's
        // share, not out of the sink's part.
        long crownAmount = Social.CrownLaw.FeeLevy(
            fee,
            holder.Value.Amount,
            Math.Min(crown.Value.Rate, LevyCap)
        );
        // A levy that consumes the whole holder share drops the holder line entirely, rather than
        // booking a zero or negative move.
        return crownAmount <= 0
            ? (holder, null)
            : (
                holder.Value.Amount - crownAmount <= 0 ? null : (holder.Value.Holder, holder.Value.Amount - crownAmount),
                (crown.Value.Mint, crownAmount)
            );
    }

    /// <summary>
    /// Pay a fee from a pocket, less the holder's and the crown's cuts; the
    /// rest goes to the sink together with toSinkToo.
    /// </summary>
    private Plan PayFee(
        Plan plan,
        Pocket from,
        long fee,
        uint system,
        uint body,
        Guid seller,
        long toSinkToo = 0
    )
    {
        (Pocket Mint, long Amount)? holder,
        levy;
        (holder, levy) = Cuts(system, body, seller, fee);
        return SplitFee(plan, from, fee, holder, toSinkToo, levy);
    }

    /// <summary>Split a fee line: the holder's cut and the crown's levy, each
    /// clamped to what is left of the fee, and the rest — plus toSinkToo — to
    /// the sink.</summary>
    public static Plan SplitFee(
        Plan plan,
        Pocket from,
        long fee,
        (Pocket Mint, long Amount)? cut,
        long toSinkToo = 0,
        (Pocket Mint, long Amount)? levy = default
    )
    {
        // The holder's cut is clamped to the fee first. The levy is then clamped to what the cut
        // left. The sink gets the remainder, so the three lines together always total fee +
        // toSinkToo. Example: fee 100, cut 30, levy 50 sends 30, 50 and 20. A cut of 120 takes all
        // 100 and leaves the levy and the sink 0.
        long a = cut is null ? 0 : Math.Clamp(cut.Value.Amount, 0, fee);
        if (a > 0)
        {
            plan.Money(from, cut.Value.Mint, a, "port_fee");
        }

        long c = levy is null ? 0 : Math.Clamp(levy.Value.Amount, 0, fee - a);
        if (c > 0)
        {
            plan.Money(from, levy.Value.Mint, c, "port_fee");
        }

        return plan.Money(from, Pocket.Sink, fee - a - c + toSinkToo, "fee");
    }

    private long ListingFeeOf(Guid owner, double value, int days)
    {
        long raw = MarketRules.ListingFee(value, days);
        double factor = ListingFeeFactor(owner);
        // The factor can only lower the fee: a factor of 1 or more leaves the raw fee. The small
        // epsilon keeps an exact product from rounding up one credit. Example: raw 100 × 0.333 =
        // 33.3 becomes 34, and 100 × 0.75 stays 75.
        return factor >= 1 ? raw : (long)Math.Ceiling(raw * factor - 1e-9);
    }

    // -- identity ---------------------------------------------------------------

    public IEnumerable<ExchangeEntry> Entries => _entries.Values;

    /// <summary>
    /// Null both when the id is absent and when the entry is of another type.
    /// </summary>
    public T? Get<T>(Guid id)
        where T : ExchangeEntry => _entries.GetValueOrDefault(id) as T;

    public IEnumerable<T> All<T>()
        where T : ExchangeEntry => _entries.Values.OfType<T>();

    public IEnumerable<T> Of<T>(Guid owner)
        where T : ExchangeEntry => _entries.Values.OfType<T>().Where(e => e.Owner == owner);

    /// <summary>
    /// Loading overwrites by id. It never clears existing entries.
    /// </summary>
    public void Load(IEnumerable<ExchangeEntry> entries)
    {
        foreach (ExchangeEntry e in entries)
        {
            _entries[e.Id] = e;
        }
    }

    /// <summary>
    /// Changes apply in order, so a later change to the same id wins. A null after removes the
    /// entry.
    /// </summary>
    public void Apply(Outcome o)
    {
        foreach (EntryChange c in o.Changes)
        {
            if (c.After is null)
            {
                _entries.Remove(c.Id);
            }
            else
            {
                _entries[c.Id] = c.After;
            }
        }
    }

    // Backwards through the composed outcome, so a field touched twice unwinds
    // to its true first value.
    public void Revert(Outcome o)
    {
        for (int i = o.Changes.Count - 1; i >= 0; i--)
        {
            EntryChange c = o.Changes[i];
            if (c.Before is null)
            {
                _entries.Remove(c.Id);
            }
            else
            {
                _entries[c.Id] = c.Before;
            }
        }
    }

    /// <summary>
    /// Exactly one of before and after may be null. The id comes from whichever exists.
    /// </summary>
    private static void Set(Outcome o, ExchangeEntry? before, ExchangeEntry? after) =>
        o.Changes.Add(new EntryChange((before ?? after!).Id, before, after));

    // -- storage ----------------------------------------------------------------

    /// <summary>Tonnage held in a storage locker, counting the goods moves already planned in the outcome.</summary>
    public double StorageTonnes(IStorageView view, Outcome o, Guid owner, uint system, uint body)
    {
        Pocket inLocker = Pocket.Storage(owner, system, body);
        double held = view.StorageTonnes(owner, system, body);
        // Money moves are skipped, since only goods occupy the locker. A planned move both into
        // and out of the same locker cancels out.
        foreach (Transfer m in o.Plan.Moves)
        {
            if (m.Item == "cr")
            {
                continue;
            }

            if (m.To == inLocker)
            {
                held += m.Quantity * UnitTonnes(m.Item);
            }

            if (m.From == inLocker)
            {
                held -= m.Quantity * UnitTonnes(m.Item);
            }
        }

        return held;
    }

    /// <summary>
    /// Put goods into the owner's storage up to its space; the rest — or all
    /// of it, for any source but overflow — becomes a custody lot with a
    /// deadline.
    /// </summary>
    public void Deliver(
        IStorageView view,
        Outcome o,
        Pocket from,
        Guid owner,
        uint system,
        uint body,
        string item,
        double quantity,
        long now,
        CustodySource source = CustodySource.Overflow
    )
    {
        if (quantity <= 0)
        {
            return;
        }

        // The floor on the unit weight keeps the division below finite when an item weighs
        // nothing.
        double unit = Math.Max(1e-9, UnitTonnes(item));
        // Storage holds 5000 tonnes. The planned moves in this outcome are counted, so several
        // deliveries in one outcome share the same free space. Example: 3800 t held and unit 2 t
        // leave 1200 t free. 1000 units then put 600 inside and 400 into a custody lot.
        double free = Math.Max(0, 5000 - StorageTonnes(view, o, owner, system, body));
        double inside = Math.Min(quantity, free / unit);
        // Only overflow deliveries use storage. Any other source sends the whole quantity to a
        // custody lot, even when there is room.
        if (source == CustodySource.Overflow && inside > 1e-9)
        {
            o.Plan.Goods(from, Pocket.Storage(owner, system, body), item, inside, "deliver");
        }
        else
        {
            inside = 0;
        }

        double rest = quantity - inside;
        if (rest <= 1e-9)
        {
            return;
        }

        // Won-no-room lots get 10 days before their deadline. Origin-facility and overflow lots
        // get 30.
        int days = source switch
        {
            CustodySource.OriginFacility => 30,
            CustodySource.WonNoRoom => 10,
            _ => 30,
        };
        CustodyLot lot = new()
        {
            Id = Derive(o, owner, from, now),
            Owner = owner,
            System = system,
            Body = body,
            Opened = now,
            Items = [new(item, rest)],
            Source = source,
            Deadline = now + days * 86400,
        };
        o.Plan.Goods(from, Pocket.Custody(lot.Id), item, rest, "custody");
        Set(o, null, lot);
    }

    /// <summary>A deterministic identifier, derived from the outcome's state
    /// so far, so the same outcome always names the same lot.</summary>
    private Guid Derive(Outcome o, Guid salt, Pocket from, long now)
    {
        // The id is mixed from how many changes and moves the outcome already holds and how many
        // entries the table has. A second lot derived in the same outcome therefore gets a
        // different id, because the earlier Goods and Set calls have grown both counts. Replaying
        // the same steps on the same table gives the same id again.
        Span<byte> b = stackalloc byte[16];
        ulong hi = SplitMix.Mix(
            (ulong)o.Changes.Count + 1 + (ulong)_entries.Count * 131,
            (uint)salt.GetHashCode(),
            (ulong)o.Plan.Moves.Count
        );
        ulong lo = SplitMix.Mix(hi ^ (uint)from.Ref.GetHashCode(), (ulong)now, ((ulong)from.Kind << 40) ^ (uint)from.Owner.GetHashCode());
        BitConverter.TryWriteBytes(b, hi);
        BitConverter.TryWriteBytes(b[8..], lo);
        return new Guid(b);
    }

    // =====================================================================
    // Listings and sales
    // =====================================================================

    /// <summary>
    /// Put goods up for sale from the seller's storage at (<c>system</c>,
    /// <c>body</c>). The goods move into the listing's own pocket and the
    /// listing fee is charged now.
    /// </summary>
    public Outcome List(
        IHoldings h,
        Guid id,
        Guid seller,
        uint system,
        uint body,
        string item,
        double quantity,
        long price,
        int days,
        bool auction,
        long reserve,
        bool remote,
        int localLimit,
        int remoteLimit,
        int auctionLimit,
        long now
    )
    {
        if (
            item.Length == 0
            || !double.IsFinite(quantity)
            || quantity <= 0
            || quantity > 1_000_000
            || price <= 0
            || price > 1_000_000_000
            || days < 1
            || days > 30
            || reserve < 0
            || _entries.ContainsKey(id)
        )
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        // Listings and orders share one limit; remote and auction entries
        // each have a limit of their own on top.
        var open = OpenOrders(seller).ToList();
        // Every open listing and order counts against the local limit. Remote entries and auctions
        // are also counted against their own limits.
        if (open.Count >= localLimit
            || (remote
                && open.Count(e => e is Listing { Remote: true } or BuyOrder { Remote: true }) >= remoteLimit
            )
            || (
                auction
                && open.Count(e => e is Listing { Auction: true }) >= auctionLimit
            ))
        {
            return Outcome.No(ExchangeRefusal.ListingLimit);
        }
        Pocket locker = Pocket.Storage(seller, system, body);

        // Holdings up to 1e-6 short still pass, and the quantity is clamped to what is held.
        if (h.Has(locker, item) < quantity - 1e-6)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCargo);
        }

        // Within the tolerance above, the listing takes what is really held.
        quantity = Math.Min(quantity, h.Has(locker, item));

        // The fee is on the whole listed value, price × quantity, for the full run.
        long fee = ListingFeeOf(seller, price * quantity, days);
        if (h.Has(Pocket.Bank(seller), "cr") < fee)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }

        Listing l = new()
        {
            Id = id,
            Owner = seller,
            System = system,
            Body = body,
            Opened = now,
            Item = item,
            Quantity = quantity,
            Price = price,
            Auction = auction,
            Reserve = auction ? reserve : 0,
            Ends = now + days * 86400,
            Remote = remote,
        };
        Outcome o = new();
        o.Plan.Goods(locker, Pocket.Listing(id), item, quantity, "list").Money(
            Pocket.Bank(seller),
            Pocket.Sink,
            fee,
            "listing"
        );
        Set(o, null, l);
        return o;
    }

    public IEnumerable<ExchangeEntry> OpenOrders(Guid owner) =>
        _entries.Values.Where(e => e.Owner == owner && e is Listing or BuyOrder);

    /// <summary>Change a fixed listing's asking price; only a raise owes the
    /// listing fee, on the extra value over the days left.</summary>
    public Outcome Reprice(IHoldings h, Guid seller, Guid listingId, long price, long now)
    {
        if (Get<Listing>(listingId) is not { Auction: false } l)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (l.Owner != seller)
        {
            return Outcome.No(ExchangeRefusal.NotYours);
        }

        if (price <= 0 || price > 1_000_000_000)
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        // Days left are rounded up, with a minimum of 1. Example: 1.5 days left are charged as 2.
        int days = (int)Math.Max(1, (l.Ends - now + 86400 - 1) / 86400);
        // Only a raise owes a fee, on the added value. Example: 10→12 on 50 units charges the fee
        // on 100 over the days left. A cut costs nothing.
        double target = Math.Max(0, (price - l.Price) * l.Quantity);
        long fee = target > 0 ? ListingFeeOf(seller, target, days) : 0;
        if (h.Has(Pocket.Bank(seller), "cr") < fee)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }

        Outcome o = new();
        o.Plan.Money(Pocket.Bank(seller), Pocket.Sink, fee, "listing");
        Set(o, l, l with { Price = price });
        return o;
    }

    /// <summary>
    /// Withdraw a listing without bids or a standing buy order: a listing's
    /// goods go back to storage, an order's escrow back to the bank.
    /// </summary>
    public Outcome Cancel(IStorageView view, Guid owner, Guid id, long now)
    {
        if (
            !_entries.TryGetValue(id, out ExchangeEntry? e)
            || e is not (Listing or BuyOrder)
        )
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (e.Owner != owner)
        {
            return Outcome.No(ExchangeRefusal.NotYours);
        }

        // A listing with bids cannot be withdrawn. An order has no such check.
        if (e is Listing { Bids: > 0 })
        {
            return Outcome.No(ExchangeRefusal.HasBids);
        }

        Outcome o = new();
        Close(view, o, e, now);
        return o;
    }

    private void Close(IStorageView view, Outcome o, ExchangeEntry e, long now)
    {
        switch (e)
        {
            case Listing l:
                Deliver(view, o, Pocket.Listing(l.Id), l.Owner, l.System, l.Body, l.Item, l.Quantity, now);
                // A top bid is refunded only when it is positive and has a bidder.
                if (l.TopBidder is Guid top && l.TopBid > 0)
                {
                    o.Plan.Money(Pocket.Listing(l.Id), Pocket.Bank(top), l.TopBid, "refund");
                }

                break;
            case BuyOrder b:
                // The whole escrow left in the order goes back, including any rounding remainder.
                o.Plan.Money(Pocket.Order(b.Id), Pocket.Bank(b.Owner), b.Escrow, "refund");
                break;
        }

        Set(o, e, null);
    }

    /// <summary>
    /// Buy from a fixed listing. The buyer pays the price (and shipping when
    /// the goods go elsewhere); the seller is credited the price less the
    /// sale fee. The goods are delivered here or shipped as a parcel, and any
    /// unsold remainder stays as the same listing.
    /// </summary>
    public Outcome Buy(
        IStorageView view,
        Guid buyer,
        Guid listingId,
        double quantity,
        uint toSystem,
        uint toBody,
        long shipping,
        long arrives,
        Guid parcelId,
        long now
    )
    {
        if (Get<Listing>(listingId) is not { Auction: false } l)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (now >= l.Ends)
        {
            return Outcome.No(ExchangeRefusal.Closed);
        }

        if (
            l.Owner == buyer
            || !double.IsFinite(quantity)
            || quantity <= 0
            || shipping < 0
        )
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        quantity = Math.Min(quantity, l.Quantity);

        // The sale is rounded up to whole credits. Example: price 7 × 2.5 is 17.5, so the buyer
        // pays 18.
        long sale = (long)Math.Ceiling(l.Price * quantity - 1e-9);
        if (view.Has(Pocket.Bank(buyer), "cr") < sale + shipping)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }

        long fee = SaleFeeOf(l.Owner, sale);
        Outcome o = new();
        Pocket from = Pocket.Listing(l.Id);
        // The buyer pays the seller the sale less the fee, and pays the fee through PayFee, so the
        // fee's holder and crown cuts come out of the buyer's bank.
        PayFee(
            o.Plan.Money(Pocket.Bank(buyer), Pocket.Bank(l.Owner), sale - fee, "broker_sale"),
            Pocket.Bank(buyer),
            fee,
            l.System,
            l.Body,
            l.Owner
        );
        if (toSystem == l.System && toBody == l.Body)
        {
            Deliver(view, o, from, buyer, l.System, l.Body, l.Item, quantity, now);
        }
        else
        {
            // The parcel is owned by the seller and carries no COD, so it is delivered on arrival.
            Parcel p = new()
            {
                Id = parcelId,
                Owner = l.Owner,
                System = l.System,
                Body = l.Body,
                Opened = now,
                To = buyer,
                ToSystem = toSystem,
                ToBody = toBody,
                Item = l.Item,
                Quantity = quantity,
                Shipping = shipping,
                Arrives = arrives,
            };
            o.Plan.Money(Pocket.Bank(buyer), Pocket.Sink, shipping, "shipping")
                .Goods(from, Pocket.Parcel(p.Id), l.Item, quantity, "ship");
            Set(o, null, p);
        }

        double rest = l.Quantity - quantity;
        // A remainder within 1e-9 removes the listing. Otherwise it keeps its id with the smaller
        // quantity.
        Set(o, l, rest <= 1e-9 ? null : l with { Quantity = rest });
        return o;
    }

    /// <summary>
    /// A synthetic buyer's partial buy from a fixed listing at a markup:
    /// capped by the listing and by what the buyer can pay at the markup, the
    /// goods go to the local NPC pocket, the seller is credited the sale less
    /// the sale fee, and the markup over the sale goes to the sink. A partial
    /// buy leaves the remainder as the same listing.
    /// </summary>
    public Outcome DrawForOrder(IHoldings h, Guid buyer, Guid listingId, double quantity, double markup, long now)
    {
        if (Get<Listing>(listingId) is not { Auction: false } l)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (now >= l.Ends)
        {
            return Outcome.No(ExchangeRefusal.Closed);
        }

        if (l.Owner == buyer || !double.IsFinite(quantity) || quantity <= 0)
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        quantity = Math.Min(quantity, l.Quantity);

        // A buyer that cannot afford the whole quantity at the markup takes
        // what its purse meets, in whole thousandths.
        double purse = h.Has(Pocket.Bank(buyer), "cr");
        // This check uses the same ceiling as buyerOwes below, so a purse that just meets the full
        // cost keeps the whole quantity.
        if (Math.Ceiling(l.Price * quantity * markup - 1e-6) > purse)
        {
            // The quantity is cut down to whole thousandths of what the purse pays at the
            // marked-up price. Example: price 100, markup 1.2 and purse 1000 give 1000/120 =
            // 8.333…, which becomes 8.333.
            quantity = Math.Floor(purse / Math.Max(1e-9, l.Price * markup) * 1000) / 1000;
        }

        if (quantity <= 1e-6)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }

        long sale = (long)Math.Ceiling(l.Price * quantity - 1e-9);
        // Never less than the sale. A markup below 1 still pays the full sale, and only a markup
        // above 1 adds an excess.
        long buyerOwes = Math.Max(sale, (long)Math.Ceiling(l.Price * quantity * markup - 1e-6));
        long fee = SaleFeeOf(l.Owner, sale);
        Outcome o = new();
        // The markup excess over the sale goes to the sink along with the fee's remainder, through
        // toSinkToo.
        PayFee(
            o.Plan.Money(Pocket.Bank(buyer), Pocket.Bank(l.Owner), sale - fee, "broker_sale"),
            Pocket.Bank(buyer),
            fee,
            l.System,
            l.Body,
            l.Owner,
            buyerOwes - sale
        )
            .Goods(Pocket.Listing(l.Id), Pocket.Npc(l.System, l.Body), l.Item, quantity, "yard_order");

        double rest = l.Quantity - quantity;
        Set(o, l, rest <= 1e-9 ? null : l with { Quantity = rest });
        return o;
    }

    /// <summary>
    /// The local NPC pocket buys from a fixed listing at its price: the
    /// seller is credited the sale less the sale fee and the goods go to the
    /// NPC pocket. A partial buy leaves the remainder as the same listing.
    /// </summary>
    public Outcome DrawForInsurer(Guid listingId, double quantity, long now)
    {
        if (Get<Listing>(listingId) is not { Auction: false } l)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }
        if (now >= l.Ends)
        {
            return Outcome.No(ExchangeRefusal.Closed);
        }
        if (!double.IsFinite(quantity) || quantity <= 0)
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }
        quantity = Math.Min(quantity, l.Quantity);
        long sale = (long)Math.Ceiling(l.Price * quantity - 1e-9);
        long fee = SaleFeeOf(l.Owner, sale);
        Outcome o = new();
        o.Plan.Money(Pocket.Npc(l.System, l.Body), Pocket.Bank(l.Owner), sale - fee, "broker_sale")
            .Goods(Pocket.Listing(l.Id), Pocket.Npc(l.System, l.Body), l.Item, quantity, "yard_order");
        double rest = l.Quantity - quantity;
        Set(o, l, rest <= 1e-9 ? null : l with { Quantity = rest });
        return o;
    }

    /// <summary>
    /// Bid on an auction: hold the whole amount; refund the prior high bidder at once. A bid inside the final minute pushes the end time out by a minute.
    /// </summary>
    public Outcome Bid(IHoldings h, Guid bidder, Guid listingId, long amount, long now)
    {
        if (Get<Listing>(listingId) is not { Auction: true } l)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (now >= l.Ends)
        {
            return Outcome.No(ExchangeRefusal.Closed);
        }

        if (l.Owner == bidder)
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        if (amount < MarketRules.NextBid(l))
        {
            return Outcome.No(ExchangeRefusal.BidTooLow);
        }

        // The incumbent's standing bid is refunded in the same plan: only
        // the difference above it has to be in the bank.
        long already = l.TopBidder == bidder ? l.TopBid : 0;
        // Example: the incumbent raising its own 500 to 600 needs only 100 in the bank, because
        // the 500 is refunded in the same plan.
        if (h.Has(Pocket.Bank(bidder), "cr") < amount - already)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }

        Outcome o = new();
        Pocket locker = Pocket.Listing(l.Id);
        if (l.TopBidder is Guid prior && l.TopBid > 0)
        {
            o.Plan.Money(locker, Pocket.Bank(prior), l.TopBid, "refund");
        }

        o.Plan.Money(Pocket.Bank(bidder), locker, amount, "bid");
        // A bid with 60 seconds or less left pushes the end out by 60 seconds, so each late bid
        // reopens a minute.
        long ends = l.Ends - now <= 60 ? l.Ends + 60 : l.Ends;
        Set(o, l, l with { TopBid = amount, TopBidder = bidder, Bids = l.Bids + 1, Ends = ends });
        return o;
    }

    // =====================================================================
    // Buy orders (escrow = price×quantity held in the order's own pocket)
    // =====================================================================

    /// <summary>
    /// Place a standing buy order, escrow price×quantity and charge the listing fee.
    /// </summary>
    public Outcome PlaceOrder(
        IHoldings h,
        Guid id,
        Guid buyer,
        uint system,
        uint body,
        string item,
        double quantity,
        long price,
        int days,
        bool remote,
        int localLimit,
        int remoteLimit,
        long now
    )
    {
        if (
            item.Length == 0
            || !double.IsFinite(quantity)
            || quantity <= 0
            || quantity > 1_000_000
            || price <= 0
            || price > 1_000_000_000
            || days < 1
            || days > 30
            || _entries.ContainsKey(id)
        )
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        var open = OpenOrders(buyer).ToList();
        if (open.Count >= localLimit || remote && open.Count(e => e is Listing { Remote: true } or BuyOrder { Remote: true }) >= remoteLimit)
        {
            return Outcome.No(ExchangeRefusal.ListingLimit);
        }

        // The escrow is exact money, but fractional tonnage times a price
        // generally is not exactly representable as a double: ceil only the
        // money. The order fee belongs in the same reservation.
        long buyerEscrow = (long)Math.Ceiling(price * quantity - 1e-9);
        long fee = ListingFeeOf(buyer, buyerEscrow, days);
        if (h.Has(Pocket.Bank(buyer), "cr") < buyerEscrow + fee)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }

        BuyOrder b = new()
        {
            Id = id,
            Owner = buyer,
            System = system,
            Body = body,
            Opened = now,
            Item = item,
            Quantity = quantity,
            Price = price,
            Escrow = buyerEscrow,
            Ends = now + days * 86400,
            Remote = remote,
        };
        Outcome o = new();
        o.Plan.Money(Pocket.Bank(buyer), Pocket.Order(id), buyerEscrow, "order")
            .Money(Pocket.Bank(buyer), Pocket.Sink, fee, "listing");
        Set(o, null, b);
        return o;
    }

    /// <summary>Find the best standing buy order matching (system, body, item) that the seller may fill: highest price, then oldest.</summary>
    public BuyOrder? BestOrder(uint system, uint body, string item, Guid seller, long now) =>
        All<BuyOrder>()
            .Where(b =>
                b.System == system
                && b.Body == body
                && b.Item == item
                && b.Owner != seller
                && b.Ends > now
                && b.Quantity > 1e-9
            )
            .OrderByDescending(b => b.Price)
            .ThenBy(b => b.Opened)
            .ThenBy(b => b.Id)
            .FirstOrDefault();

    /// <summary>
    /// Fill a standing buy order from a named pocket: the matching escrow
    /// slice goes to the seller less the sale fee, the goods to the buyer's
    /// storage. The remainder stays open.
    /// </summary>
    public Outcome Fill(IStorageView view, Guid seller, Guid orderId, Pocket from, double quantity, long now)
    {
        if (Get<BuyOrder>(orderId) is not { } b || b.Ends <= now)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (b.Owner == seller || !double.IsFinite(quantity) || quantity <= 0)
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        quantity = Math.Min(quantity, b.Quantity);
        if (view.Has(from, b.Item) < quantity - 1e-6)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCargo);
        }

        // Within the tolerance above, selling to an order never moves more
        // than the seller holds.
        quantity = Math.Min(quantity, view.Has(from, b.Item));

        double rest = b.Quantity - quantity;
        // A partial fill pays the floor of price×quantity, capped at what escrow is left. The last
        // fill takes the whole remaining escrow, so the rounding from the ceiling at placement
        // reaches the seller. Example: price 7, quantity 2.5 gives escrow ceil(17.5) = 18. Filling
        // 1.2 pays floor(8.4) = 8, leaving 1.3 and 10 in escrow. The last fill then pays 10, not
        // 9.1.
        long pay = rest <= 1e-9 ? b.Escrow : Math.Min(b.Escrow, (long)Math.Floor(b.Price * quantity + 1e-9));
        long fee = SaleFeeOf(seller, pay);
        Outcome o = new();
        PayFee(
            o.Plan.Money(Pocket.Order(b.Id), Pocket.Bank(seller), pay - fee, "broker_sale"),
            Pocket.Order(b.Id),
            fee,
            b.System,
            b.Body,
            seller
        );
        Deliver(view, o, from, b.Owner, b.System, b.Body, b.Item, quantity, now);

        Set(o, b, rest <= 1e-9 ? null : b with { Quantity = rest, Escrow = b.Escrow - pay });
        return o;
    }

    /// <summary>
    /// Sell into the best matching buy orders — at most <c>orders</c> of them,
    /// highest price first — until the quantity is used up. Each filled slice
    /// pays the seller less the sale fee; remainders stay open.
    /// </summary>
    public Outcome FillBest(
        IStorageView view,
        Guid seller,
        uint system,
        uint body,
        string item,
        Pocket from,
        double quantity,
        int orders,
        Func<BuyOrder, bool> allowed,
        long now
    )
    {
        if (
            !double.IsFinite(quantity)
            || quantity <= 0
            || orders < 1
        )
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        List<BuyOrder> candidates =
        [
            .. All<BuyOrder>()
            .Where(b =>
                b.System == system
                && b.Body == body
                && b.Item == item
                && b.Owner != seller
                && b.Ends > now
                && b.Quantity > 1e-9
                && allowed(b)
            )
            .OrderByDescending(b => b.Price)
            .ThenBy(b => b.Opened)
            .ThenBy(b => b.Id)
            .Take(orders),
        ];
        if (candidates.Count == 0)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        // The sale serves what is really there.
        quantity = Math.Min(quantity, view.Has(from, item));
        if (quantity <= 1e-9)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCargo);
        }

        Outcome o = new();
        // Candidates are filled best first until the quantity runs out. Orders past the first
        // `orders` are never touched.
        foreach (BuyOrder b in candidates)
        {
            double filled = Math.Min(quantity, b.Quantity);
            if (filled <= 1e-9)
            {
                break;
            }

            double rest = b.Quantity - filled;
            // Same slice rule as Fill: floor for a partial slice, and the whole remaining escrow
            // when the order empties.
            long pay =
                rest <= 1e-9 ? b.Escrow : Math.Min(b.Escrow, (long)Math.Floor(b.Price * filled + 1e-9));
            long fee = SaleFeeOf(seller, pay);
            PayFee(
                o.Plan.Money(Pocket.Order(b.Id), Pocket.Bank(seller), pay - fee, "broker_sale"),
                Pocket.Order(b.Id),
                fee,
                b.System,
                b.Body,
                seller
            );
            Deliver(view, o, from, b.Owner, b.System, b.Body, b.Item, filled, now);
            Set(o, b, rest <= 1e-9 ? null : b with { Quantity = rest, Escrow = b.Escrow - pay });
            quantity -= filled;
        }

        return o;
    }

    // =====================================================================
    // Parcels
    // =====================================================================

    /// <summary>
    /// Send goods and money as one parcel. With a positive <c>cod</c> the
    /// collector pays that amount and the shipping on collection; otherwise
    /// the sender pays the shipping now.
    /// </summary>
    public Outcome Send(
        IHoldings h,
        Guid id,
        Guid sender,
        Guid to,
        Pocket from,
        uint fromSystem,
        uint fromBody,
        uint toSystem,
        uint toBody,
        string item,
        double quantity,
        long money,
        long cod,
        long shipping,
        long arrives,
        long now
    )
    {
        // An item must come with a positive quantity and vice versa. A parcel must carry goods or
        // money, and COD needs goods.
        if (
            to == sender
            || money < 0
            || cod < 0
            || shipping < 0
            || _entries.ContainsKey(id)
            || (item.Length == 0) != (quantity <= 0)
            || (quantity <= 0 && money <= 0)
            || (cod > 0 && quantity <= 0)
            || !double.IsFinite(quantity)
            || quantity > 1_000_000
        )
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        if (quantity > 0 && h.Has(from, item) < quantity - 1e-6)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCargo);
        }

        // Within the tolerance above, the parcel carries what is really held.
        if (quantity > 0)
        {
            quantity = Math.Min(quantity, h.Has(from, item));
        }

        // With COD the collector pays the shipping later, so only the money is checked now.
        long upFront = money + (cod > 0 ? 0 : shipping);
        if (h.Has(Pocket.Bank(sender), "cr") < upFront)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }

        Parcel p = new()
        {
            Id = id,
            Owner = sender,
            System = fromSystem,
            Body = fromBody,
            Opened = now,
            To = to,
            ToSystem = toSystem,
            ToBody = toBody,
            Item = item,
            Quantity = Math.Max(0, quantity),
            Money = money,
            Cod = cod,
            Shipping = shipping,
            Arrives = arrives,
        };
        Outcome o = new();
        Pocket stored = Pocket.Parcel(id);
        if (quantity > 0)
        {
            o.Plan.Goods(from, stored, item, quantity, "mail");
        }

        o.Plan.Money(Pocket.Bank(sender), stored, money, "mail");
        if (cod == 0)
        {
            o.Plan.Money(Pocket.Bank(sender), Pocket.Sink, shipping, "shipping");
        }

        Set(o, null, p);
        return o;
    }

    /// <summary>
    /// Collect a waiting parcel: pay its COD, its shipping and the storage
    /// fee, receive its goods and money. The sender is paid the COD less the
    /// sale fee. Refused before anything moves if the collector is short.
    /// </summary>
    public Outcome Collect(IStorageView view, Guid collector, Guid parcelId, long now)
    {
        if (Get<Parcel>(parcelId) is not { State: ParcelState.Waiting } p)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (p.To != collector)
        {
            return Outcome.No(ExchangeRefusal.NotYours);
        }

        // A COD parcel pays storage for the time it has waited.
        long storageFee =
            p.Cod > 0
                ? MarketRules.CustodyFee(p.Quantity * UnitTonnes(p.Item), now - p.ArrivedAt)
                : 0;
        long toPay = p.Cod + p.Shipping + storageFee;
        if (view.Has(Pocket.Bank(collector), "cr") < toPay)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }

        Outcome o = new();
        // The COD is the sender's sale. The sale fee, the shipping and the storage fee all go to
        // the sink with no holder or crown split.
        long fee = SaleFeeOf(p.Owner, p.Cod);
        o.Plan.Money(Pocket.Bank(collector), Pocket.Bank(p.Owner), p.Cod - fee, "cod")
            .Money(Pocket.Bank(collector), Pocket.Sink, fee + p.Shipping + storageFee, "cod_fees");
        Deliver(view, o, Pocket.Parcel(p.Id), collector, p.ToSystem, p.ToBody, p.Item, p.Quantity, now);
        o.Plan.Money(Pocket.Parcel(p.Id), Pocket.Bank(collector), p.Money, "mail");
        Set(o, p, null);
        return o;
    }

    /// <summary>
    /// Refuse a waiting parcel: it returns to its sender, who pays the return shipping.
    /// </summary>
    public Outcome Decline(IHoldings h, Guid collector, Guid parcelId, long returnShipping, long arrives, long now)
    {
        if (Get<Parcel>(parcelId) is not { State: ParcelState.Waiting } p)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (p.To != collector)
        {
            return Outcome.No(ExchangeRefusal.NotYours);
        }

        Outcome o = new();
        Return(h, o, p, returnShipping, arrives);
        return o;
    }

    // Book one return leg, paying it only out of what the sender has —
    // balance plus what this outcome already moves — so a forced return is
    // never a debt.
    private static void Return(IHoldings h, Outcome o, Parcel p, long returnShipping, long arrives)
    {
        // The sender pays at most its bank balance plus what this outcome already nets into that
        // bank. Math.Max below keeps a negative result from booking a reverse move.
        long pay = Math.Min(returnShipping, (long)h.Has(Pocket.Bank(p.Owner), "cr") + o.Plan.Net(Pocket.Bank(p.Owner)));
        o.Plan.Money(Pocket.Bank(p.Owner), Pocket.Sink, Math.Max(0, pay), "shipping");
        // COD and shipping are cleared, so the return leg is not collected again and Depart has
        // nothing left to strip.
        Set(
            o,
            p,
            p with
            {
                State = ParcelState.Returning,
                Arrives = arrives,
                Cod = 0,
                Shipping = 0,
            }
        );
    }

    /// <summary>
    /// Collect a custody lot into a pocket. An overflow lot pays the storage
    /// fee for the time it was held; a lot into storage is refused when the
    /// locker cannot take it whole.
    /// </summary>
    public Outcome CollectCustody(IStorageView view, Guid owner, Guid lotId, Pocket to, long now)
    {
        if (Get<CustodyLot>(lotId) is not { } lot)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (lot.Owner != owner)
        {
            return Outcome.No(ExchangeRefusal.NotYours);
        }
        double bulk = lot.Items.Sum(i => i.Quantity * UnitTonnes(i.Item));
        // Only overflow lots pay for the time held. Origin-facility and won-no-room lots are free.
        long fee = lot.Source == CustodySource.Overflow
            ? MarketRules.CustodyFee(bulk, now - lot.Opened)
            : 0;
        if (view.Has(Pocket.Bank(owner), "cr") < fee)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }
        Outcome o = new();
        // The capacity check reads the stored tonnage directly. This outcome has planned no goods
        // moves yet, so nothing else needs counting.
        if (to.Kind == PocketKind.Storage && view.StorageTonnes(owner, to.System, to.Body) + bulk > 5000.000001)
        {
            return Outcome.No(ExchangeRefusal.StorageFull);
        }
        o.Plan.Money(Pocket.Bank(owner), Pocket.Sink, fee, "storage_fee");
        foreach (LotLine line in lot.Items)
        {
            o.Plan.Goods(Pocket.Custody(lot.Id), to, line.Item, line.Quantity, "collect");
        }

        Set(o, lot, null);
        return o;
    }

    /// <summary>Put goods into a custody lot with a deadline.</summary>
    public Outcome Hold(Pocket from, Guid owner, uint system, uint body, IReadOnlyList<LotLine> items, CustodySource source, Guid id, long now)
    {
        // Same deadlines as Deliver: 10 days for won-no-room lots, 30 days otherwise.
        Outcome o = new();
        int days = source switch
        {
            CustodySource.OriginFacility => 30,
            CustodySource.WonNoRoom => 10,
            _ => 30,
        };
        CustodyLot lot = new()
        {
            Id = id,
            Owner = owner,
            System = system,
            Body = body,
            Opened = now,
            Items = items,
            Source = source,
            Deadline = now + days * 86400,
        };
        foreach (LotLine line in items)
        {
            o.Plan.Goods(from, Pocket.Custody(id), line.Item, line.Quantity, "custody");
        }

        Set(o, null, lot);
        return o;
    }

    // =====================================================================
    // Stock targets
    // =====================================================================

    public Outcome SetTarget(StockTarget t, int limit)
    {
        if (
            t.Item.Length == 0
            || !double.IsFinite(t.Target)
            || t.Target <= 0
            || t.Target > 1_000_000
            || t.MaxPrice <= 0
            || t.Allowance <= 0
            || t.SecondPrice < 0
        )
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        StockTarget? old = Get<StockTarget>(t.Id);
        if (old is not null && old.Owner != t.Owner)
        {
            return Outcome.No(ExchangeRefusal.NotYours);
        }

        // The per-planet limit only applies to new targets. An edit never counts against it.
        if (old is null && Of<StockTarget>(t.Owner).Count(x => x.Planet == t.Planet) >= limit)
        {
            return Outcome.No(ExchangeRefusal.ListingLimit);
        }

        Outcome o = new();
        // Editing a target keeps its spending, its opening time and its last fill, so an edit
        // never resets the allowance or the second-price clock.
        Set(o, old, old is null ? t : t with { Spent = old.Spent, Opened = old.Opened, LastFilled = old.LastFilled });
        return o;
    }

    public Outcome RemoveEntry(Guid owner, Guid id)
    {
        if (
            !_entries.TryGetValue(id, out ExchangeEntry? e)
            || e is not StockTarget
        )
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (e.Owner != owner)
        {
            return Outcome.No(ExchangeRefusal.NotYours);
        }

        Outcome o = new();
        Set(o, e, null);
        return o;
    }

    /// <summary>The quantity a standing target still wants bought, and the price it pays — past the allowance, nothing to spend.</summary>
    public static (double quantity, long price) Wanted(StockTarget t, double onHand, double onTheWay, long now)
    {
        // Stock on hand and on the way both count against the target. Example: target 100, 30 held
        // and 20 on the way leave 50 needed. With allowance 1000, 400 spent and price 15,
        // floor(600/15) = 40 is wanted.
        double need = t.Target - onHand - onTheWay;
        // The second price applies only when it is higher than the max price and a full day has
        // passed since the target opened or last filled.
        long price = t.SecondPrice > t.MaxPrice && now - Math.Max(t.Opened, t.LastFilled) >= 86400
            ? t.SecondPrice
            : t.MaxPrice;
        long left = t.Allowance - t.Spent;
        // A need under one unit, an allowance used up, or no price all want nothing. The price is
        // still returned.
        return need < 1 || left <= 0 || price <= 0
            ? (0, price)
            : (Math.Min(need, Math.Floor(left / (double)price)), price);
    }

    public Outcome Charge(Guid id, long spent, long now)
    {
        if (Get<StockTarget>(id) is not { } t)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        var o = new Outcome();
        Set(o, t, t with { Spent = t.Spent + spent, LastFilled = now });
        return o;
    }

    // =====================================================================
    // Colonial relocation
    // =====================================================================

    public Outcome Relocate(
        IHoldings h,
        Guid id,
        Guid owner,
        uint fleetId,
        uint fromSystem,
        uint fromBody,
        uint toSystem,
        uint toBody,
        long fee,
        long arrives,
        long now
    )
    {
        // A fleet can have only one relocation at a time, and the move must change place.
        if (All<Relocation>().Any(r => r.FleetId == fleetId)
            || (fromSystem == toSystem && fromBody == toBody))
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }
        if (h.Has(Pocket.Bank(owner), "cr") < fee)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        }
        Relocation r =
            new()
            {
                Id = id,
                Owner = owner,
                System = fromSystem,
                Body = fromBody,
                Opened = now,
                FleetId = fleetId,
                ToSystem = toSystem,
                ToBody = toBody,
                Fee = fee,
                Arrives = arrives,
            };
        Outcome o = new();
        o.Plan.Money(Pocket.Bank(owner), Pocket.Sink, fee, "relocation");
        Set(o, null, r);
        return o;
    }

    public bool Relocating(uint fleetId) => All<Relocation>().Any(r => r.FleetId == fleetId);

    // =====================================================================
    // Contracts
    // =====================================================================

    /// <summary>The contracts a poster has posted, of any kind.</summary>
    public IEnumerable<DeliveryContract> ContractsOf(Guid poster) => Of<DeliveryContract>(poster);

    /// <summary>The open contracts at a place.</summary>
    public IEnumerable<DeliveryContract> OpenContractsAt(uint system, uint body) =>
        All<DeliveryContract>()
            .Where(c => c.State == ContractState.Open && c.System == system && c.Body == body);

    /// <summary>The hunts a pilot has taken.</summary>
    public IEnumerable<DeliveryContract> HuntsOf(Guid hunter) =>
        All<DeliveryContract>()
            .Where(c => c.Kind == ContractKind.Hunter && c.State == ContractState.Taken && c.Carrier == hunter);

    /// <summary>The contracts that name a pilot as their target.</summary>
    public IEnumerable<DeliveryContract> ContractsOn(Guid target) =>
        All<DeliveryContract>().Where(c => c.Target == target);

    /// <summary>Shared refusal logic: the amounts, the duration, the count against each desk's cap, and enough cash.</summary>
    private ExchangeRefusal PostRefusal(
        IHoldings h, Guid id, Guid poster, ContractKind kind, int deskRank, long reward, long ends, long now)
    {
        // A contract must run between one hour and 30 days, and the id must be unused.
        if (reward <= 0 || reward > 1_000_000_000 || ends - now < 3_600 || ends - now > 30 * 86400
            || _entries.ContainsKey(id))
            return ExchangeRefusal.Invalid;
        // Contracts count against the cap of every kind MarketRules treats as the same limit.
        if (ContractsOf(poster).Count(k => MarketRules.SameLimit(k.Kind, kind)) >= MarketRules.ContractLimit(kind, deskRank))
            return ExchangeRefusal.ListingLimit;
        // Cash is checked last, so a caller can report a cargo shortage before a credit shortage.
        return h.Has(Pocket.Bank(poster), "cr") < reward ? ExchangeRefusal.NotEnoughCredits : ExchangeRefusal.None;
    }

    public Outcome PostContract(
        IHoldings h,
        Guid id,
        Guid poster,
        uint fromSystem,
        uint fromBody,
        uint toSystem,
        uint toBody,
        string item,
        double quantity,
        long reward,
        long ends,
        long now,
        bool openCargo = false,
        int deskRank = 0,
        long npcAt = 0
    )
    {
        // A destination body of 0 is refused, as is a destination equal to the origin.
        if (item.Length == 0 || !double.IsFinite(quantity) || quantity <= 0 || quantity > 1_000_000
            || (fromSystem == toSystem && fromBody == toBody) || toBody == 0)
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        // A handover time, when set, must fall strictly between now and the end.
        if (npcAt != 0
            && (npcAt <= now || npcAt >= ends))
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        // Invalid and over-limit refuse at once. A credit refusal waits until the cargo check has
        // run.
        ExchangeRefusal posted = PostRefusal(h, id, poster, ContractKind.Delivery, deskRank, reward, ends, now);
        if (posted is ExchangeRefusal.Invalid or ExchangeRefusal.ListingLimit)
            return Outcome.No(posted);

        // A delivery contract holds the poster's goods and the reward in one
        // escrow.
        Pocket locker = Pocket.Storage(poster, fromSystem, fromBody);

        if (h.Has(locker, item) < quantity - 1e-6)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCargo);
        }

        quantity = Math.Min(quantity, h.Has(locker, item));

        if (posted != ExchangeRefusal.None)
        {
            return Outcome.No(posted);
        }

        DeliveryContract c =
            new()
            {
                Id = id,
                Owner = poster,
                System = fromSystem,
                Body = fromBody,
                Opened = now,
                Item = item,
                Quantity = quantity,
                ToSystem = toSystem,
                ToBody = toBody,
                Reward = reward,
                Ends = ends,
                OpenCargo = openCargo,
                NpcAt = npcAt,
            };
        Outcome o = new();
        o.Plan.Goods(locker, Pocket.Contract(id), item, quantity, "contract")
            .Money(Pocket.Bank(poster), Pocket.Contract(id), reward, "contract");
        Set(o, null, c);
        return o;
    }

    /// <summary>
    /// Post a supply contract: only the reward goes into escrow; the taker
    /// brings the goods.
    /// </summary>
    public Outcome PostSupply(
        IHoldings h,
        Guid id,
        Guid poster,
        uint atSystem,
        uint atBody,
        uint toSystem,
        uint toBody,
        string item,
        double quantity,
        long reward,
        long ends,
        long now
    )
    {
        if (
            item.Length == 0
            || !double.IsFinite(quantity)
            || quantity <= 0
            || quantity > 1_000_000
            || toBody == 0
        )
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        ExchangeRefusal posted = PostRefusal(h, id, poster, ContractKind.Supply, 0, reward, ends, now);
        if (posted != ExchangeRefusal.None)
            return Outcome.No(posted);

        DeliveryContract c = new()
        {
            Id = id,
            Owner = poster,
            System = atSystem,
            Body = atBody,
            Opened = now,
            Kind = ContractKind.Supply,
            Item = item,
            Quantity = quantity,
            ToSystem = toSystem,
            ToBody = toBody,
            Reward = reward,
            Ends = ends,
        };
        Outcome o = new();
        o.Plan.Money(Pocket.Bank(poster), Pocket.Contract(id), reward, "contract");
        Set(o, null, c);
        return o;
    }

    /// <summary>Post a bounty or a hunt: the reward goes into escrow. A bounty
    /// must name a target; nobody posts one on themselves. A hunt keeps its
    /// region.</summary>
    public Outcome PostWanted(
        IHoldings h, Guid id, Guid poster, ContractKind kind, uint atSystem, uint atBody,
        uint region, Guid? target, string targetName, long reward, long ends, long now)
    {
        if (kind is not (ContractKind.Bounty or ContractKind.Hunter)
            || target == poster || (kind == ContractKind.Bounty && target is null))
            return Outcome.No(ExchangeRefusal.Invalid);

        ExchangeRefusal posted = PostRefusal(h, id, poster, kind, 0, reward, ends, now);
        if (posted != ExchangeRefusal.None)
            return Outcome.No(posted);

        DeliveryContract c = new()
        {
            Id = id,
            Owner = poster,
            System = atSystem,
            Body = atBody,
            Opened = now,
            Kind = kind,
            Item = "",
            Target = target,
            TargetName = target is null ? "" : targetName,
            ToSystem = kind == ContractKind.Hunter ? region : 0,
            Reward = reward,
            Ends = ends,
        };
        Outcome o = new();
        o.Plan.Money(Pocket.Bank(poster), Pocket.Contract(id), reward, "contract");
        Set(o, null, c);
        return o;
    }

    public Outcome TakeContract(Guid carrier, Guid id, long now, IHoldings? h = null)
    {
        if (Get<DeliveryContract>(id) is not { State: ContractState.Open } c || now >= c.Ends)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        // Nobody takes a contract they posted or that names them; a bounty is
        // paid to its claimants and never taken.
        if (c.Owner == carrier || c.Target == carrier || c.Kind == ContractKind.Bounty)
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        Outcome o = new();
        // A delivery taker posts a carry deposit, and an open cargo goes
        // aboard, leaving the contract's own pocket.
        long deposit = c.Kind == ContractKind.Delivery
            ? MarketRules.ContractDeposit(c.Reward)
            : 0;
        // With no holdings given, the deposit is booked without a credit check.
        if (deposit > 0 && h is not null && h.Has(Pocket.Bank(carrier), "cr") < deposit)
            return Outcome.No(ExchangeRefusal.NotEnoughCredits);
        if (deposit > 0)
            o.Plan.Money(Pocket.Bank(carrier), Pocket.Contract(c.Id), deposit, "contract");
        // Only an open-cargo delivery moves its goods into the carrier's hold on taking.
        bool aboard = c.Kind == ContractKind.Delivery && c.OpenCargo;
        if (aboard)
            o.Plan.Goods(Pocket.Contract(c.Id), Pocket.Hold(carrier), c.Item, c.Quantity, "contract");
        Set(
            o,
            c,
            c with
            {
                State = ContractState.Taken,
                Carrier = carrier,
                TakenAt = now,
                Deposit = deposit,
                Aboard = aboard,
            }
        );
        return o;
    }

    /// <summary>Hand a taken contract back to the board; only its carrier may.
    /// The deposit goes to the poster. Cargo aboard comes back from the hold;
    /// if less than all of it comes back — the ship lost or the hold short —
    /// the reward is refunded, what came back is delivered to the poster and
    /// the contract closes.</summary>
    public Outcome ReleaseContract(
        Guid carrier,
        Guid id,
        IStorageView? h = null,
        bool shipLost = false,
        long now = 0
    )
    {
        if (Get<DeliveryContract>(id) is not { State: ContractState.Taken } c || c.Carrier != carrier)
            return Outcome.No(ExchangeRefusal.NoSuchEntry);

        Outcome o = new();
        // The carrier's deposit goes to the poster on every release.
        if (c.Deposit > 0)
            o.Plan.Money(Pocket.Contract(c.Id), Pocket.Bank(c.Owner), c.Deposit, "contract");
        DeliveryContract released =
            c with { State = ContractState.Open, Carrier = null, TakenAt = 0, Deposit = 0, Aboard = false };
        if (c.Aboard)
        {
            // A lost ship returns nothing; otherwise what the hold still
            // carries, up to the contract's quantity, comes back.
            double held = shipLost || h is null ? 0 : Math.Min(c.Quantity, h.Has(Pocket.Hold(carrier), c.Item));
            if (held > 1e-9)
                o.Plan.Goods(Pocket.Hold(carrier), Pocket.Contract(c.Id), c.Item, held, "contract");
            // A shortfall beyond the tolerance refunds the reward to the poster. What came back
            // goes to the poster at the origin, and the contract closes instead of reopening.
            if (held < c.Quantity - 1e-6)
            {
                o.Plan.Money(Pocket.Contract(c.Id), Pocket.Bank(c.Owner), c.Reward, "refund");
                if (held > 1e-9 && h is not null)
                    Deliver(h, o, Pocket.Contract(c.Id), c.Owner, c.System, c.Body, c.Item, held, now);
                Set(o, c, null);
                return o;
            }
        }
        Set(o, c, released);
        return o;
    }

    /// <summary>
    /// The taker completes a delivery contract: the goods — from the hold when
    /// carried aboard, from the contract otherwise — are delivered to the
    /// poster at the destination, and the reward plus the deposit is paid.
    /// </summary>
    public Outcome DeliverContract(IStorageView view, Guid carrier, Guid id, long now)
    {
        if (
            Get<DeliveryContract>(id) is not { State: ContractState.Taken } c
            || c.Carrier != carrier
            || c.Kind != ContractKind.Delivery
        )
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (now > c.Ends)
        {
            return Outcome.No(ExchangeRefusal.Closed);
        }

        // Cargo carried aboard must still be in the hold.
        Pocket from = c.Aboard ? Pocket.Hold(carrier) : Pocket.Contract(c.Id);
        if (c.Aboard && view.Has(from, c.Item) < c.Quantity - 1e-6)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCargo);
        }

        Outcome o = new();
        o.Plan.Money(Pocket.Contract(c.Id), Pocket.Bank(carrier), c.Reward + c.Deposit, "contract");
        Deliver(view, o, from, c.Owner, c.ToSystem, c.ToBody, c.Item, c.Quantity, now);
        Set(o, c, null);
        return o;
    }

    /// <summary>A supply contract completes with goods from one of the
    /// taker's own pockets; the goods go to the poster at the destination and
    /// the reward comes out of the escrow.</summary>
    public Outcome FillSupply(IStorageView view, Guid carrier, Guid id, Pocket from, long now)
    {
        if (
            Get<DeliveryContract>(id) is not { State: ContractState.Taken } c
            || c.Carrier != carrier
            || c.Kind != ContractKind.Supply
        )
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (now > c.Ends)
        {
            return Outcome.No(ExchangeRefusal.Closed);
        }

        if (from.Owner != carrier || view.Has(from, c.Item) < c.Quantity - 1e-6)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCargo);
        }

        Outcome o = new();
        o.Plan.Money(Pocket.Contract(c.Id), Pocket.Bank(carrier), c.Reward, "contract");
        Deliver(view, o, from, c.Owner, c.ToSystem, c.ToBody, c.Item, c.Quantity, now);
        Set(o, c, null);
        return o;
    }

    /// <summary>
    /// Pay a bounty or a hunt to its claimants, split evenly with the
    /// remainder to the first. A hunt pays only the carrier that took it.
    /// Neither the poster nor the target may be among the claimants.
    /// </summary>
    public Outcome PayWanted(Guid id, IReadOnlyList<Guid> claimants, long now)
    {
        if (Get<DeliveryContract>(id) is not { Kind: ContractKind.Bounty or ContractKind.Hunter } c
            || now > c.Ends || claimants.Count == 0)
            return Outcome.No(ExchangeRefusal.NoSuchEntry);

        // A hunt has one payee — the carrier that took it.
        if (c.Kind == ContractKind.Hunter && (c.State != ContractState.Taken || claimants.Count != 1 || claimants[0] != c.Carrier))
            return Outcome.No(ExchangeRefusal.NotYours);

        if (claimants.Contains(c.Owner) || c.Target is Guid target && claimants.Contains(target))
            return Outcome.No(ExchangeRefusal.Invalid);

        Outcome o = new();
        // Integer split with the remainder to the first claimant. Example: 100 among 3 pays 34, 33
        // and 33.
        long share = c.Reward / claimants.Count;
        for (int i = 0; i < claimants.Count; i++)
            o.Plan.Money(Pocket.Contract(c.Id), Pocket.Bank(claimants[i]), share + (i == 0 ? c.Reward - share * claimants.Count : 0), "contract");
        Set(o, c, null);
        return o;
    }

    /// <summary>
    /// Cancel an open contract: the reward and any deposit go back to the
    /// poster, and delivery goods not aboard go back to the poster's storage.
    /// Once taken, a contract cannot be cancelled.
    /// </summary>
    public Outcome CancelContract(IStorageView view, Guid owner, Guid id, long now)
    {
        if (Get<DeliveryContract>(id) is not { } c)
        {
            return Outcome.No(ExchangeRefusal.NoSuchEntry);
        }

        if (c.Owner != owner)
        {
            return Outcome.No(ExchangeRefusal.NotYours);
        }
        if (c.State != ContractState.Open)
        {
            return Outcome.No(ExchangeRefusal.Closed);
        }

        Outcome o = new();
        RefundContract(view, o, c, now);
        return o;
    }

    private void RefundContract(IStorageView view, Outcome o, DeliveryContract c, long now)
    {
        // The deposit is returned to the poster along with the reward.
        o.Plan.Money(Pocket.Contract(c.Id), Pocket.Bank(c.Owner), c.Reward + c.Deposit, "refund");
        // Delivery goods still in the contract go back to the poster.
        if (c.Kind == ContractKind.Delivery && !c.Aboard)
        {
            Deliver(view, o, Pocket.Contract(c.Id), c.Owner, c.System, c.Body, c.Item, c.Quantity, now);
        }
        Set(o, c, null);
    }

    // =====================================================================
    // Departure — an account leaves the exchange
    // =====================================================================

    /// <summary>
    /// Resolve <paramref name="account"/>'s exchange footprint as it departs,
    /// one <see cref="Outcome"/> per affected entry:
    /// <list type="bullet">
    ///   <item>Its listings close: a high bid by someone else is refunded,
    ///         its own bid money and the goods leave the books.</item>
    ///   <item>Its high bid on another's auction leaves the books and the
    ///         listing's bid record is cleared.</item>
    ///   <item>Its buy orders, custody lots, stock targets and relocations
    ///         close; escrow and goods leave the books.</item>
    ///   <item>Its posted contracts close: the reward and goods not aboard
    ///         leave the books, a carrier's deposit is refunded.</item>
    ///   <item>A contract it carries goes back to the board, its deposit to
    ///         the poster; with cargo aboard it closes and the poster gets
    ///         the reward back.</item>
    ///   <item>A contract that names it as target is refunded to the poster.</item>
    ///   <item>Parcels: its own returning parcels leave the books, its own
    ///         waiting parcels are delivered, its other parcels lose their
    ///         COD and shipping; parcels in transit or waiting for it are
    ///         sent back, arriving when <paramref name="returnShipping"/>
    ///         says.</item>
    /// </list>
    /// </summary>
    public List<Outcome> Depart(IStorageView view, Guid account, long now, Func<Parcel, (long, long)> returnShipping)
    {
        var outs = new List<Outcome>();
        // An empty account is treated as none and touches nothing.
        if (account == Guid.Empty)
        {
            return outs;
        }

        // Snapshot: the caller applies the outcomes after the walk.
        foreach (ExchangeEntry e in _entries.Values.ToArray())
        {
            var o = new Outcome();

            switch (e)
            {
                // Cases are tried in order, so an entry matching several, such as a contract the
                // account both posts and is the target of, is settled by the first.
                case Listing l when l.Owner == account:
                    // The high bidder is refunded only when it is someone else. Any other bid
                    // money on the listing leaves the books with the goods.
                    if (l.TopBidder is Guid bidder && l.TopBid > 0 && bidder != account)
                    {
                        o.Plan.Money(Pocket.Listing(l.Id), Pocket.Bank(bidder), l.TopBid, "refund");
                    }
                    else if (l.TopBid > 0)
                    {
                        o.Plan.Money(Pocket.Listing(l.Id), Pocket.Sink, l.TopBid, "departed");
                    }
                    o.Plan.Goods(Pocket.Listing(l.Id), Pocket.Sink, l.Item, l.Quantity, "departed");
                    Set(o, l, null);
                    break;

                // Only reached for listings owned by others, because the owner's case comes first.
                case Listing l when l.TopBidder == account:
                    // Another owner's auction with the departing account as
                    // the high bidder: the bid leaves and the record clears.
                    o.Plan.Money(Pocket.Listing(l.Id), Pocket.Sink, l.TopBid, "departed");
                    Set(o, l, l with { TopBid = 0, TopBidder = null, Bids = 0 });
                    break;

                case BuyOrder b when b.Owner == account:
                    o.Plan.Money(Pocket.Order(b.Id), Pocket.Sink, b.Escrow, "departed");
                    Set(o, b, null);
                    break;

                case CustodyLot c when c.Owner == account:
                    foreach (LotLine line in c.Items)
                    {
                        o.Plan.Goods(
                            Pocket.Custody(c.Id),
                            Pocket.Sink,
                            line.Item,
                            line.Quantity,
                            "departed"
                        );
                    }
                    Set(o, c, null);
                    break;

                case DeliveryContract c when c.Owner == account:
                    o.Plan.Money(Pocket.Contract(c.Id), Pocket.Sink, c.Reward, "departed");
                    if (c.Kind == ContractKind.Delivery && !c.Aboard)
                    {
                        o.Plan.Goods(
                            Pocket.Contract(c.Id),
                            Pocket.Sink,
                            c.Item,
                            c.Quantity,
                            "departed"
                        );
                    }
                    // The carrier gets its deposit back when the poster departs.
                    if (c.Deposit > 0 && c.Carrier is Guid carrier)
                    {
                        o.Plan.Money(Pocket.Contract(c.Id), Pocket.Bank(carrier), c.Deposit, "refund");
                    }
                    Set(o, c, null);
                    break;

                case DeliveryContract c when c.Carrier == account:
                    if (c.Deposit > 0)
                    {
                        o.Plan.Money(Pocket.Contract(c.Id), Pocket.Bank(c.Owner), c.Deposit, "contract");
                    }
                    // With cargo aboard the contract cannot go back to the board, so the reward is
                    // refunded and it closes.
                    if (c.Aboard)
                    {
                        o.Plan.Money(Pocket.Contract(c.Id), Pocket.Bank(c.Owner), c.Reward, "refund");
                        Set(o, c, null);
                    }
                    else
                    {
                        Set(o, c, c with { State = ContractState.Open, Carrier = null, TakenAt = 0, Deposit = 0 });
                    }
                    break;

                case DeliveryContract c when c.Target == account:
                    RefundContract(view, o, c, now);
                    break;

                case StockTarget or Relocation when e.Owner == account:
                    Set(o, e, null);
                    break;

                case Parcel { State: ParcelState.Returning } par when par.Owner == account:
                    o.Plan.Goods(
                        Pocket.Parcel(par.Id),
                        Pocket.Sink,
                        par.Item,
                        par.Quantity,
                        "departed"
                    ).Money(Pocket.Parcel(par.Id), Pocket.Sink, par.Money, "departed");
                    Set(o, par, null);
                    break;

                case Parcel { State: ParcelState.Waiting } par when par.Owner == account:
                    Deliver(view, o, Pocket.Parcel(par.Id), par.To, par.ToSystem, par.ToBody, par.Item, par.Quantity, now);
                    o.Plan.Money(Pocket.Parcel(par.Id), Pocket.Bank(par.To), par.Money, "mail");
                    Set(o, par, null);
                    break;

                case Parcel par when par.Owner == account:
                    if (par.Cod == 0 && par.Shipping == 0)
                    {
                        // A parcel with no COD or shipping has nothing to clear, so no empty
                        // outcome is added.
                        continue;
                    }
                    Set(o, par, par with { Cod = 0, Shipping = 0 });
                    break;

                case Parcel { State: ParcelState.InTransit or ParcelState.Waiting } par when par.To == account:
                    // The departing recipient's parcels return at no shipping cost to the sender.
                    // Only the arrival time is taken from returnShipping.
                    Return(view, o, par, 0, returnShipping(par).Item2);
                    break;

                default:
                    continue;
            }

            outs.Add(o);
        }

        return outs;
    }

    /// <summary>
    /// Counts the entries <paramref name="account"/> is involved in: what it
    /// owns (bar its own COD-free parcels in transit), auctions it leads,
    /// parcels in transit or waiting for it, and contracts it carries or is
    /// the target of.
    /// </summary>
    public int Involving(Guid account)
    {
        // The account's own COD-free parcels in transit are not counted. Those in any other state
        // are.
        return _entries.Values.Count(e =>
            e.Owner == account && e is not Parcel { State: ParcelState.InTransit, Cod: 0 }
            || e is Listing l && l.TopBidder == account
            || e is Parcel { State: ParcelState.InTransit or ParcelState.Waiting } p && p.To == account
            || e is DeliveryContract c && (c.Carrier == account || c.Target == account));
    }

    /// <summary>The due work at <paramref name="now"/>, one outcome per entry
    /// that settles: listings and orders past their end, auctions sold to
    /// their high bidder, parcels arriving, waiting too long or returning,
    /// custody lots past their deadline, contracts past their end or handed
    /// to an NPC carrier, and relocations arriving.</summary>
    public List<Outcome> Due(IStorageView view, long now, Func<Parcel, (long cost, long arrives)> returnShipping, Func<DeliveryContract, (long shipping, long arrives)>? npcShipping = null)
    {
        var outs = new List<Outcome>();
        foreach (ExchangeEntry e in _entries.Values.ToArray())
        {
            var o = new Outcome();
            switch (e)
            {
                // An auction sells when it has a high bidder whose bid meets the reserve.
                // Otherwise Close returns the goods and refunds any bid.
                case Listing { Auction: true } l when now >= l.Ends:
                    if (l.TopBidder is Guid winner && l.TopBid >= l.Reserve)
                    {
                        long fee = SaleFeeOf(l.Owner, l.TopBid);
                        PayFee(
                            o.Plan.Money(Pocket.Listing(l.Id), Pocket.Bank(l.Owner), l.TopBid - fee, "auction_sale"),
                            Pocket.Listing(l.Id), fee, l.System, l.Body, l.Owner
                        );
                        // NoRoom runs after the fee moves are planned. Those are money and do not
                        // count toward tonnage.
                        Deliver(view, o, Pocket.Listing(l.Id), winner, l.System, l.Body, l.Item, l.Quantity, now, NoRoom(view, o, winner, l));
                        Set(o, l, null);
                    }
                    else
                    {
                        Close(view, o, l, now);
                    }
                    break;

                case Listing l when now >= l.Ends:
                    Close(view, o, l, now);
                    break;

                case BuyOrder b when now >= b.Ends:
                    Close(view, o, b, now);
                    break;

                case Parcel { State: ParcelState.InTransit } p when now >= p.Arrives:
                    // A COD parcel waits for collection. Any other parcel is delivered at once.
                    if (p.Cod > 0)
                    {
                        Set(o, p, p with { State = ParcelState.Waiting, ArrivedAt = now });
                    }
                    else
                    {
                        Deliver(view, o, Pocket.Parcel(p.Id), p.To, p.ToSystem, p.ToBody, p.Item, p.Quantity, now, CustodySource.Overflow);
                        o.Plan.Money(Pocket.Parcel(p.Id), Pocket.Bank(p.To), p.Money, "mail");
                        Set(o, p, null);
                    }
                    break;

                // After 30 days waiting, a parcel is returned to its sender at the quoted cost.
                case Parcel { State: ParcelState.Waiting } p when now - p.ArrivedAt >= 30 * 86400:
                {
                    (long cost, long arrives) = returnShipping(p);
                    Return(view, o, p, cost, arrives);
                    break;
                }

                case Parcel { State: ParcelState.Returning } p when now >= p.Arrives:
                    Deliver(view, o, Pocket.Parcel(p.Id), p.Owner, p.System, p.Body, p.Item, p.Quantity, now, CustodySource.Overflow);
                    o.Plan.Money(Pocket.Parcel(p.Id), Pocket.Bank(p.Owner), p.Money, "mail");
                    Set(o, p, null);
                    break;

                case CustodyLot block when now >= block.Deadline:
                    // An overflow lot goes to the port's owner where there is
                    // another one, else leaves the books; any other lot goes
                    // to the auction house.
                    if (block.Source == CustodySource.Overflow && PortOwner(block.System, block.Body) is Guid land && land != block.Owner)
                        foreach (LotLine i in block.Items)
                            o.Plan.Goods(Pocket.Custody(block.Id), Pocket.Storage(land, block.System, block.Body), i.Item, i.Quantity, "custody_owner");
                    else if (block.Source == CustodySource.Overflow)
                        foreach (LotLine i in block.Items)
                            o.Plan.Goods(Pocket.Custody(block.Id), Pocket.Sink, i.Item, i.Quantity, "custody_removed");
                    else
                    {
                        foreach (LotLine i in block.Items)
                            o.Plan.Goods(Pocket.Custody(block.Id), Pocket.AuctionHouse, i.Item, i.Quantity, "custody_auction");
                        o.ToAuction.Add(block);
                    }
                    Set(o, block, null);
                    break;

                // Expiry comes before the NPC case, so a contract past its end is refunded even if
                // its handover time has also passed.
                case DeliveryContract c when now >= c.Ends:
                    RefundContract(view, o, c, now);
                    break;

                // Only open deliveries with a handover time qualify, and only when the caller
                // gives a shipping quote.
                case DeliveryContract { State: ContractState.Open, Kind: ContractKind.Delivery, NpcAt: > 0 } c
                    when now >= c.NpcAt && npcShipping is not null:
                    // An open delivery left untaken goes with an NPC carrier.
                    ToNpc(view, o, c, npcShipping(c), now);
                    break;

                case Relocation r when now >= r.Arrives:
                    o.Arrived.Add(r);
                    Set(o, r, null);
                    break;

                default:
                    continue;
            }

            outs.Add(o);
        }

        return outs;
    }

    /// <summary>An NPC carrier takes an open delivery: shipping comes out of
    /// the reward first, then out of the poster's bank as far as it goes; the
    /// rest of the reward is refunded, and the goods travel as a parcel to the
    /// destination.</summary>
    private static void ToNpc(IStorageView view, Outcome o, DeliveryContract c, (long shipping, long arrives) quote, long now)
    {
        // Shipping is taken out of the reward first. Any remainder comes from the poster's bank,
        // up to its balance. The rest of the reward is refunded. Example: reward 500, shipping 700
        // and bank 100 give cut 500, debit 100 and refund 0, so the parcel records 600 shipping.
        long paid = System.Math.Max(0, quote.shipping);
        long cut = System.Math.Min(paid, c.Reward);
        long debit = System.Math.Min(paid - cut, System.Math.Max(0, (long)view.Has(Pocket.Bank(c.Owner), "cr")));
        // The parcel id is the contract id with its last byte inverted. It is deterministic, and
        // it never equals the contract's own id.
        byte[] idb = c.Id.ToByteArray();
        idb[15] ^= 0xFF;
        // The parcel is addressed to the poster and carries no COD, so Due delivers it on arrival.
        Parcel p = new()
        {
            Id = new Guid(idb),
            Owner = c.Owner,
            System = c.System,
            Body = c.Body,
            Opened = now,
            To = c.Owner,
            ToSystem = c.ToSystem,
            ToBody = c.ToBody,
            Item = c.Item,
            Quantity = c.Quantity,
            Shipping = cut + debit,
            Arrives = System.Math.Max(now, quote.arrives),
        };
        o.Plan.Money(Pocket.Contract(c.Id), Pocket.Sink, cut, "shipping")
            .Money(Pocket.Contract(c.Id), Pocket.Bank(c.Owner), c.Reward - cut, "refund")
            .Goods(Pocket.Contract(c.Id), Pocket.Parcel(p.Id), c.Item, c.Quantity, "ship");
        if (debit > 0)
            o.Plan.Money(Pocket.Bank(c.Owner), Pocket.Sink, debit, "shipping");
        Set(o, c, null);
        Set(o, null, p);
        o.ToNpc.Add((c, p));
    }

    /// <summary>How an auction winner receives the goods: into storage when
    /// the whole lot fits, else as a won-no-room custody lot.</summary>
    private CustodySource NoRoom(IStorageView view, Outcome o, Guid winner, Listing l) =>
        StorageTonnes(view, o, winner, l.System, l.Body) + l.Quantity * UnitTonnes(l.Item) <= 5000.000001
            ? CustodySource.Overflow : CustodySource.WonNoRoom;

    // =====================================================================
    // Storage deposit from the hold
    // =====================================================================

    /// <summary>
    /// Move goods from the owner's cargo hold into their storage at a place.
    /// Refused when the hold lacks the goods or the storage cannot take them
    /// whole.
    /// </summary>
    public Outcome Store(IStorageView view, Guid owner, uint system, uint body, string item, double quantity)
    {
        if (item.Length == 0 || !double.IsFinite(quantity) || quantity <= 0)
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        if (view.Has(Pocket.Hold(owner), item) < quantity - 1e-6)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCargo);
        }

        quantity = Math.Min(quantity, view.Has(Pocket.Hold(owner), item));

        // Refused rather than split: the whole quantity must fit within 5000 tonnes.
        if (view.StorageTonnes(owner, system, body) + quantity * UnitTonnes(item) > 5000.000001)
        {
            return Outcome.No(ExchangeRefusal.StorageFull);
        }

        Outcome o = new();
        o.Plan.Goods(Pocket.Hold(owner), Pocket.Storage(owner, system, body), item, quantity, "store");
        return o;
    }

    // =====================================================================
    // Sell to NPC
    // =====================================================================

    /// <summary>Sell goods to the NPC pocket at a place: the seller is paid
    /// the gross and pays the fee, split with the holder and the crown.</summary>
    public static Outcome SellToNpc(IHoldings h, Guid seller, Pocket from, uint system, uint body, string item,
        double quantity, long gross, long fee, (Pocket Mint, long Amount)? cut = null, (Pocket Mint, long Amount)? levy = null)
    {
        // Only the holdings are checked. The gross and fee are taken as given.
        if (h.Has(from, item) < quantity - 1e-6)
        {
            return Outcome.No(ExchangeRefusal.NotEnoughCargo);
        }

        Outcome o = new();
        // The seller receives the gross and then pays the fee from its bank, split among holder,
        // crown and sink.
        SplitFee(
            o.Plan.Goods(from, Pocket.Npc(system, body), item, quantity, "sell").Money(
                Pocket.Npc(system, body),
                Pocket.Bank(seller),
                gross,
                "sell"
            ),
            Pocket.Bank(seller),
            fee,
            cut,
            0,
            levy
        );
        return o;
    }

    // =====================================================================
    // Bank deposit
    // =====================================================================

    /// <summary>
    /// Move whole credits from the owner's carried cash to their bank. No fee
    /// applies; refused unless the whole amount is carried.
    /// </summary>
    public static Outcome Deposit(IHoldings h, Guid owner, long amount)
    {
        // A short carried balance is refused as Invalid, not NotEnoughCredits.
        if (amount <= 0 || h.Has(Pocket.Carried(owner), "cr") < amount)
        {
            return Outcome.No(ExchangeRefusal.Invalid);
        }

        Outcome o = new();
        o.Plan.Money(Pocket.Carried(owner), Pocket.Bank(owner), amount, "bank_deposit");
        return o;
    }

    // =====================================================================
    // Carried-cash loss
    // =====================================================================

    /// <summary>The plan applied when the owner's carried cash is lost outside
    /// protected space: the cash leaves the books. In protected space nothing
    /// is lost.</summary>
    public static Outcome LoseCarried(IHoldings h, Guid owner, bool protectedSpace)
    {
        Outcome o = new();
        // The cast drops any fractional credit, so only whole credits are sunk.
        long wallet = (long)h.Has(Pocket.Carried(owner), "cr");
        if (!protectedSpace && wallet > 0)
            o.Plan.Money(Pocket.Carried(owner), Pocket.Sink, wallet, "carried_lost");
        return o;
    }

    /// <summary>Goods lost to spoilage: all but the kept share leaves the books.</summary>
    public static Outcome Perish(Pocket where, string item, double had, double keep)
    {
        Outcome o = new();
        // keep is clamped to 0..1. Example: 10 held with keep 0.3 loses 7.
        double lost = had * (1 - Math.Clamp(keep, 0, 1));
        if (lost > 1e-9)
            o.Plan.Goods(where, Pocket.Sink, item, lost, "perished");
        return o;
    }
}
