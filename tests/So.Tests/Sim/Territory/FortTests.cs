using So.Sim.Skills;
using So.Sim.Territory;

namespace So.Tests.Sim.Territory;

public class FortTests
{
    private static readonly Guid A = new("aaaaaaaa-0000-0000-0000-000000000001");
    private static readonly Guid B = new("bbbbbbbb-0000-0000-0000-000000000002");
    private static readonly ConquestRules Rules = ConquestRules.Design;

    /// <summary>A body out in open space that A has occupied and claimed.</summary>
    private static Holding HeldByA()
    {
        var h = Conquest.Start(7, 3, isProtected: false, claimable: true, Holder.Nobody, []);
        h = Conquest.Apply(h, new Presence(Holder.Player(A), false, Rules.OccupySeconds), Rules).Next;
        var claimed = Conquest.Apply(h, new ClaimTitle(A), Rules);
        Assert.True(claimed.Accepted);
        Assert.Equal(HoldingPhase.Held, claimed.Next.Phase);
        return claimed.Next;
    }

    /// <summary>A Watchpost's five parts handed in, assembled by two builders and raised on A's holding.</summary>
    private static Holding Fortified()
    {
        var build = new GateBuild();
        foreach (var role in StarForts.Def(FortSize.Watchpost).Roles)
        {
            var (next, refusal, adapted) = StarForts.Deposit(build, FortSize.Watchpost, FortLook.Standard,
                StarForts.PartId(FortSize.Watchpost, role), A, adapter: false);
            Assert.Equal(FortPartRefusal.None, refusal);
            Assert.False(adapted);
            build = next;
        }
        Assert.Empty(StarForts.OpenRoles(build, FortSize.Watchpost));

        var time = StarForts.AssemblyTime(FortSize.Watchpost, 2);
        Assert.Equal(7.5 * 3600, time, 6);                                          // 12 h alone, 1.6x with a second builder
        var half = StarForts.Assemble(build, FortSize.Watchpost, 2, time / 2, now: 1000);
        Assert.False(StarForts.Finished(half, FortSize.Watchpost));
        var done = StarForts.Assemble(half, FortSize.Watchpost, 2, time / 2, now: 1000 + time / 2);
        Assert.True(StarForts.Finished(done, FortSize.Watchpost));
        Assert.Empty(done.Stock);                                                   // every part went into its stage

        var layers = StarForts.Make(FortSize.Watchpost, fortification: 1);
        var raised = Conquest.Apply(HeldByA(), new FortLayers(layers), Rules);
        Assert.True(raised.Accepted);
        return raised.Next;
    }

    [Fact]
    public void AFortIsAssembledFromItsPartsAndRaisedOnAHolding()
    {
        var h = Fortified();
        var layers = StarForts.Layers(h.Defences);
        Assert.Equal(2, layers.Length);
        Assert.All(layers, l => Assert.Equal(2e6, l.MaxHp));
        Assert.True(StarForts.Stands(h.Defences));
        Assert.Equal("shield", StarForts.LayerName(0, layers.Length));

        // A platform added later goes in front of the fort's layers, which stay last.
        var withPlatform = Conquest.Apply(h, new AddPlatform(A), Rules).Next;
        Assert.Equal(DefenceKind.Platform, withPlatform.Defences[0].Kind);
        Assert.Equal(layers, StarForts.Layers(withPlatform.Defences));
    }

    [Fact]
    public void AFortTakesTheWholeBlowUpToItsCapThenFallsAndTheHoldingIsTaken()
    {
        var h = Conquest.Apply(Fortified(), new AddPlatform(A), Rules).Next;
        var hit = Conquest.Apply(h, new DefenceFire(50_000), Rules);
        Assert.True(hit.Accepted);
        var shield = StarForts.Layers(hit.Next.Defences)[0];
        Assert.Equal(2e6 - 15e3, shield.Hp, 6);                                    // the Watchpost soaks 15k a second
        Assert.Equal(TerritoryRules.Platform.MaxHp, hit.Next.Defences[0].Hp);       // the platform behind it is untouched

        var effects = new List<TerritoryEffectKind>();
        h = hit.Next;
        for (int i = 0; i < 1000 && !h.DefencesDown; i++)
        {
            var r = Conquest.Apply(h, new DefenceFire(50_000), Rules);
            effects.AddRange(r.Effects.Select(e => e.Kind));
            h = r.Next;
        }
        Assert.True(h.DefencesDown);
        Assert.Equal(3, effects.Count(k => k == TerritoryEffectKind.PlatformLost)); // two layers, then the platform
        Assert.Equal(TerritoryEffectKind.DefencesDown, effects[^1]);

        var struck = Conquest.Apply(h, new Presence(Holder.Player(B), false, Rules.OccupySeconds), Rules);
        Assert.Equal(HoldingPhase.Contested, struck.Next.Phase);
        Assert.Equal(TerritoryEffectKind.TitleStruck, Assert.Single(struck.Effects).Kind);
        Assert.False(Conquest.HasAccess(struck.Next, A));

        var taken = Conquest.Apply(struck.Next, new Clock(Rules.WindowBattleSeconds, 0), Rules).Next;
        Assert.Equal(Holder.Player(B), taken.Owner);
        Assert.Equal(HoldingPhase.Held, taken.Phase);
        Assert.False(Conquest.HasAccess(taken, A));                                 // the loser is banned
    }

    [Fact]
    public void AFortBesideAGateShieldsItAndAnNpcHoldingRaisesItsOwn()
    {
        var gate = new Jumpgate { Id = 1, System = 7, Owner = A };
        var layers = StarForts.Make(FortSize.Redoubt, fortification: 1);
        var hit = GateWorks.Damage(gate, layers, 100_000, now: 500);
        Assert.Equal(0, hit.Gate.Damage);
        Assert.Equal(0, hit.Gate.ShieldDamage);
        Assert.Equal(6e6 - 25e3, hit.Defences[0].Hp, 6);

        // A rich NPC body outside protected space builds a Redoubt once its ships and platforms are up.
        var rich = new So.Sim.World.SystemBody(3, "", So.Sim.World.BodyKind.Planet, So.Sim.World.PlanetClass.Garden,
            So.Sim.Vec2.Zero, 6000, true);
        var sys = So.Sim.World.Galaxy.Launch.Find(0)! with { CoreDepth = 9 };
        var caps = NpcDefence.Caps(sys, rich, Holder.Npc("sol"), protectedSpace: false);
        Assert.Equal(FortSize.Redoubt, caps.Fort);
        var npc = Conquest.Start(7, 3, false, true, Holder.Npc("sol"), []);
        npc = NpcDefence.Step(npc, caps, 3, now: 1, underAttack: false);
        npc = NpcDefence.Step(npc, caps, 3, now: 1 + 7 * 86400, underAttack: false);
        Assert.Equal(3, StarForts.Layers(npc.Defences).Length);
    }

    [Fact]
    public void APartOrABuilderTheFortCannotTakeIsRefused()
    {
        var b = new GateBuild();
        FortPartRefusal Put(FortSize size, FortLook look, string item, bool adapter = false) =>
            StarForts.Deposit(b, size, look, item, A, adapter).Refusal;
        Assert.Equal(FortPartRefusal.NotAPart, Put(FortSize.Watchpost, FortLook.Standard, "mat.steel"));
        Assert.Equal(FortPartRefusal.NotAPart, Put(FortSize.Watchpost, FortLook.Standard, "fort.w.dock"));   // no dock on a Watchpost
        Assert.Equal(FortPartRefusal.WrongSize, Put(FortSize.Watchpost, FortLook.Standard, "fort.r.frame"));
        Assert.Equal(FortPartRefusal.WrongLook, Put(FortSize.Watchpost, FortLook.Grown, "fort.w.frame"));
        Assert.Equal(FortPartRefusal.NeedsAdapter, Put(FortSize.Watchpost, FortLook.Standard, "fort_g.w.frame"));
        var (adaptedBuild, ok, adapted) = StarForts.Deposit(b, FortSize.Watchpost, FortLook.Standard, "fort_g.w.frame", A, adapter: true);
        Assert.Equal(FortPartRefusal.None, ok);
        Assert.True(adapted);
        Assert.Equal(FortPartRefusal.NoRoom,
            StarForts.Deposit(adaptedBuild, FortSize.Watchpost, FortLook.Standard, "fort.w.frame", A, false).Refusal);

        // Assembly waits a minute after a blow, stops when the stock runs out, and needs a builder.
        var stocked = StarForts.Deposit(b, FortSize.Watchpost, FortLook.Standard, "fort.w.frame", A, false).Build;
        Assert.Equal(0, StarForts.Assemble(stocked with { LastHit = 990 }, FortSize.Watchpost, 2, 3600, 1000).StageSeconds);
        Assert.Equal(0, StarForts.Assemble(stocked, FortSize.Watchpost, 0, 86400, 1000).Stage);
        Assert.Equal(1, StarForts.Assemble(stocked, FortSize.Watchpost, 1, 86400, 1000).Stage);

        // The skills a size asks for, and the sizes a holdfast carries.
        Assert.Equal(("manufacturing.fortification", 1), StarForts.Missing(FortSize.Watchpost, new SkillSet()));
        var skills = new SkillSet();
        skills.Restore("manufacturing.fortification", 1);
        Assert.Null(StarForts.Missing(FortSize.Redoubt, skills));
        Assert.Equal(("manufacturing.fortification", 3), StarForts.Missing(FortSize.Citadel, skills));
        Assert.True(StarForts.FitsHoldfast(FortSize.Watchpost, So.Sim.Survey.ShelterSize.Small));
        Assert.False(StarForts.FitsHoldfast(FortSize.Redoubt, So.Sim.Survey.ShelterSize.Small));
        Assert.False(StarForts.FitsHoldfast(FortSize.Bastion, So.Sim.Survey.ShelterSize.Large));
    }

    [Fact]
    public void TheTerritoryRulesRefuseWhatAHoldingsStateForbids()
    {
        var layers = StarForts.Make(FortSize.Watchpost, 1);
        TerritoryRefusal On(Holding h, TerritoryEvent e) => Conquest.Apply(h, e, Rules).Refusal;

        // NPC space and giants are nobody's to take; NPC space's own fort still answers fire.
        var guarded = Conquest.Start(1, 1, isProtected: true, claimable: true, Holder.Npc("sol"), [TerritoryRules.Picket]);
        Assert.Equal(TerritoryRefusal.Protected, On(guarded, new ClaimTitle(A)));
        Assert.Equal(TerritoryRefusal.Protected, On(guarded, new DefenceFire(100)));
        Assert.Equal(TerritoryRefusal.None, On(guarded with { Defences = layers }, new DefenceFire(100)));
        var giant = Conquest.Start(1, 2, false, claimable: false, Holder.Nobody, [TerritoryRules.Picket]);
        Assert.Empty(giant.Defences);
        Assert.Equal(TerritoryRefusal.NotClaimable, On(giant, new ClaimTitle(A)));

        // An open body: its defences first, then someone there to claim it.
        var open = Conquest.Start(1, 3, false, true, Holder.Npc("sol"), [TerritoryRules.Picket]);
        Assert.Equal(TerritoryRefusal.DefencesUp, On(open, new ClaimTitle(A)));
        var down = Conquest.Apply(open, new DefenceFire(TerritoryRules.Picket.MaxHp), Rules).Next;
        Assert.Equal(TerritoryRefusal.NotPresent, On(down, new ClaimTitle(A)));
        Assert.Equal(TerritoryRefusal.NotOwner, On(down, new FortLayers(layers)));
        Assert.Equal(TerritoryRefusal.Invalid, On(down, new DefenceFire(double.NaN)));

        // A held body: only its owner fits it out, up to the platform limit.
        var held = HeldByA();
        Assert.Equal(TerritoryRefusal.AlreadyHeld, On(held, new ClaimTitle(B)));
        Assert.Equal(TerritoryRefusal.NotOwner, On(held, new AddPlatform(B)));
        for (int i = 0; i < Rules.MaxPlatforms; i++) held = Conquest.Apply(held, new AddPlatform(A), Rules).Next;
        Assert.Equal(TerritoryRefusal.Limit, On(held, new AddPlatform(A)));
        Assert.Equal(TerritoryRefusal.Invalid, On(held, new FortLayers([TerritoryRules.Picket])));

        // While a window is open nothing is fitted and nothing more is fired at.
        var contested = HeldByA() with { Phase = HoldingPhase.Contested, Conqueror = Holder.Player(B) };
        Assert.Equal(TerritoryRefusal.WindowOpen, On(contested, new FortLayers(layers)));
        Assert.Equal(TerritoryRefusal.WindowOpen, On(contested, new AddPlatform(A)));
        Assert.Equal(TerritoryRefusal.WindowOpen, On(contested, new DefenceFire(100)));
    }

    [Fact]
    public void AClaimWaitsForTheWholeOccupation()
    {
        var open = Conquest.Start(1, 3, false, true, Holder.Npc("sol"), [TerritoryRules.Picket]);
        var down = Conquest.Apply(open, new DefenceFire(TerritoryRules.Picket.MaxHp), Rules).Next;
        var brief = Conquest.Apply(down, new Presence(Holder.Player(A), false, 1.0 / 30), Rules).Next;
        Assert.Equal(TerritoryRefusal.NotPresent, Conquest.Apply(brief, new ClaimTitle(A), Rules).Refusal);
        var stayed = Conquest.Apply(brief, new Presence(Holder.Player(A), false, Rules.OccupySeconds), Rules).Next;
        Assert.True(Conquest.Apply(stayed, new ClaimTitle(A), Rules).Accepted);
    }
    [Fact]
    public void BayModulesFitTheirSizeAndLookAndScaleTheLayersAndGuns()
    {
        string Mod(FortModuleKind kind, FortLook look = FortLook.Standard) => FortModules.Id(FortSize.Redoubt, kind, look);
        FortPartRefusal Check(FortSize size, FortLook look, string item, bool adapter = false) =>
            FortModules.Check(size, look, item, adapter, out _);

        Assert.Equal(FortPartRefusal.None, Check(FortSize.Redoubt, FortLook.Standard, Mod(FortModuleKind.Shield)));
        Assert.Equal(FortPartRefusal.WrongSize, Check(FortSize.Bastion, FortLook.Standard, Mod(FortModuleKind.Shield)));
        Assert.Equal(FortPartRefusal.WrongSize, Check(FortSize.Redoubt, FortLook.Standard, Mod(FortModuleKind.Dock)));   // docks from a Bastion
        Assert.Equal(FortPartRefusal.WrongPeople, Check(FortSize.Redoubt, FortLook.Grown, Mod(FortModuleKind.Gun)));
        Assert.Equal(FortPartRefusal.WrongPeople, Check(FortSize.Redoubt, FortLook.Grown, "core:module/sensor_array_xl"));
        Assert.Equal(FortPartRefusal.NeedsAdapter, Check(FortSize.Redoubt, FortLook.Standard, Mod(FortModuleKind.Gun, FortLook.Grown)));
        Assert.Equal(FortPartRefusal.None, FortModules.Check(FortSize.Redoubt, FortLook.Standard, Mod(FortModuleKind.Gun, FortLook.Grown), true, out var adapted));
        Assert.True(adapted);
        Assert.Equal(FortPartRefusal.NotAPart, Check(FortSize.Redoubt, FortLook.Standard, StarForts.PartId(FortSize.Redoubt, "frame")));

        var layers = StarForts.Make(FortSize.Redoubt, 1);
        layers[2] = layers[2] with { Dps = 100 };
        string[] fitted = [Mod(FortModuleKind.Shield), Mod(FortModuleKind.Shield), Mod(FortModuleKind.Armour), Mod(FortModuleKind.Gun)];
        layers[1] = layers[1] with { Hp = 1e6 };
        var refit = FortModules.Refit(layers, [], fitted);
        Assert.Equal(6e6 * 1.3, refit[0].MaxHp, 3);
        Assert.Equal(6e6 * 1.3, refit[0].Hp, 3);
        Assert.Equal(6e6 * 1.1, refit[1].MaxHp, 3);
        Assert.Equal(1e6 + 6e5, refit[1].Hp, 3);                                      // a hurt layer gains the added hull only
        Assert.Equal(6e6, refit[2].MaxHp, 3);
        Assert.Equal(125, refit[2].Dps, 9);
        Assert.Equal(layers.Select(u => u.MaxHp), FortModules.Refit(refit, fitted, []).Select(u => Math.Round(u.MaxHp, 3)));
    }
}
