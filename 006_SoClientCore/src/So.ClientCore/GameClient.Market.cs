using System.Diagnostics;
using System.Linq;
using So.Contracts;
using So.Sim;
using So.Sim.Creatures;
using So.Sim.Flight;
using So.Sim.Logistics;
using So.Sim.Net;
using So.Sim.Secrets;
using So.Sim.Social;
using So.Sim.Survey;
using So.Sim.World;

namespace So.ClientCore;

public sealed partial class GameClient : IDisposable, IFleetControl
{
	/// <summary>
	/// The pilot's standing as the danger map reads it. It is rebuilt only when the standing
	/// sheet it was built from has changed.
	/// </summary>
	public PilotStanding DangerStanding()
	{
		IndexPeoples();
		// The cache is keyed on the sheet's identity, not its contents: a replaced sheet rebuilds,
		// and the same instance is served from the cache.
		if (_dangerStanding is not null && ReferenceEquals(_dangerStandingFrom, Standing))
		{
			return _dangerStanding;
		}
		_dangerStandingFrom = Standing;
		StandingView? sheet = Standing;
		// The tier table and the war list are captured as they are now, so this standing keeps
		// reading them even if the fields are later replaced. The book lookup reads the field each
		// time.
		Dictionary<string, (StandingLevel Overall, bool Blocked)>? tiers = _peopleTiers;
		string[] wars = sheet?.CivWars ?? Array.Empty<string>();
		PilotStanding standing = new(
			s => (tiers?.TryGetValue(s, out var t) ?? false) ? t.Overall : StandingLevel.Listed,
			s => (tiers?.TryGetValue(s, out var t) ?? false) && t.Blocked,
			s => _peopleBookAt?.TryGetValue(s, out var n) ?? false)
		{
			// Wars match by exact ordinal string.
			CivWar = key => Array.Exists(wars, w => string.Equals(w, key, StringComparison.Ordinal))
		};

		return _dangerStanding = standing;
	}

	/// The book name the danger map reads at a system.
	public string? DangerBookAt(uint system)
	{
		IndexPeoples();
		return MapDanger.BookAt(Galaxy, system, x => _peopleBookAt?.GetValueOrDefault(x));
	}

	public DangerReading DangerOf(uint system, PilotStanding? standing = null)
	{
		// Hazards are combined as flags: a blank star and a warned sovereign chart can both apply.
		DangerHazards hazards = (DangerHazards)((IsBlankStar(system) ? (int)DangerHazards.Sovereign : 0)
			| (SovereignChart is { Warned: true } ? (int)DangerHazards.SovereignWarned : 0));
		// Without a given standing, the cached one is used.
		return MapDanger.DangerTo(standing ?? DangerStanding(), Galaxy, system, DangerBookAt(system), hazards);
	}

	// --- hidden sites --------------------------------------------------------

	/// <summary>
	/// Hidden sites the server has confirmed, by site id.
	/// </summary>
	public IReadOnlyDictionary<uint, HiddenSiteInfo> HiddenSites => _hidden;

	/// <summary>
	/// How many fresh finds the server has reported this session.
	/// </summary>
	public int HiddenFinds { get; private set; }

	/// <summary>Watch alerts received, oldest first; only the latest ones are kept.</summary>
	public IReadOnlyList<WatchAlert> WatchLog => _watchLog;

	/// <summary>How many watch alerts have arrived this session.</summary>
	public int WatchAlerts { get; private set; }

	/// <summary>Where and when the last alert that carried a ping fired.</summary>
	public (double X, double Y, uint SystemId, DateTime At)? WatchPing { get; private set; }

	private bool HandleDiscovery(object message)
	{
		switch (message)
		{
			case HiddenSiteList list:
				foreach (var info in list.Sites)
				{
					// Keyed by site id: a later report of the same site overwrites the earlier
					// one.
					_hidden[info.SiteId] = info;
				}

				// The revision moves on for every list, fresh or not.
				_hiddenRev++;
				// Only fresh lists count as finds, and they replace the last batch of finds shown.
				if (list.Fresh)
				{
					HiddenFinds += list.Sites.Length;
					LastHiddenFinds = list.Sites;
				}

				return true;
			case SiteStorm storm:
				// Any earlier server storm is removed first, so a notice replaces the last storm.
				// An inactive notice, or one for another system, only clears it.
				_siteStorms.RemoveAll(f => f.Kind == FieldKind.IonStorm && f.Phenomenon == OfSiteStorm);
				if (storm.Active && storm.SystemId == SystemId)
				{
					_siteStorms.Add(AnywhereSites.Storm(new Vec2(storm.X, storm.Y), storm.Radius, storm.Seed));
				}

				// Zones are rebuilt as the system's own fields followed by the server storms. A
				// system not in the galaxy gives just the storms.
				IReadOnlyList<SpaceField> all = Galaxy.Find(SystemId)?.Fields ?? [];
				List<SpaceField> extra = _siteStorms;
				int i = 0;
				SpaceField[] combined = new SpaceField[all.Count + extra.Count];
				foreach (SpaceField f in all) { combined[i++] = f; }
				global::System.Span<SpaceField> eSpan = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(extra);
				eSpan.CopyTo(combined.AsSpan(i));
				i += eSpan.Length;
			_zones = new CollectionView<SpaceField>(combined);
				// Counted for every notice, including ones that only clear.
				SiteStormCount++;
				return true;
			case CampNotice notice:
				_campNotices.Add(notice);
				// The log is capped at 16; the oldest notice is dropped first.
				if (_campNotices.Count > 16)
				{
					_campNotices.RemoveAt(0);
				}

				CampNoticeCount++;
				return true;
			case WatchAlert alert:
				_watchLog.Add(alert);
				// The log is capped at 32; the oldest alert is dropped first.
				if (_watchLog.Count > 32)
				{
					_watchLog.RemoveAt(0);
				}

				WatchAlerts++;

				// A ping carries where the alert fired and when, so the pilot can find
				// the watched thing again without scanning once more.
				if (alert.Ping)
				{
					// The time is this client's UTC clock at arrival, not the server's.
					WatchPing = (alert.X, alert.Y, alert.SystemId, DateTime.UtcNow);
				}

				return true;
			default:
				return false;
		}
	}

	/// Confirmed sites whose host is this body.
	public IEnumerable<HiddenSiteInfo> HiddenOn(uint system, uint body)
	{
		return _hidden.Values.Where(s => s.SystemId == system && s.BodyId == body);
	}

	public IEnumerable<HiddenSiteInfo> HiddenIn(uint system)
	{
		return _hidden.Values.Where(s => s.SystemId == system);
	}

	/// <summary>
	/// Changed rarely, so it goes up once, as a whole.
	/// </summary>
	public void SetWatchList(IEnumerable<SensorFilter> filters)
	{
		Send(new SetWatchList
		{
			Entries = filters.Take(16).Select(
							f => new WatchEntry { Channel = (int)f.Channel, Value = (int)f.Value }
					)
					.ToArray()
		});
	}

	/// The transient storms the server has shown us, for the map and the overlay.
	public IReadOnlyList<SpaceField> SiteStorms => _siteStorms;
	/// <summary>How many storm notices have arrived this session.</summary>
	public int SiteStormCount { get; private set; }

	public Vec2 HiddenPositionNow(HiddenSiteInfo s)
	{
		StarSystem? system = Galaxy.Find(s.SystemId);
		// Without the system, the stored coordinates are all there is.
		return system is null ? new Vec2(s.X, s.Y) : AnywhereSites.PositionNow(s.BodyId, new Vec2(s.X, s.Y), system, _bodies);
	}

	/// <summary>
	/// The latest camp notices, oldest first.
	/// </summary>
	public IReadOnlyList<CampNotice> CampNotices => _campNotices;

	/// <summary>Camp notices received this session; marks the log so ones already shown do not repeat.</summary>
	public int CampNoticeCount { get; private set; }

	/// <summary>One line for a hidden site, as the pilot reads it.</summary>
	public static string HiddenLine(HiddenSiteInfo s)
	{
		var what = s.Kind switch
		{
			HiddenKindCode.LatentLode => ClientText.T("Latent lode: M2 rock the old readings took for matrix (found by deep survey of a belt)"),
			HiddenKindCode.Wreck => s.Name.Length > 0 ? ClientText.T("Wreck in the gas, found by deep survey. Its last log: ") + "\"" + s.Name + "\"" : ClientText.T("Buried wreck: a wreck field gone under the dust (found by deep survey)"),
			HiddenKindCode.Shelter => ClientText.T("Shelter: caves deep enough to set a ship down out of the weather (found by deep survey)"),
			HiddenKindCode.HiddenPeople => ClientText.T("Under the ice: warmth, movement, a people nobody has seen from orbit"),
			HiddenKindCode.HiddenColony => s.Name + ": " + ClientText.T("a settlement nobody filed. Its market is open to whoever knows the way down, and to nobody else"),
			HiddenKindCode.Corona => s.Opened ? ClientText.T("Corona site: burst open and burning. Nothing left that the star has not had") : ClientText.T("Corona site: something older than the star's temper, riding deep in its heat. Hold beside it and it opens"),
			HiddenKindCode.DeepCloud => s.Opened ? ClientText.T("Deep-cloud site: stripped and sinking. The storm still answers") : ClientText.T("Deep-cloud site: a drowned thing in the giant's skim band. It calls the storm down on whoever looks. Hold beside it and it opens"),
			HiddenKindCode.Veiled => s.Opened ? ClientText.T("Veiled site: torn open. Whatever kept it did not stay") : ClientText.T("Veiled site: hidden where nothing reads, and eating the paint off anything that comes close. Hold beside it and it opens"),
			HiddenKindCode.DarkBody => s.Opened ? ClientText.T("Dark body: a cold rock with a hole in it now") : ClientText.T("Dark body: no star has ever lit it. The cold reaches well past the surface. Stay close and it opens"),
			HiddenKindCode.Camp => s.Camp == CampStateCode.Abandoned
				? ClientText.T("Rogue camp: nobody home, cold stoves, the guns gone. They moved on.")
				: ClientText.T("Rogue camp: a gang's hideout, guns on the approach (found by deep survey or a followed wake)"),
			_ => ClientText.T("Hidden site (found by deep survey)")
		};
		// Only remote sites carry a note of how they were learned.
		return what + (s.Remote ? $" ({LearnedLine(s.Learned)})" : "");
	}

	/// <summary>
	/// How many channels the pilot can be watching at once, by the rank of their survey
	/// analysis skill.
	/// </summary>
	public int WatchSlots => AutoScan.WatchSize(Skills.Rank("survey.analysis"));

	/// <summary>
	/// The last docking clearance the pilot asked for, if that is what it was. Kept as it
	/// arrived: the granted one names its body, the refusal carries the server's reason.
	/// </summary>
	public DockClearance? Clearance { get; private set; }

	/// <summary>Is a request with no reply yet? The dock banner reads these together.</summary>
	public bool DockRequestPending => _dockCommand != Guid.Empty;

	/// <summary>
	/// Ask the port for clearance to put in at a station. Without a link nothing is sent.
	/// The reply comes back as a <see cref="DockClearance"/> and as the <see cref="LastReceipt"/>.
	/// </summary>
	public void RequestDocking(uint bodyId)
	{
		if (Welcome is null)
		{
			return;
		}

		// The receipt does not name the body, so the asked one is kept here. The old clearance is
		// cleared so a stale grant is not shown while this one is pending.
		_dockAsked = bodyId;
		Clearance = null;
		_dockCommand = Command(id => new DockRequest { CommandId = id, BodyId = bodyId });
	}

	/// <summary>
	/// Is a granted clearance for this body in hand, and still fresh enough to dock on?
	/// </summary>
	public bool HoldsBerth(uint bodyId)
	{
		return Clearance is { Granted: true } c
			&& c.BodyId == bodyId
			&& unchecked(Tick - c.AskedTick) < BerthHoldTicks;
	}

	private bool HandleDocking(object message)
	{
		// Only the receipt for the pending dock request is taken; every other receipt falls
		// through to the other handlers.
		if (message is not CommandReceipt receipt || _dockCommand == Guid.Empty || receipt.CommandId != _dockCommand)
		{
			return false;
		}
		_dockCommand = Guid.Empty;
		// AskedTick is set to the tick the reply was handled. A grant always carries
		// ReasonCode.None; only a refusal keeps the server's reason.
		Clearance = new DockClearance(_dockAsked, receipt.Accepted, receipt.Accepted ? ReasonCode.None : receipt.Reason, Tick);
		LastReceipt = receipt;
		return true;
	}

	/// <summary>
	/// Note where every ship in the snapshot is, and let each radar field in this system
	/// record the echoes it sees. The log is per system: crossing into another one clears it.
	/// </summary>
	private void NoteEchoes(Snapshot s)
	{
		List<Vec2> positions = new(s.Others.Length + 1);
		if (s.Own is { } own)
		{
			positions.Add(own.Position);
		}

		foreach (RemoteShip other in s.Others)
		{
			positions.Add(other.State.Position);
		}

		ShipPositions = positions.ToArray();
		// Echoes are per system, so entering a new system clears the log.
		if (_echoSystem != SystemId)
		{
			_echoSystem = SystemId;
			Echoes.Clear();
		}

		// Zones include the server storms, but only Echo fields record anything.
		foreach (SpaceField zone in _zones)
		{
			if (zone.Kind != FieldKind.Echo)
			{
				continue;
			}

			if (s.Own is { } o)
			{
				Echoes.Record(zone, s.Tick, s.OwnShipId, o.Position, o.Heading);
			}

			foreach (RemoteShip other in s.Others)
			{
				Echoes.Record(zone, s.Tick, other.Id, other.State.Position, other.State.Heading);
			}

			// Coarse ships are recorded as well as the detailed ones.
			if (s.Coarse is { } coarse)
			{
				foreach (CoarseShip c in coarse)
				{
					Echoes.Record(zone, s.Tick, c.Id, c.Position, c.Heading);
				}
			}
		}
	}

	// --- cargo ---------------------------------------------------------------

	/// <summary>
	/// Credits on hand, as the server last stated them. Null before the first trade: the client
	/// does not invent a number for money, and a wallet it cannot name is shown as unknown.
	/// </summary>
	public long? Credits { get; private set; }

	/// <summary>
	/// The board for the current port, if one has arrived.
	/// </summary>
	public MarketView? Market { get; private set; }

	/// <summary>
	/// Show a board this client built itself, for the moment the authoritative one is not in
	/// reach. The server's own board replaces it as soon as one arrives.
	/// </summary>
	public void ShowMarketForSheet(MarketView view) => Market = view;
	public int MarketViews { get; private set; }

	private void OnMarketView(MarketView view)
	{
		Market = view;
		// A raw Stopwatch timestamp, comparable only with other Stopwatch readings.
		_marketViewAt = Stopwatch.GetTimestamp();
		MarketViews++;
	}

	/// <summary>
	/// The last trade the server placed, whatever it decided. Kept whether it refused or not:
	/// the exact refusal reason is what explains a trade that did not happen, and discarding a
	/// refusal would leave the pilot nothing to act on.
	/// </summary>
	public TradeResult? LastTrade { get; private set; }
	public int Trades { get; private set; }

	private void OnTradeResult(TradeResult result)
	{
		LastTrade = result;
		Trades++;

		// The balance is the server's, as it came with the result; the client never works
		// it out itself.
		Credits = result.Balance;
		// Only results whose command id this run sent are added to its totals; results of other
		// trades leave the run alone.
		if (SellingAll is { } run && run.Sent.Contains(result.CommandId))
		{
			run.Tonnes += result.Tonnes;
			run.Credits += result.Credits;
			run.Fees += result.Fee;
		}
	}

	/// <summary>
	/// A sell-all in flight, one at a time. The server is the only truth about what each
	/// sale did, so the totals here are read out of the trade results as they arrive
	/// (<see cref="OnTradeResult"/>); nothing is inferred from what was asked for.
	/// </summary>
	public SellAllRun? SellingAll { get; private set; }

	/// <summary>
	/// What is worth selling, by the client's own copy of the board: held cargo that no job
	/// needs, where somebody is actually bidding, and no more than the bid has room for.
	/// This is the list to send, not the money it comes to.
	/// </summary>
	public static List<CargoLine> SellAllLines(MarketView market, IEnumerable<JobInfo> jobs)
	{
		// Jobs with an empty item are ignored; any commodity a job names is kept back whole.
		HashSet<string> needed = [.. jobs.Select(j => j.Item).Where(i => i.Length > 0)];
		List<CargoLine> lines = [];
		foreach (CargoLine held in market.Hold)
		{
			// Tonnage this close to zero is treated as empty.
			if (held.Tonnes <= 1e-6 || needed.Contains(held.Commodity))
			{
				continue;
			}

			// The first line for the commodity with a positive bid is used.
			MarketLine? bid = market.Lines.FirstOrDefault(l => l.Commodity == held.Commodity && l.Bid > 0);
			if (bid is not null)
			{
				// A negative Room means no cap. Holding 12 t: with Room 5, 5 t are sold; with Room
				// -1, all 12 t.
				double into = bid.Room >= 0 ? Math.Min(held.Tonnes, bid.Room) : held.Tonnes;
				if (into > 1e-6)
				{
					lines.Add(new CargoLine { Commodity = held.Commodity, Tonnes = into });
				}
			}
		}

		return lines;
	}

	/// <summary>What those lines are worth after the port's fee, at the board's own bids.</summary>
	public static long SellAllEstimate(MarketView market, IEnumerable<CargoLine> lines)
	{
		// A commodity with no line counts as zero. Selling 10 t at a bid of 40 with a SaleFee of
		// 0.05 gives 400 × 0.95 = 380.
		double gross = lines.Sum(c => market.Lines.FirstOrDefault(l => l.Commodity == c.Commodity)?.Bid * c.Tonnes ?? 0);
		// Math.Round rounds a midpoint to the even neighbour, so 380.5 becomes 380.
		return (long)Math.Round(gross * (1 - market.SaleFee));
	}

	/// <summary>
	/// Sell all held cargo in one go: one sale per line, sent one after the last has answered, so
	/// the room on the bid that falls is read off the board as it stands then rather than
	/// guessed. Returns false if there was nothing to sell or a run is already in flight.
	/// </summary>
	public bool SellAll(IReadOnlyList<CargoLine> lines)
	{
		// A finished run is replaced; an unfinished one blocks a new run.
		if (lines.Count == 0 || SellingAll is { Done: false })
		{
			return false;
		}

		SellAllRun run = new() { Lines = lines.Count };
		foreach (CargoLine line in lines)
		{
			run.Left.Enqueue(line);
		}

		SellingAll = run;
		SendNextSale(run);
		return true;
	}

	private void SendNextSale(SellAllRun run)
	{
		// Pending is cleared before anything else, so once the queue is empty no receipt matches
		// the run any more.
		run.Pending = Guid.Empty;
		// Peeked, not dequeued: the line stays at the head until its receipt settles it, so a
		// retry sends the same commodity and tonnes again.
		if (!run.Left.TryPeek(out CargoLine line))
		{
			return;
		}

		// No limit: the server is asked for the best the board offers at the moment it
		// places the order, which is what a sell-all means.
		run.Pending = Trade(line.Commodity, line.Tonnes, sell: true);
		run.Sent.Add(run.Pending);
	}

	private void TakeSellAllReceipt(CommandReceipt receipt)
	{
		if (SellingAll is not { } run || run.Pending == Guid.Empty || receipt.CommandId != run.Pending)
		{
			return;
		}

		// Only a TransferLimit refusal is retried, at most five times, so one line is sent at most
		// six times before it is counted as refused.
		if (!receipt.Accepted && receipt.Reason == ReasonCode.TransferLimit && run.Retries < 5)
		{
			// The room may not have caught up with the last sale yet, so the same line is
			// tried again. Bounded, so a port that truly has no room still ends the line below.
			run.Retries++;
			SendNextSale(run);
			return;
		}

		// The line leaves the queue only once its answer is final, and the retry count starts
		// again at zero for the next line.
		run.Left.Dequeue();
		run.Retries = 0;
		if (receipt.Accepted)
		{
			run.Sold++;
		}
		else
		{
			run.Refused++;
		}

		SendNextSale(run);
	}

	public Guid QueryMarket()
	{
		// Version 7 ids are time-ordered. The id is returned even when nothing was sent without a
		// link.
		Guid id = Guid.CreateVersion7();
		if (Welcome is not null)
		{
			Send(new MarketQuery { CommandId = id });
		}

		return id;
	}

	/// <summary>
	/// Buy or sell cargo at the market. A <paramref name="limitPrice"/> of zero takes whatever
	/// the board quotes.
	/// </summary>
	public Guid Trade(string commodity, double tonnes, bool sell, double limitPrice = 0)
	{
		Guid id = Guid.CreateVersion7();
		if (Welcome is not null)
		{
			Send(new TradeOrder { CommandId = id, Commodity = commodity, Tonnes = tonnes, Sell = sell, LimitPrice = limitPrice});
		}

		return id;
	}

	/// <summary>
	/// Buy a ship module through the trade path, optionally fitting it to a socket or
	/// consigning it.
	/// </summary>
	public Guid BuyModule(string module, int count = 1, string fitSocket = "", bool consign = false)
	{
		Guid id = Guid.CreateVersion7();
		if (Welcome is not null)
		{
			Send(new TradeOrder
			{
				CommandId = id,
				Commodity = module,
				Tonnes = count,
				FitSocket = fitSocket,
				Consign = consign
			});
		}

		return id;
	}

	/// <summary>
	/// Sell ship modules at the market, as an ordinary sale.
	/// </summary>
	public Guid SellModule(string module, int count = 1)
	{
		return Trade(module, count, sell: true);
	}

	/// <summary>
	/// Sell a fleet ship to the yard at this port.
	/// </summary>
	public Guid SellShipToYard(uint fleetId)
	{
		return ShipSale(ShipSaleCode.List, fleetId, 0);
	}

	// --- encounters ----------------------------------------------------------

	/// <summary>
	/// The latest state of the encounter the pilot is in, or null between them.
	/// Session state: it drives the overlay that renders the menu, and it restarts
	/// from nothing on a resume.
	/// </summary>
	public EncounterView? Encounter { get; private set; }
	public int EncounterViews { get; private set; }

	/// <summary>
	/// The latest later note of a concluded encounter. Later notes arrive separately,
	/// possibly long after the pilot read the encounter through.
	/// </summary>
	public EncounterView? LastEncounterLater { get; private set; }
	public int EncounterLaters { get; private set; }

	/// <summary>
	/// The last filed encounter log this client was sent, if one has arrived.
	/// </summary>
	public EncounterLog? EncounterLog { get; private set; }

	/// <summary>
	/// True while the pilot is in the middle of one: there is a view and it has not
	/// concluded.
	/// </summary>
	public bool EncounterOpen => Encounter is { Closed: false };

	/// <summary>
	/// Answer the shown menu step by its index. The choice carries the instance and
	/// step the view arrived on, not whatever is on screen now: if the server has
	/// already moved past that step, the answer is refused rather than applied to a
	/// different one.
	/// </summary>
	public Guid ChooseEncounter(int choice)
	{
		EncounterView? view = Encounter;
		// The view is read once, so the choice names the instance and step it was shown on. With
		// no encounter it goes out as instance 0 and an empty step.
		return Command(id => new EncounterChoose
		{
			CommandId = id,
			Instance = view?.Instance ?? 0,
			Step = view?.Step ?? "",
			Choice = choice,
		});
	}

	/// <summary>
	/// Answer a step named explicitly instead, for an answer that is not bound to
	/// whatever the current step happens to be.
	/// </summary>
	public Guid ChooseEncounter(long instance, string step, int choice)
	{
		return Command(id => new EncounterChoose
		{
			CommandId = id,
			Instance = instance,
			Step = step,
			Choice = choice,
		});
	}

	private bool HandleEncounters(object decoded)
	{
		switch (decoded)
		{
			// Later notes must be matched before the general view case, and they never touch the
			// current encounter.
			case EncounterView view when view.Phase == EncounterPhaseCode.Later:
				LastEncounterLater = view;
				EncounterLaters++;
				return true;
			case EncounterView view:
				// A concluding view of another instance must not clobber the current one:
				// only the instance this client is in updates it.
				if (view.Phase == EncounterPhaseCode.Result && Encounter is { } current && current.Instance != view.Instance)
				{
					return true;
				}

				// A Result view closes the encounter, leaving it null.
				Encounter = view.Phase == EncounterPhaseCode.Result ? null : view;
				EncounterViews++;
				return true;
			case EncounterLog log:
				EncounterLog = log;
				return true;
			case CodexView codex:
				Codex = codex;
				CodexUpdates++;
				return true;
			case DeadMarksView marks:
				DeadMarks = marks;
				return true;
			default:
				return false;
		}
	}

	/// <summary>The journal's latest view.</summary>
	public CodexView? Codex { get; private set; }
	public int CodexUpdates { get; private set; }

	/// <summary>Ask for the journal.</summary>
	public Guid QueryCodex() => Command(id => new CodexQuery { CommandId = id });

	/// Every mark the server will show this pilot right now.
	public DeadMarksView? DeadMarks { get; private set; }

	/// Leave a dead mark of this shape.
	public Guid PlaceDeadMark(DeadPhrase p) => Command(id => new PlaceDeadMark
	{
		CommandId = id,
		Template1 = p.Template1, Word1 = p.Word1, Conj = p.Conj,
		Template2 = p.Template2, Word2 = p.Word2,
	});

	// --- escape pod ----------------------------------------------------------

	/// The escape level's latest view, if one has arrived.
	public EscapeView? Escape { get; private set; }

	/// How many escape views have arrived this session.
	public int EscapeViews { get; private set; }

	/// Is the level being played right now? Input belongs to the pod, not the bridge.
	public bool Escaping => Escape is { Running: true };

	/// Play the level.
	public Guid PlayEscape()
		=> Command(id => new EscapeCommand { CommandId = id, Kind = EscapeCommandCode.Play });

	/// Next attempt at the same level.
	public Guid ContinueEscape()
		=> Command(id => new EscapeCommand { CommandId = id, Kind = EscapeCommandCode.Continue });

	/// Stop playing for now.
	public Guid SkipEscape()
		=> Command(id => new EscapeCommand { CommandId = id, Kind = EscapeCommandCode.Skip });

	/// Stop being shown the offer at all.
	public Guid KnowThisGame()
		=> Command(id => new EscapeCommand { CommandId = id, Kind = EscapeCommandCode.Never });

	private bool HandleEscape(object message)
	{
		if (message is not EscapeView view)
		{
			return false;
		}

		Escape = view;
		EscapeViews++;

		// The hostile objects of a running level are handed over like any contact: drawn
		// and named. Held between the views that carry them; gone when the level drops them.
		HashSet<uint> seen = [];
		if (view.Running)
		{
			foreach (EscapeObjectInfo o in view.Objects)
			{
				// Only hostile objects with a phantom id become contacts.
				if (o.Kind != EscapeThingCode.Hostile || !EscapeQuest.IsPhantom(o.Id))
				{
					continue;
				}

				seen.Add(o.Id);
				_phantoms.Add(o.Id);
				_npcs[o.Id] = new NpcShipEntry
				{
					ShipId = o.Id,
					Name = o.Label,
					Faction = o.Faction,
					Hull = o.Hull,
					Role = Factions.IsPirateBook(o.Faction) ? NpcRoleCode.Pirate : NpcRoleCode.Hauler,
				};
				if (!_remotes.TryGetValue(o.Id, out RemoteView? remote)) _remotes[o.Id] = remote = new RemoteView { Id = o.Id };
				remote.Combat = new So.Sim.Net.CombatView(byte.MaxValue, byte.MaxValue, byte.MaxValue, ShipFlags.None, 0u);
				remote.Detailed = true;
				Place(remote, new ShipState(new Vec2(o.X, o.Y), new Vec2(o.VX, o.VY), o.Heading, 0), ShipInput.None, view.ServerTick);
			}
		}

		// The list is copied first so phantoms can be removed while iterating. When the level is
		// not running, nothing is seen and every phantom is dropped.
		foreach (uint gone in _phantoms.Where(id => !seen.Contains(id)).ToList())
		{
			_phantoms.Remove(gone);
			_remotes.Remove(gone);
			_npcs.Remove(gone);
			// A dropped phantom cannot stay targeted.
			if (Target == gone)
			{
				Target = 0;
			}
		}

		return true;
	}

	/// <summary>
	/// Where a beam points now: its sweep run forward from the view it came in to the
	/// latest snapshot.
	/// </summary>
	public double BeamFacingNow(EscapeObjectInfo beam)
	{
		EscapeView? view = Escape;
		// The sweep never runs backwards: a snapshot older than the view counts as no time passed.
		// With a sweep of 0.5 and a snapshot 60 ticks after the view, the facing moves by 0.5 × 60
		// / 30 = 1.
		return view is null ? beam.Facing : beam.Facing + beam.Sweep * Math.Max(0, (_lastSnapshotTick - view.ServerTick) / 30d);
	}

	/// <summary>
	/// Everything alive in this system right now, across every pack that is here.
	/// </summary>
	public IEnumerable<FaunaInfo> Fauna => _faunaPacks.Values.Where(v => v.SystemId == SystemId).SelectMany(v => v.Fauna);

	/// <summary>
	/// The server tick a pack's latest report was dealt at, or the current tick when
	/// there is no report for it.
	/// </summary>
	public long FaunaTickOf(uint id)
	{
		// Packs are keyed by id / 16, so contact 37 is in pack 2.
		return _faunaPacks.TryGetValue((int)(id / 16u), out FaunaView? view) ? view.ServerTick : Tick;
	}

	public FaunaInfo? FindFauna(uint id)
	{
		return Fauna.FirstOrDefault(f => f.Id == id);
	}

	/// <summary>
	/// The latest one heard.
	/// </summary>
	public FaunaNotice? LastFaunaNotice { get; private set; }
	public int FaunaNotices { get; private set; }

	/// <summary>
	/// The ones heard, oldest first, for the drawer's history.
	/// </summary>
	public IReadOnlyList<FaunaNotice> FaunaLog => _faunaLog;

	/// <summary>
	/// Scan one contact.
	/// </summary>
	public Guid ScanFauna(uint id)
	{
		return Scan(ScanKindCode.Fauna, id);
	}

	/// <summary>
	/// Sweep the area for any life sign in range.
	/// </summary>
	public Guid SweepHull()
	{
		// Id 0 asks for a sweep rather than one contact.
		return Scan(ScanKindCode.Fauna, 0);
	}

	/// <summary>
	/// What the pilot may call this contact: its species when known, a lamp for a lamp,
	/// and a mimic by the name it wears.
	/// </summary>
	public static string FaunaName(FaunaInfo f)
	{
		// The species name is used only if the catalog knows it. A lamp is named before a mimic.
		if (f.Species.Length > 0 && FaunaCatalog.FindAny(f.Species) is { } species)
		{
			return ClientText.Name(species.Name);
		}

		if (f.Lamp)
		{
			return ClientText.T("A lamp, where no beacon should be");
		}

		if (f.Mimic)
		{
			return f.MimicName;
		}

		return ClientText.T("Something alive");
	}
}
