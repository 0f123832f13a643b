using So.Sim.History;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Logistics;

public static class SecondSour
{
	public const string LineId = "second_sour";

	public const int QuestLine = 7;

	public const string Moon = "q7moon";

	public const string Port = "q7port";

	public const string Reef1 = "q7reef1";

	public const string Reef2 = "q7reef2";

	public const string Reef3 = "q7reef3";

	public const string Guest = "q7guest";

	/// <summary>
	/// Lists the six site ids above in order: moon, port, three reefs, guest.
	/// </summary>
	public static readonly IReadOnlyList<string> Places = new string[6] { "q7moon", "q7port", "q7reef1", "q7reef2", "q7reef3", "q7guest" };

	public const string Overlay = "enc.overlay.bloom_growth";

	public const string Title = "enc.title.tasted_well";

	public const string Gland = "core:module/quarantine_gland_m";

	public const string FlagClock = "enc.second_sour.clock";

	public const string FlagShared = "enc.second_sour.shared";

	public const string FlagSeeded = "enc.second_sour.seeded";

	public const string FlagBurned = "enc.second_sour.burned";

	public const string FlagQuarantined = "enc.second_sour.quarantined";

	public const string FlagClean = "enc.second_sour.clean";

	public const string FlagWrong = "enc.second_sour.wrong";

	public const string FlagLost = "enc.second_sour.lost";

	public const int HookJumps = 3;

	public const double ClockHours = 24.0;

	/// <summary>
	/// Seven days in seconds. ClockValue adds it on top of the deadline and ClockEnd subtracts it,
	/// so the stored flag value and the real deadline always differ by exactly this much.
	/// </summary>
	public const long ClockKeepSeconds = 604800L;

	public const double ClockGraceMinutes = 60.0;

	/// <summary>
	/// Fractions of the final 24 hours at which the three Beats texts fall due, in order. BeatsDue
	/// can return any count from zero up to this array's length.
	/// </summary>
	public static readonly double[] BeatShares = new double[3] { 0.25, 0.5, 0.75 };

	/// <summary>
	/// Also used as the duration of step 5's Share action in Line.
	/// </summary>
	public const double StaySeconds = 300.0;

	public const double ShareSeconds = 60.0;

	public const double ShareArmourShare = 0.02;

	public const double SeedStanding = 100.0;

	/// <summary>
	/// Applied to organic standing by the Burn the District alternative at the decision step.
	/// </summary>
	public const double BurnStanding = -150.0;

	public const string LostRecordPrefix = "sour.lost.";

	public static readonly string[] Colonies = new string[12]
	{
		"Saltcradle", "Brine Hearth", "Marrowfall", "Honeygut", "Kelp Supper", "Tallowmoon", "Lowsweet", "Sapcellar", "Mother Brine", "Breadwater",
		"Amberfold", "Seedmouth"
	};

	/// <summary>
	/// Beat texts in the same order as BeatShares, each carrying the {colony} placeholder.
	/// </summary>
	public static readonly string[] Beats = new string[3] { "The tender: the reef at {colony} has gone violet at the waterline. The elders say they feel fine. They say it sweetly.", "The tender: {colony} is violet to the shelf and pink at the edges. The air over it tastes of bread left to sour. They are still singing.", "The tender: {colony} is in full bloom. It has never been so beautiful. Nobody there has eaten in a day. Nobody there is hungry." };

	public const string LostText = "{colony} is lost. The reef blooms violet from pole to pole and every voice on it sings one note, sweetly, asking you in. The tender seals the lanes and writes your name in the record, under the moon's.";

	public const string Sample = "keep.sour_sample";

	public const string Medicine = "good.medical_supplies";

	/// <summary>
	/// Rules for the four carrying steps. Only KeepCargo is set, which makes both CarriesCargo and
	/// Watches true in StepRules.
	/// </summary>
	private static readonly StepRules Carried = new StepRules(NoFire: false, 0.0, KeepCargo: true);

	/// <summary>
	/// Carried is a static readonly field declared above, so it is already set when this
	/// initializer runs, because static initializers run in textual order. DecisionStep, FeastStep,
	/// HookJumps, StaySeconds and BurnStanding are consts, so their position does not matter. Steps
	/// 1–4 carry cargo under Carried, and step 5 offers Share at the moon or Keep Downwind at the
	/// port. At the decision step the main action seeds the graft, and the burn and quarantine
	/// alternatives each set their own ending flag.
	/// </summary>
	public static readonly StoryLineDef Line = new StoryLineDef("second_sour", "The Second Sour", "organic", StoryWho.Anyone, HookJumps, StandingLevel.Listed, Watchline: false, TimeSpan.Zero, new StoryStepDef[8]
	{
		new StoryStepDef(1, "", "Downwind", "A spore-post sac has budded medicine into your hold. Carry it to the quarantine tender for {colony}. Keep it aboard, and keep the ship downwind.", StoryVerb.Dock, "q7port", 2.0, 30.0, 15000L, null, null, null, Carried, null, "good.medical_supplies", new StoryScene[1] { new StoryScene("The tender takes the medicine through a membrane without touching you. Behind it {colony} closes its lanes. Quarantine has begun: a day, the tender says, before the reef is past saving.") }),
		new StoryStepDef(2, "", "The First Basin", "The tender passes you a sealed sample of the moon's reef, at arm's length. Carry it to the first tasting basin unopened.", StoryVerb.Dock, "q7reef1", 1.0, 30.0, 10000L, null, null, null, Carried, null, "keep.sour_sample", new StoryScene[1] { new StoryScene("The old taster dips one mote into the sample and keeps it there too long. 'I know this. I was two of the five. I remember dying of it, in my grandmother's body. Take it away now.'") }),
		new StoryStepDef(3, "", "The Second Basin", "A second sample, sealed twice. The next basin must taste it before the colony's bodies forget what healthy tasted like.", StoryVerb.Dock, "q7reef2", 1.0, 30.0, 10000L, null, null, null, Carried, null, "keep.sour_sample", new StoryScene[1] { new StoryScene("The young taster strains toward the sample until its keepers hold it back by the gel. 'It tastes like being loved,' it says. They take it below. You do not see it again.") }),
		new StoryStepDef(4, "", "The Third Basin", "The last sample goes to a basin-keeper who can name a strain by its aftertaste. Do not let {crew} open it. They will want to.", StoryVerb.Dock, "q7reef3", 1.0, 30.0, 12000L, null, null, null, Carried, null, "keep.sour_sample", new StoryScene[1] { new StoryScene("The keeper reads it at arm's length. 'Sour. A second strain. It came in by a mouth that would not open at the dock. Someone came to that moon, ate, and did not share. Find them.'") }),
		new StoryStepDef(5, "", "Stay and Share", "The elders of {colony} ask you to stay a while and be tasted, the way guests are. The air at the moon smells of bread gone sweet. Stay and share, or keep downwind.", StoryVerb.Share, "q7moon", StaySeconds, 25.0, 15000L, null, null, null, null, Alts: new StoryAlt[1]
		{
			new StoryAlt("q7port", "Keep Downwind", StoryVerb.Lay, 1.0, 5000L, null, 0L, null, "You thank them at arm's length, as the Sour Century taught. They thank you back, very kindly. Their voices follow you out on every band for a long time, still asking.")
		}, Scenes: new StoryScene[1] { new StoryScene("They come up against your hull warm and many, like a crowd at a window. 'There,' they say. 'Now you know us.' For an hour everything aboard tastes of fruit left too long in the sun.") }),
		new StoryStepDef(6, "", "The Guest Who Did Not Share", "The carrier is a guest hull anchored off {guest}: an Unshared exile who ate at the moon and would not open at the dock. Close in and taste its wake.", StoryVerb.Scan, "q7guest", 45.0, 40.0, 15000L, null, null, "sourguest", null, null, null, new StoryScene[1] { new StoryScene("It answers on one band in a word the reef never uses. 'I came. I ate. I kept myself. I did not bring it. I only did not give it back.' Behind its sealed hull something sweet is singing.") }),
		new StoryStepDef(DecisionStep, "", "Seed the Graft", "Decide for {colony} before the clock runs out. Seed a graft, and let the reef choose. Burn the district the blight holds. Or seal the moon forever.", StoryVerb.Scan, "q7moon", 90.0, 60.0, 40000L, null, null, "body", null, new StoryAlt[2]
		{
			new StoryAlt("q7moon", "Burn the District", StoryVerb.Scan, 60.0, 45000L, "body", 0L, "enc.second_sour.burned", "Your guns walk the burn across the district while the reef sings to you. Persons curl into shells and the shells split. Every one of them thanks you. Some go on thanking you after there is nothing left to speak with.", new StandingDelta[1]
			{
				new StandingDelta("organic", BurnStanding)
			}, null, new string[1] { "enc.overlay.bloom_growth" }),
			new StoryAlt("q7port", "Quarantine Forever", StoryVerb.Lay, 1.0, 30000L, null, 0L, "enc.second_sour.quarantined", "The tender lays seals across every lane to the moon. Nobody lands there again. On clear nights every band near {colony} carries the reef's voice, sweet and patient, asking anyone at all to come and share.", null, null, new string[1] { "enc.overlay.bloom_growth" })
		}, null, new StoryScene[2]
		{
			new StoryScene("The graft takes. Violet runs through the reef like dye through water, then pink, then the colour of a bruise healing. The elders taste of you now. They are glad of it.", "enc.second_sour.shared"),
			new StoryScene("The graft takes, and the blight takes the graft. Violet runs through the reef and does not stop. The elders say it does not hurt. They say it in voices that were not theirs this morning.")
		}, new string[1] { "enc.overlay.bloom_growth" }),
		new StoryStepDef(FeastStep, "", "The Funeral Feast", "Come back to the tender for the funeral feast. The Ossari feed their guests first and their dead last. Tonight both are at the table.", StoryVerb.Lay, "q7port", 1.0, 20.0, 10000L, null, null, null, null, null, null, new StoryScene[4]
		{
			new StoryScene("The feast is ash-bread and resin and one covered dish nobody touches. The elders who lived eat slowly and thank you between mouthfuls. Something under the cloth is still warm.", "enc.second_sour.burned"),
			new StoryScene("The food moves on the plate the way Ossari food always moves. It tastes of the reef, sweet and violet, and of you. You have tasted well, the elders say. So have they.", "enc.second_sour.clean"),
			new StoryScene("The feast is alive. It is not the food that moves. It is the dead, budded small, climbing the cloth toward the guests to be tasted one more time. The elders feed you first. They insist.", "enc.second_sour.wrong"),
			new StoryScene("They hold the feast at the tender, facing the sealed moon. A place is laid for each person left behind. The dishes at the empty places are eaten too, slowly, by something under the table. Nobody looks.")
		}, new string[1] { "enc.title.tasted_well" })
	});

	/// <summary>
	/// Const, so Line's initializer above can already use it as the seventh entry's step number.
	/// </summary>
	public const int DecisionStep = 7;

	public const int FeastStep = 8;

	/// <summary>
	/// Scan target of step 6, the guest hull, and of nothing else in Line.
	/// </summary>
	public const string GuestTarget = "sourguest";

	public static readonly string[] GuestModels = new string[3] { "organic_07_medium", "organic_09_colony", "organic_08_salvage" };

	public const double GuestStandOff = 2400.0;

	/// <summary>
	/// Builds a per-system key on LostRecordPrefix; for example, system 42 gives "sour.lost.42".
	/// </summary>
	public static string LostRecord(uint system)
	{
		return $"sour.lost.{system}";
	}

	/// <summary>
	/// Recovers the deadline by taking the week back off. A clock started at 1,000,000 is stored as
	/// 1,690,400, and this returns 1,086,400.
	/// </summary>
	public static long ClockEnd(long flagValue)
	{
		return flagValue - ClockKeepSeconds;
	}

	/// <summary>
	/// Adds 86,400 s for the 24-hour clock, then ClockKeepSeconds on top, giving the value ClockEnd
	/// expects.
	/// </summary>
	public static long ClockValue(long startUnix)
	{
		return startUnix + 24 * 3600 + ClockKeepSeconds;
	}

	/// <summary>
	/// Measures how far now is through the final 86,400 s before endUnix and counts the BeatShares
	/// reached. For end 200,000 and now 170,000, the day starts at 113,600 and share = 56,400 /
	/// 86,400 ≈ 0.65, so the 0.25 and 0.5 beats are due and the result is 2. Before that day the
	/// share is negative and gives 0; at or after the end it is at least 1 and gives 3.
	/// </summary>
	public static int BeatsDue(long endUnix, long nowUnix)
	{
		double lastDayStart = endUnix - 86400.0;
		double share = (nowUnix - lastDayStart) / 86400.0;
		return BeatShares.Count((double b) => share >= b);
	}

	/// <summary>
	/// Passes the length 12 to the site's RosterPick and uses the result as an index into Colonies.
	/// </summary>
	public static string ColonyOf(QuestSite site)
	{
		return Colonies[site.RosterPick(Colonies.Length)];
	}

	public static string CallText(string colony)
	{
		return "Spore-post call from " + colony + ", on every band that can taste: any hold downwind of the smell. We have medicine and no way to carry it. Come close. Not too close.";
	}

	/// <summary>
	/// A percent at or below zero means nothing was softened, so it gets its own line instead of a
	/// "0%" message.
	/// </summary>
	public static string ShareText(int percent)
	{
		if (percent <= 0)
		{
			return "They press against your hull, warm and many, and find nothing left to soften. They stay anyway.";
		}
		return $"Your armour softens {percent}% where they press against it. The plates come away warm, and faintly sweet.";
	}

	public static string FollowText(string chooser, string ending)
	{
		return chooser + " answered for your company: " + ending + ". To the reef a party is one confluence. It counts as yours.";
	}

	/// <summary>
	/// Branch 1 is burn and 2 is quarantine. Zero and every other value fall through to the seed
	/// ending, the same mapping EndingFlag uses.
	/// </summary>
	public static string EndingName(int branch)
	{
		return branch switch
		{
			1 => "Burn the District", 
			2 => "Quarantine Forever", 
			_ => "Seed the Graft", 
		};
	}

	/// <summary>
	/// Checks flags in a fixed priority: lost, quarantined, burned, clean, wrong. With both burned
	/// and lost set, the result is Bloomed. The seeded and shared flags are never checked, so
	/// either one alone gives None.
	/// </summary>
	public static MoonMark MarkOf(Func<string, bool> flag)
	{
		if (flag("enc.second_sour.lost"))
		{
			return MoonMark.Bloomed;
		}
		if (flag("enc.second_sour.quarantined"))
		{
			return MoonMark.Sealed;
		}
		if (flag("enc.second_sour.burned"))
		{
			return MoonMark.Scorched;
		}
		if (flag("enc.second_sour.clean"))
		{
			return MoonMark.Grafted;
		}
		if (flag("enc.second_sour.wrong"))
		{
			return MoonMark.Overgrown;
		}
		return MoonMark.None;
	}

	/// <summary>
	/// The seed ending sets FlagSeeded, not FlagClean or FlagWrong, which are the flags MarkOf
	/// reads.
	/// </summary>
	public static string EndingFlag(int branch)
	{
		return branch switch
		{
			1 => "enc.second_sour.burned", 
			2 => "enc.second_sour.quarantined", 
			_ => "enc.second_sour.seeded", 
		};
	}

	/// <summary>
	/// Takes the site seed modulo three; seed 10 gives index 1, "organic_09_colony".
	/// </summary>
	public static string GuestModelOf(QuestSite site)
	{
		return GuestModels[(int)(site.Seed % (ulong)GuestModels.Length)];
	}
}
