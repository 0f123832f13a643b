/*
 * Runs a single scripted encounter from start to finish against an account and a world interface.
 * Start builds the run and its variables. Offer lists the choices the player may take, and Choose
 * resolves one of them: it handles presence holds, crew checks and seeded rolls, then applies
 * effects, records the result and moves to the next step. Apply carries out effect lists, and can
 * queue delayed effects and chained scenarios that FireDue later runs. Randomness comes from
 * SplitMix streams keyed by the run seed, a step or reference hash and an index, so the same
 * inputs give the same outcome. Most mutations end with a bump of the account Version.
 */
using So.Catalog;
using So.Sim.Crew;
using So.Sim.Science;
using System.Globalization;
using System.Text;

namespace So.Sim.Encounters;

public static class EncounterRunner
{
	/// <summary>
	/// Credit losses are capped at this share of the current balance, so 0.05 limits a loss to 5%
	/// of the credits held.
	/// </summary>
	public const double LossBankShare = 0.05;
	/// <summary>
	/// TakenScene is the scenario queued when a crew member is taken. StolenGood is the cargo
	/// placeholder that resolves to whatever lose_cargo last removed. KnowledgeJumps is the default
	/// search range for the knowledge effect.
	/// </summary>
	public const string TakenScene="crew.taken_back";public const string AnonymousPilot="a pilot";public const string StolenGood="$stolen";   public const int KnowledgeJumps = 5;
	public const double RiderTonnes=1d;
	/// <summary>
	/// Returns the hours of earnings a credit loss may reach in a region: 0.5 in Protected or Core
	/// space, 1.5 in Near space and 3 everywhere else.
	/// </summary>
	public const double ChainWaitDays = 14;public static double LossHours(EncounterRegion r)=>r is EncounterRegion.Protected or EncounterRegion.Core?.5:r==EncounterRegion.Near?1.5:3d;
		/// <summary>
		/// Bumps Serial and records Seen before building the run; MarkShown is skipped for chained
		/// runs. The first step is taken from Steps[0], so the scenario needs at least one step.
		/// The cast var is stored only when the binding overrides the scenario cast. A truth fact
		/// is drawn by weight: with weights 2 and 1 the sum is 3, and a roll of 2.4 leaves 0.4,
		/// then -0.6, so the second fact is picked. The object name is filled last so that it can
		/// use the vars set above.
		/// </summary>
		public static EncounterRun Start(EncounterCatalog cat,Scenario s,EncounterAccount a,EncounterTrigger trigger,ulong seed,long now,IReadOnlyDictionary<string,string>vars,bool forced=false,bool chained=false,CastBinding cast=null){a.Serial++;a.Seen[s.Id]=now;if(!chained)MarkShown(a,s,now);if(forced)a.Stats.Forced++;a.Version++;var r=new EncounterRun{Instance=a.Serial,Scenario=s.Id,Step=s.Steps[0].Id,Seed=seed,Trigger=EncounterVocabulary.Name(trigger),Created=now,Object=EncounterVocabulary.ObjectOf(s.Object?.Kind),Chained=chained&&!s.Public,Public=s.Public};foreach(var(k,v)in vars)r.Vars[k]=v;var cn=cast?.Cast??s.Cast;if(cn!=s.Cast)r.Vars["cast"]=cn;var pk=VoicePacks.Find(cn)??VoicePacks.Find(s.Cast);if(pk!=null)r.Vars["voice"]=pk.Id+":"+(SplitMix.Mix(seed,0x701ce)%1000);var person=cast?.People;if(person!=null){r.People=person.Id;r.Vars["people"]=person.Name;}r.Vars["captain"]=Captain(cat,s,seed,cn);if(s.Who!=null)r.Vars["who"]=cast?.People!=null&&s.Who.PeoplePhrase.Length!=0?s.Who.PeoplePhrase:s.Who.Phrase;if(s.Truth.Length!=0){var roll=new SplitMix(SplitMix.Mix(seed,0x7207)).NextDouble()*s.Truth.Sum(t=>Math.Max(0,t.Weight));var picked=s.Truth.FirstOrDefault(t=>(roll-=Math.Max(0,t.Weight))<0)??s.Truth[^1];r.Facts.Add(picked.Fact);}if(s.Hook.Alien.Length>0&&r.People!=0)r.Alien=s.Hook.Alien=="truth"?r.Facts.FirstOrDefault()??"":s.Hook.Alien;var need=s.Conditions.FirstOrDefault(c=>!string.IsNullOrEmpty(c.Npc));if(need!=null){var matched=Director.MatchNpc(need,a);if(matched!=null){r.Vars["npc"]=matched.Name;r.Vars["npc_key"]=matched.Key;}}var o=s.Object;if(o?.Name is {Length:>0})r.Vars["object"]=EncounterText.Fill(o.Name,r.Vars);return r;}
	/// <summary>
	/// Clears the due flag and records the show time, the hook kind and the current block for this
	/// account.
	/// </summary>
	public static void MarkShown(EncounterAccount a,Scenario s,long now){a.Due=false;a.Shown.Add(now);a.Seen[s.Id]=now;a.LastHook=s.Hook.Kind;a.ShownBlock=a.Blocks;a.Count++;a.Stats.Shown++;a.Version++;}
		public static void MarkClosed(EncounterAccount a,long now){a.ClosedAt=now;a.Version++;}
	/// <summary>
	/// Solved state is keyed by the solution id, then the chain id, then the scenario id, so
	/// scenarios that share a solution or chain also share one solve.
	/// </summary>
	public static string MysteryId(Scenario s)=>(s.Solution?.Id is {Length:>0}m?m:s.Chain?.Id is {Length:>0}c?c:s.Id);
	/// <summary>
	/// Hides only the scenario's solution choice, and only once that mystery has been solved or
	/// when any of the solution's needs is not held.
	/// </summary>
	public static bool Hidden(Scenario s,ChoiceDef c,IEncounterWorld w,EncounterAccount a,long now,EncounterRun run)
		=>s.Solution is {} sol&&sol.Choice==c.Id&&(a.Solved.ContainsKey(MysteryId(s))||!sol.Needs.All(r=>Director.Holds(r,w,a,now,CastOf(s,run),run)));
	/// <summary>
	/// Presence actions need the object present unless they are marked objectless; escort always
	/// needs it.
	/// </summary>
	public static bool NeedsObject(ChoiceDef c)=>EncounterVocabulary.IsPresence(c.Action)&&!EncounterVocabulary.Objectless(c.Action)||c.Action=="escort";
	/// <summary>
	/// An explicit Seconds value overrides the action's default presence time; a choice with no
	/// action needs zero seconds.
	/// </summary>
	public static double Needed(ChoiceDef c)=>c.Seconds>0?c.Seconds:c.Action is null?0:EncounterVocabulary.PresenceSeconds(c.Action);
	/// <summary>
	/// Advances the presence timer by dt. Held time builds up only while in reach, not hit and
	/// inside the window; any failure resets it to zero. With Needed 10 and dt 4, Held goes 4, 8,
	/// 12 and returns true on the third tick, but a hit on the second tick starts it again from
	/// zero. The 1e-9 tolerances absorb floating drift.
	/// </summary>
	public static bool Hold(EncounterRun run,ChoiceDef c,bool inReach,bool hit,double dt){run.Elapsed+=dt;var inWindow=c.Within<=0||run.Elapsed>=c.After-1e-9;run.Held=hit||!inReach||!inWindow?0:run.Held+dt;return run.Held>=Needed(c)-1e-9;}
	public static bool TimedOut(EncounterRun run,ChoiceDef c)=>c.Within>0&&run.Elapsed>c.Within+1e-9;
	/// <summary>
	/// Await is the 1-based index of the presence choice in progress, with 0 meaning none; an index
	/// outside the current step's choices yields null.
	/// </summary>
	public static ChoiceDef Awaiting(EncounterCatalog cat,EncounterRun run)
		=> run.Await>0&&(run.Library??cat).Find(run.Scenario)?.Step(run.Step) is {} s&&run.Await<=s.Choices.Length?s.Choices[run.Await-1]:null;
		/// <summary>
		/// Names come from the catalog entry for the cast, then from the voice pack, then from the
		/// catalog "any" list; with no names it returns an empty string. The index comes from a
		/// seed mix, so a run always gets the same captain.
		/// </summary>
		public static string Captain(EncounterCatalog cat,Scenario s,ulong seed,string cast=null)
		{cast??=s.Cast;var names=cat.Names.GetValueOrDefault(cast)??(VoicePacks.Find(cast) is {Names:{Length:>0}}pn?pn.Names:null);names??=cat.Names.GetValueOrDefault("any")??[];return names.Length==0?"":names[(int)(SplitMix.Mix(seed,0xca97)%(ulong)names.Length)];}
		public static IReadOnlyList<ChoiceOffer> Offer(EncounterCatalog cat,EncounterRun run,IEncounterWorld w,EncounterAccount a,long now)
	{
		var offers=new List<ChoiceOffer>();
		// A missing scenario or step yields an empty list instead of an error.
		if((run.Library??cat).Find(run.Scenario) is not {} s||s.Step(run.Step) is not {} st)return offers;
		// Applies the same filters Choose uses to refuse a choice, so anything offered can be
		// chosen. The Number is i+1 because index 0 in Choose means leaving.
		for(var i=0;i<st.Choices.Length;i++){var c=st.Choices[i];if(!cat.Enabled(c)||c.Requires is {}need&&!Director.Holds(need,w,a,now,CastOf(s,run),run)||Hidden(s,c,w,a,now,run)||NeedsObject(c)&&!w.ObjectThere(run))continue;
			// A skill check shows its skill and rank. A requirement shows its skill and rank plus
			// either the good or a faction:level string.
			var (skill,rank,requirement)=c.Check is {} ck?(ck.Skill,ck.Rank,""):c.Requires is {} cq?(cq.Skill??"",cq.Rank,cq.Good??(cq.Level is null?"":Director.Faction(cq.Faction??"$system",w,CastOf(s,run))+":"+cq.Level)):("",0,"");
			// Checks show banded odds computed without crew points. A requirement with any
			// concrete gate shows Prepared, and a requirement that has only a Core gate, or no
			// requirement at all, shows None.
			var odds=c.Check is {} c2?OddsOf(Chance(c2,w)):c.Requires is {}reqs&&(reqs.Core is null||reqs.Skill!=null||reqs.Good!=null||reqs.Level!=null||reqs.Flag!=null||reqs.Hold>0||reqs.Credits>0||reqs.Fuel>0||reqs.Npc!=null||reqs.Fact!=null)?EncounterOdds.Prepared:EncounterOdds.None;
			offers.Add(new(i+1,c,odds,skill,rank,requirement,c.Crew==null?null:CrewOfferFor(c,w,a,now)));
		}
		return offers;
	}
	/// <summary>
	/// Each rank below the check rank costs 10 points and each rank above it adds 8. With Also, the
	/// better bonus counts in full plus half of the worse one when that is positive. For example,
	/// base 50, rank 2: skill rank 1 gives -10 and the also skill at rank 4 gives +16, so 16 + 0
	/// makes 66, which gives 0.66. The result is clamped to 10..90 percent before dividing by 100.
	/// </summary>
	public static double Chance(CheckDef c,IEncounterWorld w,int crewPoints=0)
	{
		double Bonus(string skill){var have=w.SkillRank(skill);return have<c.Rank?-10.0*(c.Rank-have):8.0*(have-c.Rank);}
		var skillBonus=Bonus(c.Skill);
		if(c.Also is {Length:>0}also){var other=Bonus(also);skillBonus=Math.Max(skillBonus,other)+Math.Max(0.0,Math.Min(skillBonus,other))/2.0;}
		return Math.Clamp(c.Base+skillBonus+crewPoints,10.0,90)/100.0;
	}

		/// <summary>
		/// Picks the default team: aboard members with a positive level in the role, ranked by
		/// level (halved when wounded), with ties broken by ordinal key, up to the leadership-based
		/// maximum.
		/// </summary>
		public static List<EncounterNpc> CrewFor(ChoiceDef c,IEncounterWorld w,EncounterAccount a,long now)
		{
			if(c.Crew is not {} cd)return [];
			int max=CrewRules.MaxSent(w.SkillRank("leadership.crew_command"),w.SkillRank("leadership.away_teams"),cd.Away);
			return CrewRules.Aboard(a).Where(n=>CrewRules.LevelFor(n.Crew,cd.Role)>0)
				.OrderByDescending(n=>CrewRules.LevelFor(n.Crew,cd.Role)*(n.Crew.Wounded(now)?.5:1.0))
				.ThenBy(n=>n.Key,StringComparer.Ordinal).Take(max).ToList();
		}
		public static int CrewPoints(ChoiceDef c,IReadOnlyList<EncounterNpc> sent,IEncounterWorld w,long now)
		{
		if(c.Crew is not {} cd||sent.Count==0)return 0;
		var term=CrewRules.Term([..sent.Select(n=>n.Crew)],cd.Role,cd.Away,w.SkillRank("leadership.crisis_leadership"),now,CrewRules.WoundedShare(w.SkillRank("science.field_medicine")));
		// Rescue choices add a flat 10 points once recovery_ops reaches rank 2.
		return term+(cd.Rescue&&w.SkillRank("leadership.recovery_ops")>=2?10:0);
	}
	/// <summary>
	/// Previews the default team for Offer, giving its points, the odds with those points and the
	/// risk band for the region. It returns null when the choice has no crew slot or nobody
	/// qualifies.
	/// </summary>
	static CrewOffer CrewOfferFor(ChoiceDef c,IEncounterWorld w,EncounterAccount a,long now)
	{
		if(c.Crew is not {} cd)return null;var sent=CrewFor(c,w,a,now);if(sent.Count==0)return null;
		var term=CrewPoints(c,sent,w,now);
		var odds=c.Check is {} ck?OddsOf(Chance(ck,w,term)):EncounterOdds.Prepared;
		return new(cd.Role,CrewRules.BandHere(cd.Risk,w.Region is EncounterRegion.Protected or EncounterRegion.Core),sent.Select(n=>n.Key).ToList(),term,odds,c.Requires?.CrewRole is {Length:>0},cd.Away);
	}
	/// <summary>
	/// Checks the player's pick against the crew rules. Null means the pick is refused: crew picked
	/// for a crewless choice, too many members, duplicate keys, or a member who is not aboard or
	/// lacks the role. An empty pick falls back to the single best member only when the choice
	/// requires a crew role.
	/// </summary>
	static List<EncounterNpc> Sent(ChoiceDef c,IReadOnlyList<string> pick,IEncounterWorld w,EncounterAccount a,long now)
		{
			if(c.Crew is not {} cd)return pick is {Count:>0}?null:[];
			var needs=c.Requires?.CrewRole is {Length:>0};if(pick is not {Count:>0})return needs?CrewFor(c,w,a,now).Take(1).ToList():[];
			int max=CrewRules.MaxSent(w.SkillRank("leadership.crew_command"),w.SkillRank("leadership.away_teams"),cd.Away);
			if(pick.Count>max||pick.Distinct(StringComparer.Ordinal).Count()!=pick.Count)return null;
			var sent=new List<EncounterNpc>();
			foreach(var key in pick){var n=CrewRules.Member(a,key);if(n?.Crew is not {Status:"aboard"}||CrewRules.LevelFor(n.Crew,cd.Role)<=0)return null;sent.Add(n);}
			return sent;
		}
		static void CrewAfter(Scenario s,ChoiceDef c,IReadOnlyList<EncounterNpc> sent,EncounterResult result,EncounterAccount a,IEncounterWorld w,EncounterRun run,string stepId,int index,long now,List<EncounterLine> lines)
		{
			if(c.Crew is not {} cd||sent.Count==0)return;
			var civil=w.Region is EncounterRegion.Protected or EncounterRegion.Core;
			var away=w.SkillRank("leadership.away_teams");
			var calm=w.SkillRank("leadership.crisis_leadership")>=3||cd.Away&&away>=3;
			var medicine=ScienceCatalog.Default.Medicine;
			var xp=CrewRules.XpFactor(w.SkillRank("leadership.crew_command"),w.SkillRank("leadership.crew_training"))*CrewRules.SurgeonXp(medicine,w.SkillRank("science.chief_surgeon"),w.SickbayM)*w.CrewBonding;
			// Fate rolls and rescue rolls use separate streams keyed by seed, step and choice
			// index, so resolving the same choice again gives the same fates.
			var step=new SplitMix(SplitMix.Mix(run.Seed,EncounterRunner.Hash(stepId),0xc4e30000ul+(ulong)index));
			var prize=new SplitMix(SplitMix.Mix(run.Seed,EncounterRunner.Hash(stepId),0x5a7e0000ul+(ulong)index));
			for(var k=0;k<sent.Count;k++)
			{
				var n=sent[k];var r=n.Crew;
				// The away pairing bonus goes only to the first of exactly two away-team members,
				// and only when away_teams is rank 2 or higher.
				var fate=CrewRules.Fate(cd.Risk,result,step.NextDouble(),civil,cd.Away&&sent.Count==2&&away>=2&&k==0,calm);
				// A death becomes a wound if triage saves the member or the chief surgeon does.
				if(fate=="dead"&&(CrewRules.TriageSaves(medicine,w.SkillRank("science.triage"),prize.NextDouble())||CrewRules.SurgeonSaves(CrewRules.Book(a),w.SkillRank("science.chief_surgeon"),now)))fate="wounded";
				r.Crises++;
				CrewRules.Note(r,"crisis:"+s.Id+":"+fate);
				if((fate=="fine"||fate=="wounded")&&CrewRules.Gain(r,10*xp))lines.Add(new EncounterLine(EncounterLineKind.Crew,n.Key,6));
				CrewRules.Suffer(n,fate,now,a.System,s.Id,CrewRules.WakeSeconds(medicine,w.SkillRank("science.clone_records"),w.OwnBankFast));
				// Added after Suffer has run, so the cloning status check sees its result. The
				// codes are: 0 fine, 1 wounded, 2 dead and cloning, 3 dead, 4 taken. Code 6 above
				// marks an XP gain.
				lines.Add(new EncounterLine(EncounterLineKind.Crew,n.Key,fate switch{"wounded"=>1,"dead"=>r.Status=="cloning"?2:3,"taken"=>4,_=>0}));
				if(fate=="taken")
				{
					// Any earlier taken chain for the same mate is dropped first, leaving one
					// rescue chain per member. The new chain expires at the member's Until value.
					a.Chains.RemoveAll(x=>x.Scenario==TakenScene&&x.Vars.GetValueOrDefault("mate_key")==n.Key);
					var chain=new PendingChain{Scenario=TakenScene,System=a.System,Expires=r.Until};foreach(var(ck,cv)in run.Vars)chain.Vars[ck]=cv;chain.Vars["mate"]=n.Name;chain.Vars["mate_key"]=n.Key;a.Chains.Add(chain);
				}
			}
		}
	/// <summary>
	/// The generic casts any, people, independent, tithers and the empty cast map to the sol
	/// people.
	/// </summary>
	public static string PeopleOf(string cast)=>cast is "any" or "people" or "independent" or "tithers" or "" ? "sol" : cast;
	/// <summary>
	/// Bands: below 0.30 LongShot, below 0.55 Risky, up to and including 0.75 Fair, above that
	/// Likely; so 0.66 is Fair.
	/// </summary>
	public static EncounterOdds OddsOf(double chance)
		=> chance < .30 ? EncounterOdds.LongShot : chance < .55 ? EncounterOdds.Risky : chance <= .75 ? EncounterOdds.Fair : EncounterOdds.Likely;
	/// <summary>
	/// Index 0 leaves the step and 1..n picks a choice. Presence choices take two calls: the first
	/// starts the hold and returns a pending outcome, and the second comes with presenceDone once
	/// Hold succeeds.
	/// </summary>
	public static ChoiceOutcome Choose(EncounterCatalog cat,EncounterRun run,EncounterAccount a,IEncounterWorld w,int index,long now,bool presenceDone=false,bool late=false,IReadOnlyList<string> crew=null)
	{
		List<EncounterNpc>sent=[];
		ChoiceDef picked=null;
		if((run.Library??cat).Find(run.Scenario) is not {} s||s.Step(run.Step) is not {} st)return new(EncounterRefusal.NotThere);
		OutcomeDef outcome;string reference;EncounterResult result;List<EncounterLine>lines;string next;
		if(index==0){outcome=s.Leave;reference=OutcomeRef.Leave(st.Id);a.Stats.Left++;}
		else
		{
			if(index<1||index>st.Choices.Length)return new(EncounterRefusal.UnknownChoice);
			var c=st.Choices[index-1];if(!cat.Enabled(c)||c.Requires is {}gate&&!Director.Holds(gate,w,a,now,CastOf(s,run),run)||Hidden(s,c,w,a,now,run))return new(c.Requires is {Hold:>0}h&&w.FreeHold<h.Hold?EncounterRefusal.NoHoldSpace:EncounterRefusal.RequirementMissing);
			if(NeedsObject(c)&&!w.ObjectThere(run))return new(EncounterRefusal.ObjectGone);
			// When a finished presence hold is resolved without a new crew list, the crew stored
			// at the start of the hold is reused.
			var chosen=(presenceDone&&run.Await==index&&crew is null?run.Crew:crew)??[];var got=Sent(c,chosen,w,a,now);if(got==null||c.Requires?.CrewRole is {Length:>0}&&got.Count==0)return new(EncounterRefusal.UnknownChoice);
			sent=got;picked=c;
			// Timers reset only when switching to a different presence choice, so calling the same
			// choice again keeps the progress already held.
			if(EncounterVocabulary.IsPresence(c.Action)&&(!presenceDone||run.Await!=index)){if(run.Await!=index){run.Await=index;run.Held=0;run.Elapsed=0;}run.Crew=[..sent.Select(n=>n.Key)];return new(EncounterRefusal.None,"",default,null,false,"",true);}
			run.Crew=[];if(sent.Count>0)run.Vars["mate"]=string.Join(" and ",sent.Select(n=>n.Name));run.Await=0;run.Held=0;run.Elapsed=0;
			// One stream serves both the check roll and the outcome pick, and is keyed by seed,
			// step hash and index, so the same choice at the same step always resolves the same
			// way.
			var roll=new SplitMix(SplitMix.Mix(run.Seed,Hash(st.Id),(ulong)index));
			OutcomeDef[] pool;char kind;
			// A late answer to a timed choice goes straight to the fail pool, skipping the check.
			if(late&&c.Within>0&&c.Fail.Length>0){pool=c.Fail;kind='f';}
			else if(c.Check is { } ck){if(roll.NextDouble()<Chance(ck,w,CrewPoints(c,sent,w,now))){pool=c.Success;kind='s';}else{pool=c.Fail;kind='f';}}
			else{pool=c.Outcomes;kind='o';}
			// An empty success or fail pool falls back to the plain outcomes.
			if(pool.Length==0&&c.Outcomes.Length>0){pool=c.Outcomes;kind='o';}
			var pickedIndex=Pick(pool,roll.NextDouble(),o=>o.When is not {} gate||Director.Holds(gate,w,a,now,CastOf(s,run),run));
			outcome=pickedIndex<0?null:pool[pickedIndex];
			// With no outcome picked, the reference still points at slot 0 so that it stays well
			// formed.
			reference=OutcomeRef.Of(st.Id,c.Id,kind,Math.Max(0,pickedIndex));
			// The solve is recorded on success or on plain outcomes, but not on failure.
			if(s.Solution?.Choice==c.Id&&kind!='f')a.Solved[MysteryId(s)]=now;
		}
		result=EncounterVocabulary.ResultOf(outcome?.Result);
		lines=outcome==null?[]:Apply(s,outcome.Effects,a,w,run.Seed,run.Vars,reference,now,run);
		if(picked!=null)CrewAfter(s,picked,sent,result,a,w,run,st.Id,index,now,lines);
		// A goto to a step that does not exist ends the encounter instead of moving on.
		next=outcome?.Goto is {Length:>0}g&&s.Step(g)!=null?g:"";
		a.AddLog(new EncounterLogEntry{At = now,Scenario = s.Id,Outcome = reference,Result = result,Lines = lines,Vars = new(run.Vars, StringComparer.Ordinal)});
		// LastResults keeps only the two most recent results.
		if(result!=EncounterResult.None){a.LastResults.Add(EncounterVocabulary.Results[result switch{EncounterResult.Good=>0,EncounterResult.Mixed=>1,_=>2}]);if(a.LastResults.Count>2)a.LastResults.RemoveAt(0);switch(result){case EncounterResult.Good:a.Stats.Good++;break;case EncounterResult.Mixed:a.Stats.Mixed++;break;default:a.Stats.Bad++;break;}}
		// Chained and public runs leave the account's closed time alone when they end.
		if(next.Length>0)run.Step=next;else if(!run.Chained&&!run.Public)a.ClosedAt=now;
		a.Version++;
		return new(EncounterRefusal.None,reference,result,lines,next.Length==0,next);
	}
	public static void Expire(EncounterAccount a,EncounterRun run,long now)
	{
		a.Stats.Expired++;
		if(!run.Chained&&!run.Public)a.ClosedAt=now;
		a.AddLog(new EncounterLogEntry{At = now,Scenario = run.Scenario,Outcome = "expired",Result = EncounterResult.None,Vars = new(run.Vars, StringComparer.Ordinal)});
		a.Version++;
	}
	/// <summary>
	/// Weighted pick where weights filtered out by ok count as zero. An empty list gives -1, and an
	/// all-zero total gives 0. With weights 1 and 3 and u=0.5, the target is 2: it passes slot 0
	/// (2-1=1) and lands in slot 1.
	/// </summary>
	public static int Pick(OutcomeDef[]list,double u,Func<OutcomeDef,bool>ok=null)
	{
		var weight=list.Sum(o=>ok?.Invoke(o)==false?0:Math.Max(0,o.Weight));
		if(list.Length==0||weight<=0)return list.Length==0?-1:0;
		var target=u*weight;
		for(var i=0;i<list.Length;i++){var w=ok?.Invoke(list[i])==false?0:Math.Max(0,list[i].Weight);if(target<w)return i;target-=w;}
		// If rounding leaves the target past the end, returns the last entry that has a positive
		// weight.
		for(var i=list.Length-1;i>=0;i--)if((ok?.Invoke(list[i])==false?0:Math.Max(0,list[i].Weight))>0)return i;
		return list.Length-1;
	}
	public static List<EncounterLine> Apply(Scenario s,IEnumerable<EffectDef>effects,EncounterAccount a,IEncounterWorld w,ulong seed,IReadOnlyDictionary<string,string>vars,string reference,long now,EncounterRun run=null)
	{
		var lines=new List<EncounterLine>();
		var later=0;var riders=0;var jobs=0;
		bool? firstSolve=null;
		// The amount taken so far in this sequence is seeded from the taken var, so delayed
		// effects can repay a share of an earlier loss.
		long stolen=vars.TryGetValue("taken",out var ts)&&long.TryParse(ts,out var tv)?tv:0;
		foreach(var e in effects)switch(e.Kind)
		{
			case "credits":
				{var amount=(long)Math.Round(e.Repay>0?e.Repay*stolen:e.Minutes/60.0*w.NphHour);
					var gave=amount>0?w.GiveCredits(amount):0;a.Stats.Paid+=gave;if(gave!=0)lines.Add(new(EncounterLineKind.Credits,"",gave));break;}
			case "lose_credits":
				{var cap=(e.Cap>0?Math.Min(e.Cap,LossHours(w.Region)):LossHours(w.Region))*w.NphHour;var max=Math.Min(cap,LossBankShare*Math.Max(0,w.Credits));var want=(long)Math.Round(Math.Min(e.Minutes/60.0*w.NphHour,max));var took=want>0?w.TakeCredits(want):0;a.Stats.Taken+=took;stolen+=took;if(took!=0)lines.Add(new(EncounterLineKind.Credits,"",-took));break;}
				case "cargo":
					{if(e.Good is not {Length:>0}good)break;
						var tonnes=e.T;
						if(good==StolenGood)
						{
							// The placeholder needs both remembered vars; otherwise nothing is
							// given. The amount is capped at what was actually removed.
							if(!vars.TryGetValue("stolen_good",out var remembered)||!double.TryParse(vars.GetValueOrDefault("stolen_t"),NumberStyles.Float,CultureInfo.InvariantCulture,out var removed))break;
							good=remembered;
							tonnes=Math.Min(e.T,removed);
						}
						var got=w.GiveCargo(good,tonnes);
						if(got>1e-9)lines.Add(new(EncounterLineKind.Cargo,good,got));
						// Any shortfall beyond a small tolerance is reported as a NoRoom line.
						if(got<tonnes-1e-6)lines.Add(new(EncounterLineKind.NoRoom,good,tonnes-got));
						break;
					}
				case "sample":
					{if(e.Subject is not {Length:>0}id)break;
						// Grade defaults to B; an unparsable grade skips the effect.
						if(!Enum.TryParse<SampleGrade>(e.Grade??"B",out var grade))break;
						var got=w.GiveSample(id,grade);
						if(got!=null)lines.Add(new(EncounterLineKind.Cargo,got,ScienceCatalog.Default.Rules.SampleTonnes));
						else lines.Add(new(EncounterLineKind.NoRoom,ScienceCatalog.SampleItem(id,grade),ScienceCatalog.Default.Rules.SampleTonnes));
						break;}
			// "*" targets the largest good held, and a null result skips the effect.
			case "lose_cargo":
				{var good=e.Good=="*"?w.LargestGood():e.Good;if(good==null)break;var removed=w.TakeCargo(good,e.T);if(removed>1e-9)lines.Add(new(EncounterLineKind.Cargo,good,-removed));
					// Remembers what was removed in the run vars so a later $stolen cargo effect
					// can return it; this needs a run.
					if(removed>1e-9&&run!=null)
					{
						run.Vars["stolen_good"]=good;
						run.Vars["stolen_t"]=removed.ToString("0.###",CultureInfo.InvariantCulture);
					}
					break;}
			case "fuel":
				{var got=w.ChangeFuel(e.Jumps);if(Math.Abs(got)>1e-9)lines.Add(new(EncounterLineKind.Fuel,"",got));break;}
			case "standing":
				{var f=Director.Faction(e.Faction??"$cast",w,CastOf(s,vars));var got=w.ChangeStanding(f,e.Points);if(Math.Abs(got)>1e-9)lines.Add(new(EncounterLineKind.Standing,f,got));break;}
			case "damage":
				{var got=w.Damage(e.Share);if(got>1e-9)lines.Add(new(EncounterLineKind.Damage,"",got));break;}
			case "wanted":
				{var faction=Director.Faction(e.Faction??"$system",w,CastOf(s,vars));var minutes=(int)Math.Round(e.Minutes>0?e.Minutes:30);if(w.MakeWanted(faction,minutes))lines.Add(new(EncounterLineKind.Wanted,faction,minutes));break;}
			case "flag":if(e.Flag is {Length:>0}flag)a.SetFlag(flag,e.Days,now);break;
				case "reveal":
					{if(run==null)break;if(e.Fact is not {Length:>0}fact||run.Facts.Contains(fact))break;run.Facts.Add(fact);break;}
				case "job":
					{if(run==null)break;if(e.Job is not {Length:>0}job)break;
						// The running JobsIssued counter gives each job a distinct index.
						var issue=w.IssueJob(new(job,e.Qty>0?e.Qty:1,e.K>0?e.K:1.2,e.Rush,run.JobsIssued++),run);
						lines.Add(issue.Issued?new(EncounterLineKind.Job,job,issue.Reward):new(EncounterLineKind.NoJob,job));break;}
				case "spawn":
					{if(run==null)break;if(e.Role is not {Length:>0}role)break;
						var made=w.Spawn(new(role,role=="object"?1:Math.Max(1,e.Count)),run);
						if(made>0)lines.Add(new(EncounterLineKind.Hostiles,role,made));break;}
				case "later":
					{var clock=!e.NextDock&&e.AfterJumps<=0&&!e.Here;
						// The Ref is suffixed with a per-call counter, which FireDue uses to find
						// this effect's entry again, and each delayed effect gets its own seed.
						var delayed=new PendingLater{Scenario=s.Id,Ref=$"{reference}#{later}",NextDock=e.NextDock,Seed=SplitMix.Mix(seed,0x1a7e,(ulong)later),
						DueBlocks=clock?a.Blocks+Math.Max(1,(long)Math.Ceiling(e.Hours*12)):-1,
						DueJumps=e.AfterJumps>0?a.Jumps+e.AfterJumps:-1,
							System=e.Here&&e.AfterJumps<=0&&!e.NextDock?a.System:0};
						// The current stolen total travels with the delayed effect as the taken
						// var.
						foreach(var(k,v)in vars)delayed.Vars[k]=v;delayed.Vars["taken"]=stolen.ToString(CultureInfo.InvariantCulture);a.Pending.Add(delayed);later++;lines.Add(new(EncounterLineKind.Later,"",clock?e.Hours:0));break;}
			case "rider":
				{
					// Tonnes default to RiderTonnes, are rounded, and are at least 1. The rider
					// reference is passed only when the rider has arrival outcomes, for Arrive to
					// resolve later.
					if(run==null)break;var riderRef=OutcomeRef.Rider(reference,riders++);var tonnes=Math.Max(1,Math.Round(e.Qty>0?e.Qty:RiderTonnes));
					var issue=w.IssueRider(new(e.Nature??"honest",e.Pay??"none",tonnes,e.K>0?e.K:1,run.JobsIssued++,e.Arrive.Length!=0?riderRef:""),run);
					if(!issue.Issued){lines.Add(new(EncounterLineKind.NoJob,"rider"));break;}
					lines.Add(new(EncounterLineKind.Rider,"",tonnes*RiderTonnes));
					if(issue.Reward>0)lines.Add(new(EncounterLineKind.Job,"rider",issue.Reward));break;
				}
			// $npc resolves to the NPC matched when the run started; with no match the effect is
			// skipped.
			case "npc":
				{if(e.Npc is not {Length:>0}key||key=="$npc"&&!vars.TryGetValue("npc_key",out key))break;var name=EncounterText.Fill(e.Name??"",vars);var npc=a.Remember(key,name,e.Disposition,e.Status??"",now);lines.Add(new(EncounterLineKind.Npc,npc.Name,e.Disposition));break;}
			case "bounty":
				{
					if(run==null)break;var key=e.Npc=="$npc"?vars.GetValueOrDefault("npc_key"):e.Npc;
					var name=key is {Length:>0}&&a.Npc(key) is {} npc?npc.Name:EncounterText.Fill(e.Name??"",vars);
					var issue=w.IssueJob(new("bounty",1,e.K>0?e.K:1,false,run.JobsIssued++,name),run);
					lines.Add(issue.Issued?new(EncounterLineKind.Job,"bounty",issue.Reward):new(EncounterLineKind.NoJob,"bounty"));
					// An issued bounty marks a named NPC as an enemy unless it already has a
					// status.
					if(issue.Issued&&key is {Length:>0}&&a.Npc(key) is {} b)
					{if(b.Status.Length==0)b.Status="enemy";b.Seen=now;}
					break;
				}
			case "chain":
				{if(string.IsNullOrEmpty(e.Scenario))break;
					var clock=!e.NextDock&&e.AfterJumps<=0&&e.Hours>0;
					var next=new PendingChain{Scenario=e.Scenario,NextDock=e.NextDock,DueJumps=e.AfterJumps>0?a.Jumps+e.AfterJumps:-1,
					DueBlocks=clock?a.Blocks+Math.Max(1,(long)Math.Ceiling(e.Hours*12)):-1,System=e.Here?a.System:0,Expires=now+(long)Math.Round((e.Days>0?e.Days:ChainWaitDays)*86400),NotBefore=e.WaitHours>0?now+(long)Math.Round(e.WaitHours*3600):0};
					foreach(var(k,v)in vars)next.Vars[k]=v;a.Chains.RemoveAll(c=>c.Scenario==e.Scenario);a.Chains.Add(next);
					lines.Add(new(EncounterLineKind.Later,"",clock?e.Hours:0));break;}
			case "cosmetic":
				{if(e.Item is not {Length:>0}item)break;
					// The first-solve query runs at most once per Apply call and is shared with
					// news effects. Later solvers get the variant item when one exists.
					var id=MysteryId(s);var first=firstSolve??=w.FirstSolve(id);
					var granted=first?item:e.Variant is {Length:>0}alt?alt:item;
					// Keeps the earliest solve time if one is already recorded.
					a.Solved[id]=a.Solved.GetValueOrDefault(id,now);
					if(w.GrantCosmetic(granted,first))lines.Add(new(EncounterLineKind.Cosmetic,granted,first?1:2));break;}
			case "news":
				{if(e.Text is not {Length:>0}text)break;
					// First-only news is skipped unless this is the first solve.
					if(e.First&&!(firstSolve??=w.FirstSolve(MysteryId(s))))break;
					w.News(NewsLine(text,vars,w));break;}
			// The Earned entry ensures each hull is granted at most once per account.
			case "hull":{if(e.Hull is not {Length:>0}hull||a.Earned.Contains("hull:"+hull))break;if(!w.GrantHull(hull,run)){lines.Add(new(EncounterLineKind.NoRoom,hull));break;}a.Earned.Add("hull:"+hull);lines.Add(new(EncounterLineKind.Hull,hull,1));break;}
			case "knowledge":
				{string found=w.RevealSite(e.Site is {Length:>0}p?p:"any",e.Range>0?e.Range:KnowledgeJumps);if(found==null)break;lines.Add(new(EncounterLineKind.Knowledge,found,1));break;}
			case "language":
				{if(run==null||run.People==0)break;var got=w.LanguageContact(e.Points>0?e.Points:25,run);if(got<=1e-9)break;lines.Add(new(EncounterLineKind.Language,"",got));break;}
			// $signal reads the signal var; a positive age is stored in the run vars.
			case "record":
			{if(run==null)break;if(e.Record is not {Length:>0}asked)break;var wanted=asked=="$signal"?vars.GetValueOrDefault("signal"):asked;if(wanted is not {Length:>0})break;var age=w.Record(wanted);if(age<=0)break;run.Vars["record"]=age.ToString(CultureInfo.InvariantCulture);break;}
			case "story":if(run==null)break;if(e.Story is not {Length:>0}storyId)break;lines.Add(w.OpenStory(storyId,run)?new(EncounterLineKind.Job,"story",0):new(EncounterLineKind.NoJob,"story"));break;
			// The scenario's own rival is used when set; otherwise the fixed default is used.
			case "rival":{if(run==null)break;if(e.Rival is not {Length:>0}r)break;var rival=s.Rival is {Length:>0}sr?sr:"kestrel_vane";var line=w.RivalAct(rival,r,run);if(line is not null)lines.Add(line);break;}
			case "hunt":if(run==null)break;if(e.Hunt is not {Length:>0}huntId)break;lines.Add(w.StartHunt(huntId,run)?new(EncounterLineKind.Knowledge,"hunt",1):new(EncounterLineKind.NoJob,"hunt"));break;
			case "heist":if(run!=null&&e.Heist is {Length:>0}hact&&s.Heist is {Length:>0}){w.HeistAct(s.Heist,hact,run);}break;
			// The people default follows the cast, and each recruit in one call gets its own seed.
			case "recruit":
				{var people=e.People is {Length:>0}chosen?chosen:PeopleOf(CastOf(s,vars));var candidate=CrewRules.Offer(a,SplitMix.Mix(seed,0x2ec2,(ulong)jobs++),people,e.Role??"",e.Level,"encounter",now,w.SkillRank("commerce.specialist_recruiting"));lines.Add(new(EncounterLineKind.Recruit,candidate.Name,candidate.Level));break;}
			case "crew":
				{if(e.Op=="release"&&vars.GetValueOrDefault("mate_key") is {Length:>0}key&&CrewRules.Member(a,key) is {} mate&&CrewRules.Release(mate,now,w.SkillRank("leadership.recovery_ops")>=3,s.Id))lines.Add(new(EncounterLineKind.Crew,key,5));
				break;}
			}
		return lines;
	}
	/// <summary>
	/// Loops over a snapshot because entries are removed inside the loop. Each due entry is removed
	/// before lookup, so entries whose scenario or reference no longer resolves are dropped.
	/// </summary>
	public static List<EncounterLogEntry> FireDue(EncounterCatalog cat,EncounterAccount a,IEncounterWorld w,bool docked,long now,bool arrived=false)
	{
		var fired=new List<EncounterLogEntry>();
		foreach(var due in a.Pending.ToArray())
		{
			if(!due.Due(a,docked,arrived))continue;
			a.Pending.Remove(due);if(cat.Find(due.Scenario) is not {} scene||OutcomeRef.FindLater(scene,due.Ref) is not {} planned)continue;
			// Nested later effects are excluded, so a fired delay cannot schedule another.
			var lines=Apply(scene,planned.Effects.Where(e=>e.Kind!="later"),a,w,due.Seed,due.Vars,due.Ref,now);
			// The internal taken amount is removed from the logged vars.
			var log=new EncounterLogEntry{At = now,Scenario = scene.Id,Outcome = "later:"+due.Ref,Result = EncounterVocabulary.ResultOf(planned.Result),Lines = lines,Vars = new(due.Vars, StringComparer.Ordinal)};log.Vars.Remove("taken");
			a.AddLog(log);a.Stats.Later++;fired.Add(log);
		}
		// Version is bumped once, and only when something fired.
		if(fired.Count>0)a.Version++;
		return fired;
	}
	public static string NewsLine(string text,IReadOnlyDictionary<string,string>vars,IEncounterWorld w)
	{
		// In anonymous mode the player is called "a pilot", and the first letter is capitalised in
		// case that phrase opens the line.
		if(!w.NewsAnonymous)return EncounterText.Fill(text,vars);
		var line=EncounterText.Fill(text,new Dictionary<string,string>(vars,StringComparer.Ordinal){["player"]=AnonymousPilot});
		return line.Length>0?char.ToUpperInvariant(line[0])+line[1..]:line;
	}
	/// <summary>
	/// These keys are set for bookkeeping by this class rather than as story text.
	/// </summary>
	public static bool Internal(string key)=>key is "taken" or "stolen_good" or "stolen_t" or "npc_key" or "cast" or "mate_key";
	public static string CastOf(Scenario s,EncounterRun run)=>run==null?s.Cast:CastOf(s,run.Vars);
	/// <summary>
	/// A cast override stored in the vars takes precedence over the scenario cast.
	/// </summary>
	public static string CastOf(Scenario s,IReadOnlyDictionary<string,string>vars)=>vars.GetValueOrDefault("cast") is {Length:>0}c?c:s.Cast;
	/// <summary>
	/// Resolves a rider's arrival the same way Choose resolves a choice. A goto also marks the run
	/// as chained, so that run's closed time is never set when it ends.
	/// </summary>
	public static ChoiceOutcome Arrive(EncounterCatalog cat,EncounterRun run,string riderRef,EncounterAccount a,IEncounterWorld w,long now)
	{
		var s=(run.Library??cat).Find(run.Scenario);if(s is null||OutcomeRef.FindRider(s,riderRef) is not {Arrive.Length:>0}rider)return new(EncounterRefusal.NotThere);
		// Keyed by the rider reference, so each rider's arrival roll is reproducible.
		var roll=new SplitMix(SplitMix.Mix(run.Seed,Hash(riderRef),0xa221));
		var index=Pick(rider.Arrive,roll.NextDouble(),o=>o.When is not {} gate||Director.Holds(gate,w,a,now,CastOf(s,run),run));var outcome=rider.Arrive[index];
		var reference=OutcomeRef.Arrival(riderRef,index);
		var result=EncounterVocabulary.ResultOf(outcome.Result);
		var lines=Apply(s,outcome.Effects,a,w,run.Seed,run.Vars,reference,now,run);
		var next=outcome.Goto is {Length:>0}g&&s.Step(g)!=null?g:"";
		a.AddLog(new EncounterLogEntry{At = now,Scenario = s.Id,Outcome = reference,Result = result,Lines = lines,Vars = new(run.Vars, StringComparer.Ordinal)});
		if(result!=EncounterResult.None){a.LastResults.Add(EncounterVocabulary.Results[result switch{EncounterResult.Good=>0,EncounterResult.Mixed=>1,_=>2}]);if(a.LastResults.Count>2)a.LastResults.RemoveAt(0);switch(result){case EncounterResult.Good:a.Stats.Good++;break;case EncounterResult.Mixed:a.Stats.Mixed++;break;default:a.Stats.Bad++;break;}}
		if(next.Length>0){run.Step=next;run.Chained=true;run.Await=0;run.Held=0;}
		a.Version++;
		return new(EncounterRefusal.None,reference,result,lines,next.Length==0,next);
	}
	/// <summary>
	/// 64-bit FNV-1a over UTF-8 bytes, which, unlike string.GetHashCode, gives the same value in
	/// every process and so keeps seeds stable.
	/// </summary>
	public static ulong Hash(string text){const ulong basis=14695981039346656037UL;ulong h=basis;foreach(var b in Encoding.UTF8.GetBytes(text)){h^=b;h*=1099511628211UL;}return h;}
}
