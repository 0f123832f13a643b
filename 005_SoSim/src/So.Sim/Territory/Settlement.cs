/*
 * Turns a territory effect into an ordered list of stock moves. At contest a share of stock is
 * locked, and when the defence holds the locked stock is released. On abandonment the locked stock
 * is seized and the displaced accounts' stock is forwarded; when access is lost, that account's
 * stock is forwarded. Every path runs its lines through Canonical, and nothing is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Territory
{
    /// <summary>A quantity of one item that an account holds at a territory.</summary>
    public readonly record struct StockLine(Guid Account, string Item, double Quantity);

    /// <summary>One movement of goods that a settlement enacts.</summary>
    public readonly record struct StockMove(MoveKind Kind, Guid Account, string Item, double Quantity,
                                            Guid To = default, uint ToSystem = 0, uint ToBody = 0);

    public static class Settlement
    {
        /// <summary>
        /// Lines with a quantity of zero or less are dropped, and the rest are sorted by account,
        /// then item by ordinal comparison, so the same lines always give the same move order.
        /// </summary>
        static IEnumerable<StockLine> Canonical(IEnumerable<StockLine> lines)
            => lines.Where(l => l.Quantity > 0)
                    .OrderBy(l => l.Account).ThenBy(l => l.Item, StringComparer.Ordinal);

        /// <summary>The moves that a territory effect calls for.</summary>
        public static List<StockMove> For(TerritoryEffect e, Holding after, IReadOnlyCollection<StockLine> stock,
                                          IReadOnlyCollection<StockLine> locked, ConquestRules rules,
                                          Func<Guid, (uint System, uint Body)> hangar)
        {
            switch (e.Kind)
            {
                case TerritoryEffectKind.TitleStruck:
                    // A 0.25 share of 10 units locks 2.5, and a share of zero gives an empty list.
                    return Lock(stock, rules.LockShare);
                case TerritoryEffectKind.Held:
                    return Unlock(locked);
                case TerritoryEffectKind.TitleAbandoned:
                {
                    // These are accounts that have stock here but no access under the holding
                    // after the effect; an account with only locked stock is not among them.
                    var keepers = stock.Select(l => l.Account).Distinct()
                                       .Where(a => !Conquest.HasAccess(after, a)).ToHashSet();
                    return Capture(stock, locked, e.Party, keepers, hangar);
                }
                case TerritoryEffectKind.AccessLost:
                    return Forward(stock.Where(l => l.Account == e.Account), hangar);
                // Effect kinds not listed above call for no moves.
                default:
                    return new List<StockMove>();
            }
        }

        /// <summary>At contest: a share of what an account stocks for the defence.</summary>
        public static List<StockMove> Lock(IEnumerable<StockLine> stock, double share)
            => Canonical(stock).Select(l => new StockMove(MoveKind.Lock, l.Account, l.Item, l.Quantity * share))
                               .Where(m => m.Quantity > 0).ToList();

        /// <summary>The defenders hold: the locked stock is released.</summary>
        public static List<StockMove> Unlock(IEnumerable<StockLine> locked)
            => Canonical(locked).Select(l => new StockMove(MoveKind.Unlock, l.Account, l.Item, l.Quantity)).ToList();

        /// <summary>The locked stock is seized for the conqueror; the displaced accounts' stock goes to their hangars.</summary>
        public static List<StockMove> Capture(IEnumerable<StockLine> stock, IEnumerable<StockLine> locked,
                                              Holder conqueror, IReadOnlySet<Guid> displaced,
                                              Func<Guid, (uint System, uint Body)> hangar)
        {
            // A non-player conqueror is given Guid.Empty as the recipient of the seized stock.
            Guid to = conqueror.IsPlayer ? conqueror.Account : Guid.Empty;
            // Each seize keeps the locked line's account as its source and takes its full
            // quantity; seizes come before forwards in the list.
            var moves = Canonical(locked).Select(l => new StockMove(MoveKind.Seize, l.Account, l.Item,
                                                                    l.Quantity, to)).ToList();
            // A player conqueror's own stock is not forwarded, so it stays in place.
            moves.AddRange(Forward(stock.Where(l => displaced.Contains(l.Account) && l.Account != to), hangar));
            return moves;
        }

        /// <summary>To whatever hangar each account has.</summary>
        public static List<StockMove> Forward(IEnumerable<StockLine> stock,
                                              Func<Guid, (uint System, uint Body)> hangar)
            => Canonical(stock).Select(l =>
            {
                // The hangar is looked up once per line, so an account with several items is
                // looked up several times.
                var (system, body) = hangar(l.Account);
                return new StockMove(MoveKind.Forward, l.Account, l.Item, l.Quantity, default, system, body);
            }).ToList();
    }
}
