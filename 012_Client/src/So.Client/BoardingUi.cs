using System;
using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.Sim.Net;
using So.UI;

namespace So.Client;

/// <summary>
/// The boarding surface's live state, out of line. It asks the server for a target's card while the
/// player faces a ship that can be boarded, forgets the picked choice when the target changes or the
/// choice is gone, and keeps the last boarding result for a few seconds.
/// </summary>
internal sealed class BoardingUi
{
	/// <summary>
	/// Negative infinity lets the first query go out at once, whatever the clock reads.
	/// </summary>
	private double _queriedAt = double.NegativeInfinity;
	private uint _queried;
	private int _results;
	private string? _line;
	private double _lineUntil;
	private uint _pickFor;

	/// <summary>
	/// The fleet id of the abandon choice being viewed in detail; reset when the target changes or
	/// the choice is no longer on offer.
	/// </summary>
	public uint Pick { get; set; }

	public void Update(GameClient online, IReadOnlyList<HudContact> contacts, double now)
	{
		// Contacts holds values, so with no match or no target this gives the default, whose Id of
		// 0 means nothing is faced.
		HudContact f = contacts.FirstOrDefault(c => c.Id == online.Target && online.Target != 0);
		// Only an abandoned ship that is not law-bound has a card worth asking for
		bool wanted = f.Id != 0
			&& f.Abandoned > 0
			&& (f.Combat.Flags & ShipFlags.LawBound) == 0;
		// The detail is a window onto what is ON OFFER, so facing another ship closes it rather
		// than letting a row's position pick out a different thing
		if (online.Target != _pickFor)
		{
			_pickFor = online.Target;
			Pick = 0;
		}
		if (Pick != 0)
		{
			BoardingCard? pickCard = Card(online);
			// The pick is dropped only when this target's card is known, inactive and no longer
			// offers that fleet; with no card yet it is kept.
			if (pickCard is not null && !pickCard.Active
				&& !pickCard.AbandonChoices.Any(c => c.FleetId == Pick))
			{
				Pick = 0;
			}
		}
		BoardingCard? card = Card(online);
		// A new target is asked at once and the same one at most once a second, until an active
		// card for it arrives.
		if (wanted && (card is not { Active: true }
			&& (f.Id != _queried || now - _queriedAt > 1.0)))
		{
			online.QueryBoarding(f.Id);
			_queried = f.Id;
			_queriedAt = now;
		}
		// Comparing the result count rather than the text shows a repeated identical result again,
		// for 6 seconds.
		if (online.BoardResults != _results && online.LastBoardResult is { } r)
		{
			_results = online.BoardResults;
			(_line, _lineUntil) = (GameClient.ResultText(r), now + 6.0);
		}
	}

	/// <summary>The current card, for the paint and the input.</summary>
	public static BoardingCard? Card(GameClient online) =>
		online.Boarding is { } c && c.TargetShipId == online.Target ? c : null;

	/// <summary>The last boarding result, while it is still young.</summary>
	public string? Line(double now) => now < _lineUntil ? _line : null;

	/// <summary>What one boarding row does, where the row is an action rather than a listed item.</summary>
	public static BoardActionCode? ActionOf(HudAction a) => a switch
	{
		HudAction.BoardFuel => BoardActionCode.TakeFuel,
		HudAction.BoardCargo => BoardActionCode.TakeCargo,
		HudAction.BoardMoney => BoardActionCode.TakeMoney,
		HudAction.BoardCapture => BoardActionCode.Capture,
		_ => null,
	};
}
