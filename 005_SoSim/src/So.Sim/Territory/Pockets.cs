namespace So.Sim.Territory
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	///<summary>
	///One pocket: a pair of gates and the systems between them.  The linked
	///front is the one that answers to GateId; the Mouth is a second door
	///with its own plain id.  Exit is the far end's id.
	///</summary>
	public sealed record Pocket(
		int Index,
		int Web,
		uint[] Systems,
		uint Gate,
		uint Mouth,
		uint Exit)
	{
		/// <summary>
		/// IsPocketId only accepts 2^24 ids above the base, so Index must stay below 16,777,216 to
		/// be recognised.
		/// </summary>
		public uint GateId => PocketGates.IdBase + (uint)Index;
	}

	public static class PocketGates
	{
		///<summary>Pocket gate ids count up from here, above the ids of
		///ordinary gates.</summary>
		public const uint IdBase = 0x20000000u;

		///<summary>Expected pocket gates per 100,000 on the server, and the
		///floor/ceiling of the count.</summary>
		public const double Per100k = 12;
		public const int Min = 8;
		public const int Max = 15;

		///<summary>How far in from the galaxy's rim a pocket gate may sit, and
		///at least how many hops lie between any two pocket gates.</summary>
		public const int RangeJumps = 15;
		public const int SpacingJumps = 30;

		///<summary>How long a hauler has to sit at a pocket gate to get it
		///connected: two game days.  If its gate goes, the attempt is gone —
		///there is no partial credit for standing there.</summary>
		public const double ConnectSeconds = 2 * 86400.0;
		/// <summary>
		/// Level-3 warnings start once 3,600 s or less remain of the connect time.
		/// </summary>
		public const double LastWarningSeconds = 3600.0;
		/// <summary>
		/// Step emits warning levels 1 to 3, matching this count.
		/// </summary>
		public const int Warnings = 3;

		/// <summary>
		/// Accepts ids from 0x20000000 up to, but not including, 0x21000000.
		/// </summary>
		public static bool IsPocketId(uint id) => id >= IdBase && id < IdBase + 0x01000000u;
	}

	/// <summary>
	/// Warned is the highest warning level already sent for this attempt: 0 for none, otherwise
	/// 1–3.
	/// </summary>
	public readonly record struct PocketAttempt(
		Guid Account,
		uint Gate,
		double Start,
		byte Warned);

	///<summary>
	///The state of one front's pocket gate.  It is Held while it is not Lost
	///and a Holder sits at a HolderGate.  Lost says the pocket was
	///collapsed, so nobody is connecting THROUGH this pocket again.
	///</summary>
	public sealed record PocketTie
	{
		/// <summary>
		/// Lose builds its result from these defaults: no holder, gate 0, no attempts.
		/// </summary>
		public Guid Holder { get; init; } = Guid.Empty;
		public uint HolderGate { get; init; }
		public bool Lost { get; init; }
		public PocketAttempt[] Attempts { get; init; } = System.Array.Empty<PocketAttempt>();

		/// <summary>
		/// Held is derived from the other fields, so it is not serialised.
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		public bool Held => !Lost && this.HolderGate != 0u && this.Holder != Guid.Empty;
	}

	public readonly record struct PocketEvent(
		PocketEventKind Kind,
		Guid Account,
		uint Gate,
		uint OtherGate,
		double Seconds,
		byte Level);

	/// <summary>
	/// Every rule returns a new tie and never alters the one passed in.
	/// </summary>
	public static class PocketRules
	{
		public static (PocketTie Tie, bool IsNew) Begin(
			PocketTie tie, Guid account, uint gate, double now)
		{
			// Refuses when the tie is lost, the account is empty, or any attempt already stands at
			// that gate, whoever made it. The unchanged tie comes back with IsNew false.
			if (tie.Lost || account == Guid.Empty
				|| tie.Attempts.Any(a => a.Gate == gate)) return (tie, false);
			// Warned starts at 0, so the first Step against a held pocket sends level 1 at once.
			var next = tie with { Attempts = tie.Attempts.Append(new PocketAttempt(account, gate, now, 0)).ToArray() };
			return (next, true);
		}

		///<summary>One clock tick.  An attempt at 48 hours is a connection, and
		///the one that takes it from the holder says so; an attempt that lost
		///its gate is dropped as failed; and while a pocket is held, the holder
		///is warned of other attempts (at once, after a day, and in the last
		///hour) so whoever is using it knows it is going.</summary>
		public static (PocketTie Tie, List<PocketEvent> Events) Step(
			PocketTie tie, double now, Func<uint, bool> gateAlive)
		{
			var events = new List<PocketEvent>();
			// A lost tie never changes and raises no events.
			if (tie.Lost) return (tie, events);

			//Attempts whose gate is gone fail; the rest are kept, oldest first.
			var attempts = new List<PocketAttempt>();
			// Ordering by start, then gate, makes the connect search below pick the oldest
			// qualifying attempt.
			foreach (var attempt in tie.Attempts.OrderBy(a => a.Start).ThenBy(a => a.Gate))
			{
				if (!gateAlive(attempt.Gate))
					events.Add(new PocketEvent(PocketEventKind.AttemptFailed, attempt.Account, attempt.Gate, 0, 0, 0));
				else
					attempts.Add(attempt);
			}

			//A trailer that has sat out the lot is connected, and takes it off
			//whoever was holding it (and says so).
			var connect = attempts.FirstOrDefault(a => now - a.Start >= PocketGates.ConnectSeconds);
			// A default struct has gate 0, which is taken to mean no attempt has waited out
			// ConnectSeconds.
			if (connect.Gate != 0)
			{
				//Whoever is holding it goes the instant somebody has sat out the
				//two days: taking it off a holder costs that holder the wait,
				//not the challenger a second.
				if (tie.Held && tie.HolderGate != connect.Gate)
					events.Add(new PocketEvent(PocketEventKind.Displaced, tie.Holder, tie.HolderGate, connect.Gate, 0, 0));
				// Only one attempt connects per tick. A second one already past 48 h connects on a
				// later tick and displaces this holder in turn.
				events.Add(new PocketEvent(PocketEventKind.Connected, connect.Account, connect.Gate, 0, 0, 0));
				// Reconnecting the same account at the same gate is not a new holder, so the
				// warnings already sent stand.
				bool newHolder = tie.Holder != connect.Account || tie.HolderGate != connect.Gate;
				tie = tie with { Holder = connect.Account, HolderGate = connect.Gate };
				attempts.Remove(connect);
				// A new holder gets the full warning sequence afresh from every remaining attempt.
				if (newHolder)
					for (int j = 0; j < attempts.Count; j++)
						attempts[j] = attempts[j] with { Warned = 0 };
			}

			for (int i = 0; i < attempts.Count; i++)
			{
				var attempt = attempts[i];
				// Nothing is warned while the pocket is unheld, and the holder's own attempts
				// never warn.
				if (!tie.Held || attempt.Account == tie.Holder) continue;
				double elapsed = now - attempt.Start;
				double remaining = System.Math.Max(0, PocketGates.ConnectSeconds - elapsed);
				// For example, 30 h in: elapsed 108,000 ≥ 86,400 gives level 2, with 64,800 s
				// remaining. At 47.5 h only 1,800 s remain, giving level 3. Below a day, the level
				// is 1.
				int level = remaining <= PocketGates.LastWarningSeconds ? 3
					: elapsed >= PocketGates.ConnectSeconds / 2 ? 2 : 1;
				// Levels only rise, and each is sent once. A jump from 0 straight to 3 sends only
				// the level-3 warning.
				if (level > attempt.Warned)
				{
					events.Add(new PocketEvent(PocketEventKind.Warn, tie.Holder, tie.HolderGate,
						attempt.Gate, remaining, (byte)level));
					attempts[i] = attempt with { Warned = (byte)level };
				}
			}
			return (tie with { Attempts = attempts.ToArray() }, events);
		}

		///<summary>The pocket is collapsed.  The holder is told, ALL attempts
		///fail here, and what is left is a lost, unheld tie.</summary>
		public static (PocketTie Tie, List<PocketEvent> Events) Lose(PocketTie tie)
		{
			var events = new List<PocketEvent>();
			if (tie.Lost) return (tie, events);
			// The Lost event is raised even when nobody held the pocket; it then carries an empty
			// holder and gate 0.
			events.Add(new PocketEvent(PocketEventKind.Lost, tie.Holder, tie.HolderGate, 0, 0, 0));
			foreach (var attempt in tie.Attempts)
				events.Add(new PocketEvent(PocketEventKind.AttemptFailed, attempt.Account, attempt.Gate, 0, 0, 0));
			return (new PocketTie { Lost = true }, events);
		}

		///<summary>Who may use a pocket once someone holds it: the holder, the
		///holder's side, and the holder's friends.  While nobody holds it,
		///nobody may.</summary>
		public static bool MayUse(PocketTie tie, Guid pilot,
			Func<Guid, Guid> sideOf, Func<Guid, Guid, bool> friend)
		{
			// An unheld pocket admits nobody, not even friends.
			if (!tie.Held) return false;
			if (pilot == tie.Holder) return true;
			var side = sideOf(pilot);
			// && binds before ||, so this means (same side and side ≠ pilot) or friend. A pilot
			// whose side equals its own account does not pass through the side test.
			return side == sideOf(tie.Holder) && side != pilot || friend(pilot, tie.Holder);
		}
	}
}
