/*
 * Serves as the client's entry-side helper set: it picks offline UI and model gallery renders from
 * command-line flags, builds HUD hack buttons and cycles hack and target picks from live
 * GameClient state, loads UI fonts at a given scale, reads server, invite and dev-token text
 * files, and turns server disconnect reasons into player-facing text. The two gallery dispatchers
 * test flags in a fixed order and return the first matching mode's exit code, so the order of the
 * checks decides which mode wins when several flags are given. ArgValue is the shared flag reader:
 * it returns the argument that follows a flag. PlainDisconnect hands the catalog and client-cap
 * reasons to CatalogRequiredText and ClientCapText, which read a number that follows the marker
 * word.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.Patcher;
using So.Sim;
using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.Net;
using So.Sim.World;
using So.UI;

namespace So.Client;

public static partial class Program
{
    /// <summary>
    /// PlainDisconnect returns this for any reason containing update_required, unless an earlier
    /// marker in its chain matched first.
    /// </summary>
    internal const string UpdateRequiredText = "This version of the game is out of date for the server. Restart it so the launcher can update it.";
    /// <summary>
    /// PlainDisconnect matches this marker only after kicked and reset_incomplete, so a reason that
    /// also contains either of those gets that text instead.
    /// </summary>
    internal const string PilotResetReason = "pilot_reset";

    /// <summary>
    /// Scan codes for physical keys, each named by its key, so that key checks can be written by
    /// name rather than by number.
    /// </summary>
    private const int ScX = 27;
    private const int ScY = 28;
    private const int ScF9 = 66;
    private const int ScA = 4;
    private const int ScB = 5;
    private const int ScC = 6;
    private const int ScD = 7;
    private const int ScG = 10;
    private const int ScH = 11;
    private const int ScR = 21;
    private const int ScS = 22;
    private const int ScV = 25;
    private const int ScW = 26;
    private const int Sc1 = 30;
    private const int Sc2 = 31;
    private const int Sc3 = 32;
    private const int Sc4 = 33;
    private const int Sc5 = 34;
    private const int Sc6 = 35;
    private const int Sc0 = 39;
    private const int ScTab = 43;
    private const int ScSpace = 44;
    private const int ScF1 = 58;
    private const int ScF2 = 59;
    private const int ScF3 = 60;
    private const int ScF4 = 61;
    private const int ScE = 8;
    private const int ScM = 16;
    private const int ScF = 9;
    private const int ScN = 17;
    private const int ScJ = 13;
    private const int ScK = 14;
    private const int ScReturn = 40;
    private const int ScBackspace = 42;
    private const int ScF5 = 62;
    private const int ScF6 = 63;
    private const int ScF7 = 64;
    private const int ScF8 = 65;
    private const int ScF10 = 67;
    private const int ScF11 = 68;
    private const int ScKeypadEnter = 88;
    private const int ScSlash = 56;
    private const int ScLCtrl = 224;
    private const int ScRCtrl = 228;
    private const int ScQ = 20;
    private const int ScHome = 74;
    private const int ScLShift = 225;
    private const int ScRShift = 229;
    private const int ScEsc = 41;
    private const int ScRight = 79;
    private const int ScLeft = 80;
    private const int ScDown = 81;
    private const int ScUp = 82;

    /// <summary>
    /// NextHackPick steps through these in this order and wraps around. All is first, so an unknown
    /// current pick moves to All; Distress is skipped unless the distress cutting skill is at rank
    /// 1 or more.
    /// </summary>
    private static readonly HackSystemCode[] HackPicks =
    {
        HackSystemCode.All,
        HackSystemCode.Weapons,
        HackSystemCode.Engines,
        HackSystemCode.Shields,
        HackSystemCode.Sensors,
        HackSystemCode.Cargo,
        HackSystemCode.Distress,
    };

    /// <summary>
    /// Bodies of the first system in the launch galaxy, computed once when the class is first
    /// initialised; the field is not readonly, so it can be reassigned.
    /// </summary>
    private static Body[] OfflineBodies = Galaxy.Launch.Systems[0].SimBodies().ToArray();

    /// <summary>
    /// Tests gallery flags in a fixed order and returns the exit code of the first mode that
    /// matches, falling back to UiGallery.Run when none match. For example, passing both --controls
    /// and --dock runs only the controls gallery, and --front-end-screen takes precedence over
    /// every other flag.
    /// </summary>
    private static int RunUiGallery(string[] args, Renderer renderer, UiRenderer uiRenderer, (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) fonts, string galleryOut, float uiScale)
    {
        // Matches whole arguments only, so "--dock=1" does not count as "--dock".
        bool Has(string flag) => args.Contains(flag);

        bool pseudo = Has("--pseudo");
        // Null when --golden is absent or is the last argument; otherwise it is the next argument,
        // even if that argument is itself a flag.
        string? golden = ArgValue(args, "--golden");
        bool updateGolden = Has("--update-golden");
        var (bold, text, small, semibold) = fonts;

        string? screen = ArgValue(args, "--front-end-screen");
        if (screen != null)
            return MenuGallery.Run(renderer, uiRenderer, fonts, screen, pseudo, galleryOut, golden, updateGolden, uiScale, 0);

        // When several menu flags are given, the precedence is launcher, then launcher-featured,
        // then game-menu, then start-screen. "--tab notes" selects tab 1; any other tab, or no
        // tab, selects 0.
        if (Has("--launcher") || Has("--launcher-featured") || Has("--start-screen") || Has("--game-menu"))
        {
            string menuScreen = Has("--launcher") ? "launcher"
                : Has("--launcher-featured") ? "launcher-featured"
                : Has("--game-menu") ? "game-menu"
                : "start-screen";
            return MenuGallery.Run(renderer, uiRenderer, fonts, menuScreen, pseudo, galleryOut, golden, updateGolden, uiScale, ArgValue(args, "--tab") == "notes" ? 1 : 0);
        }

        if (Has("--controls"))
            return UiGallery.RunControls(renderer, uiRenderer, bold, text, small, galleryOut, golden, updateGolden);
        if (Has("--assistant"))
            return UiGallery.RunAssistant(renderer, uiRenderer, bold, text, small, pseudo, galleryOut, golden, updateGolden);

        // The station sheet takes the value that follows --station and passes no golden file.
        string? station = ArgValue(args, "--station");
        if (station != null)
            return StationSheet.Run(renderer, uiRenderer, bold, text, small, semibold, uiScale, station, galleryOut, null);

        if (Has("--hangar"))
            return UiGallery.RunHangar(renderer, uiRenderer, bold, text, small, ArgValue(args, "--tab") == "looks", galleryOut);
        if (Has("--crew"))
            return UiGallery.RunCrew(renderer, uiRenderer, bold, text, small, Has("--faces"), ArgValue(args, "--tab"), galleryOut, golden, updateGolden);
        if (Has("--vt-warning"))
            return UiGallery.RunVoidWarning(renderer, uiRenderer, bold, text, small, galleryOut);
        if (Has("--throat-cards"))
            return UiGallery.RunThroatCards(renderer, uiRenderer, bold, text, small, galleryOut);
        if (Has("--class-cards"))
            return UiGallery.RunClassCards(renderer, uiRenderer, bold, text, small, semibold, galleryOut);
        if (Has("--dock"))
            return UiGallery.RunDock(renderer, uiRenderer, bold, text, small, semibold, Has("--ship-bound"), galleryOut, golden, updateGolden);
        if (Has("--bar"))
            return UiGallery.RunBar(renderer, uiRenderer, bold, text, small, Has("--faces"), ArgValue(args, "--tab"), galleryOut, golden, updateGolden);
        if (Has("--looks"))
            return UiGallery.RunLooks(renderer, uiRenderer, bold, text, small, pseudo, galleryOut);
        if (Has("--you"))
            return UiGallery.RunYou(renderer, uiRenderer, bold, text, small, pseudo, galleryOut, golden, updateGolden);
        if (Has("--notices"))
            return UiGallery.RunNotices(renderer, uiRenderer, bold, text, small, semibold, pseudo, galleryOut, golden, updateGolden);
        if (Has("--blast"))
            return UiGallery.RunBlast(renderer, uiRenderer, bold, text, small, semibold, pseudo, galleryOut, golden, updateGolden);

        // Danger-proof takes its own output value from the flag and is not given galleryOut.
        string? dangerProof = ArgValue(args, "--danger-proof");
        if (dangerProof != null)
            return GalaxyMapGallery.RunDangerProof(renderer, uiRenderer, bold, text, small, dangerProof, uiScale);

        if (Has("--map-golden"))
            return GalaxyMapGallery.RunGolden(renderer, uiRenderer, bold, text, small, galleryOut, golden, updateGolden);
        if (Has("--galaxy-map"))
            return GalaxyMapGallery.Run(renderer, uiRenderer, bold, text, small, galleryOut, args, uiScale);
        if (Has("--jump-lines"))
            return JumpGallery.Run(renderer, uiRenderer, bold, text, small, galleryOut);
        if (Has("--track-player"))
            return UiGallery.RunTrackPlayer(renderer, uiRenderer, bold, text, small, semibold, pseudo, galleryOut);
        if (Has("--sensors"))
            return SensorGallery.Run(renderer, uiRenderer, bold, text, small, semibold, uiScale, Has("--colour-blind"), galleryOut, golden, updateGolden);
        if (Has("--camera"))
            return UiGallery.RunCamera(renderer, uiRenderer, bold, text, small, pseudo, galleryOut, golden, updateGolden);
        if (Has("--two-sided-market"))
            return ArtGallery.RunTwoSidedMarket(renderer, uiRenderer, bold, text, small, galleryOut, Has("--desk"), Has("--capital-floor"));
        if (Has("--broker-icons"))
            return ArtGallery.RunBroker(renderer, uiRenderer, bold, text, small, galleryOut);
        if (Has("--art-faces"))
            return ArtGallery.RunFaces(renderer, uiRenderer, bold, text, small, galleryOut);
        if (Has("--quest-detail") || Has("--quest-done"))
            return ArtGallery.RunQuestBugs(renderer, uiRenderer, bold, text, small, galleryOut, Has("--quest-done"));
        if (Has("--art-boards"))
            return ArtGallery.RunBoards(renderer, uiRenderer, bold, text, small, galleryOut);

        // The offer precedence is complete, then again, then scan; either --complete or --again
        // also implies the scanned state without needing --scanned.
        if (Has("--scan-card"))
        {
            ScanOffer offer = Has("--complete") ? ScanOffer.Complete
                : Has("--again") ? ScanOffer.Again
                : ScanOffer.Scan;
            bool scanned = Has("--scanned") || Has("--complete") || Has("--again");
            return ScanGallery.Run(renderer, uiRenderer, bold, text, small, scanned, galleryOut, offer, Has("--with-cargo"));
        }

        string? jobsSheet = ArgValue(args, "--jobs-sheet");
        if (jobsSheet != null)
            return JobsGallery.Run(renderer, uiRenderer, bold, text, small, galleryOut, jobsSheet);

        if (Has("--confirm-sheet"))
            return ArtGallery.RunConfirm(renderer, uiRenderer, bold, text, small, galleryOut, Has("--journal"), Has("--armed"));

        if (Has("--skills"))
            return UiGallery.RunSkills(renderer, uiRenderer, bold, text, small, pseudo, galleryOut, golden, updateGolden, semibold, uiScale,
                ArgValue(args, "--pilot"), ArgValue(args, "--tab"), Has("--explainer"), Has("--piracy"), ArgValue(args, "--route"), ArgValue(args, "--search"));

        // Reached only when no earlier flag matched.
        return UiGallery.Run(renderer, uiRenderer, bold, text, small, pseudo, galleryOut, golden, updateGolden);
    }

    /// <summary>
    /// Each non-null field of o selects a mode, and the fields are tested in their declared order,
    /// so the first one set wins. When none is set, ShipGallery runs with o.Ships, which may be
    /// null. Each branch returns that gallery's exit code.
    /// </summary>
    private static int RunModelGallery(string[] args, Renderer renderer, UiRenderer uiRenderer, (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) fonts,
        ShipCatalogue catalogue, FitModels fitModels, FitModels repoFits, List<GpuMesh> starter, string starterPath, WorldScene scene, string? repoRoot,
        (string? MakeSkin, string? Backdrops, string? Markings, string? Weapons, string? Tiers, string? ModuleArt, string? SkinPreview,
         string? Stations, string? Fleet, string? Carriers, string? Starters, string? Ships) o)
    {
        // Returns the argument n places after flag, or "" when that runs past the end. For args
        // ["--make-skin", "a", "b"], After("--make-skin", 2) is "b"; with only the first two
        // arguments it is "".
        string After(string flag, int n)
        {
            int at = Array.IndexOf(args, flag);
            return at + n >= args.Length ? "" : args[at + n];
        }

        bool Has(string flag) => args.Contains(flag);

        // Uses --mask-cell when it parses as an int; otherwise it uses the default the calling
        // mode passes (480, 640 or 400).
        int MaskCell(int fallback) => int.TryParse(ArgValue(args, "--mask-cell"), out int cell) ? cell : fallback;

        // Parsed with the invariant culture, so "0.5" reads the same in every locale; a value that
        // does not parse makes float.Parse throw. It is set before any mode is chosen, so it is
        // already in place for whichever mode runs.
        string? paintWear = ArgValue(args, "--paint-wear");
        if (paintWear != null)
            PaintMasks.WearOverride = float.Parse(paintWear, CultureInfo.InvariantCulture);

        // Without a repo root, make-skin does nothing and reports success with 0.
        if (o.MakeSkin != null)
            return repoRoot != null ? SkinTool.Make(repoRoot, o.MakeSkin, After("--make-skin", 2)) : 0;

        if (o.Backdrops != null)
            return SkinTool.Backdrops(renderer, uiRenderer, fonts.Bold, fonts.Small, ShipModel.For(starter), o.Backdrops);

        if (o.Markings != null)
        {
            string? viewWidth = ArgValue(args, "--view-width");
            return MarkingGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, o.Markings, ArgValue(args, "--only"),
                viewWidth != null ? double.Parse(viewWidth, CultureInfo.InvariantCulture) : 220d, ArgValue(args, "--wear"));
        }

        // The charge gallery runs only after the weapon gallery returns 0; a non-zero result is
        // returned as-is, and the charge pass is skipped.
        if (o.Weapons != null)
        {
            int result = WeaponGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, o.Weapons);
            if (result == 0)
                return ChargeGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, ChargeGallery.PathFor(o.Weapons));
            return result;
        }

        if (o.Tiers != null)
            return TierGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, starterPath, o.Tiers, ArgValue(args, "--golden"), Has("--update-golden"));

        // Within module art, --module-icons wins over --gun-renders, and the module gallery is the
        // default.
        if (o.ModuleArt != null)
        {
            string? iconsOut = ArgValue(args, "--module-icons");
            if (iconsOut != null)
                return ModuleIcons.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, iconsOut, o.ModuleArt);

            string? gunsOut = ArgValue(args, "--gun-renders");
            if (gunsOut != null)
                return GunRenders.Run(renderer, fitModels, gunsOut, o.ModuleArt);

            return ModuleGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, repoFits, o.ModuleArt, ArgValue(args, "--golden"), Has("--update-golden"));
        }

        if (o.SkinPreview != null)
            return SkinTool.Preview(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, repoRoot, o.SkinPreview, After("--skin-preview", 2));

        // Sub-flag precedence is a3-proof, then pocket-proof, then the plain station gallery.
        if (o.Stations != null)
        {
            if (Has("--a3-proof"))
                return StructureGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, scene.Stations, o.Stations);
            if (Has("--pocket-proof"))
                return PocketGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Text, fonts.Small, scene.Stations, o.Stations);
            return StationGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, scene.Stations, ShipModel.For(starter), o.Stations, ArgValue(args, "--only"));
        }

        // Fleet sub-modes are tested in this order and the first present flag wins; the plain
        // fleet gallery runs when none of them is given.
        if (o.Fleet != null)
        {
            if (Has("--look-proof"))
                return LookProof.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, scene.Stations, o.Fleet, ArgValue(args, "--only"));
            if (Has("--civ-look-proof"))
                return CivLookProof.Run(renderer, uiRenderer, fonts.Small, catalogue, fitModels, o.Fleet, ArgValue(args, "--only"), ArgValue(args, "--civ-colours"));
            if (Has("--store-look-proof"))
                return StoreLookProof.Run(renderer, uiRenderer, fonts.Small, catalogue, fitModels, o.Fleet, ArgValue(args, "--looks"), ArgValue(args, "--only"), MaskCell(480));
            if (Has("--civ-fleet"))
                return FleetGallery.CivFleet(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, o.Fleet);
            // With --stations, the ladder draws from the station scene's catalogue instead of the
            // ship catalogue.
            if (Has("--ladder"))
                return FleetGallery.Ladder(renderer, uiRenderer, fonts.Bold, fonts.Small, Has("--stations") ? scene.Stations.Catalogue : catalogue, o.Fleet, ArgValue(args, "--only"), ArgValue(args, "--paint"));
            if (Has("--views"))
                return SolidViews.Run(renderer, uiRenderer, fonts.Small, catalogue, fitModels, o.Fleet, ArgValue(args, "--only"), MaskCell(640), ArgValue(args, "--mask-file"));
            // The lighting proof tags its output "after" unless --tag gives another value.
            if (Has("--lighting-proof"))
                return LightingProof.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, scene.Stations, o.Fleet, ArgValue(args, "--only"), ArgValue(args, "--tag") ?? "after", ArgValue(args, "--targets"), Has("--thrust"));
            if (Has("--mask-proof"))
                return PaintMaskProof.Run(renderer, uiRenderer, fonts.Small, catalogue, fitModels, scene.Stations, o.Fleet, ArgValue(args, "--only"), MaskCell(400), ArgValue(args, "--mask-file"));
            return FleetGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, o.Fleet, ArgValue(args, "--only"), Has("--to-scale"), Has("--close"), ArgValue(args, "--paint"));
        }

        if (o.Carriers != null)
            return CarrierGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, o.Carriers);

        if (o.Starters != null)
            return StarterGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, fitModels, starterPath, o.Starters);

        return ShipGallery.Run(renderer, uiRenderer, fonts.Bold, fonts.Small, catalogue, o.Ships, Has("--all"), ArgValue(args, "--only"));
    }

    /// <summary>
    /// Advances to the next entry in HackPicks after the current pick. From Engines at index 2,
    /// step 1 gives Shields. From Cargo at index 5, with distress cutting below rank 1, step 1
    /// lands on Distress and is skipped, and step 2 wraps to All.
    /// </summary>
    private static HackSystemCode NextHackPick(GameClient online)
    {
        // IndexOf gives -1 when the current pick is not in the list, so step 1 lands on index 0.
        int at = Array.IndexOf(HackPicks, online.HackPick);
        for (int step = 1; step <= HackPicks.Length; step++)
        {
            HackSystemCode pick = HackPicks[(at + step) % HackPicks.Length];
            if (pick != HackSystemCode.Distress || online.Skills.LiveRank("survey.distress_cutting") >= 1)
                return pick;
        }
        return HackSystemCode.All;
    }

    /// <summary>
    /// Builds one button for each hack whose skill rank and situation allow it. The HUD strip is
    /// null only when there are no status lines and no buttons. Each button's action captures
    /// online and calls Hack with its kind; the id and string arguments stay 0 or "" except where a
    /// hack needs a target.
    /// </summary>
    private static HudHacks? HackStrip(GameClient online)
    {
        var status = online.HackStatusLines();
        var buttons = new List<HudHackButton>();
        var skills = online.Skills;

        // Data lifting needs a docked body; the other hacks below require flying instead.
        if (skills.LiveRank("survey.data_lifting") >= 1 && online.DockedBody.HasValue)
        {
            buttons.Add(new HudHackButton(Loc.T("Lift records"),
                Loc.T("Data Lifting: hack this port's terminal for its departing haulers' manifests (and more at higher ranks)"),
                () => online.Hack(HackKindCode.DataLift, 0u, 0u, "", "")));
        }

        if (skills.LiveRank("survey.false_colours") >= 1 && online.Flying)
        {
            buttons.Add(new HudHackButton(Loc.T("False colours"),
                Loc.T("False Colours: this system's holder reads you Neutral for a while. Caught, you lose standing with it"),
                () => online.Hack(HackKindCode.FalseColours, 0u, 0u, "", "")));
        }

        if (skills.LiveRank("survey.overclocking") >= 1 && online.Flying)
        {
            // The button appears only when a fitted module qualifies for a self-hack.
            string? module = SelfHackTarget(online);
            if (module != null)
            {
                buttons.Add(new HudHackButton(Loc.T("Overclock"),
                    Loc.F("System Overclocking: self-hack your {0} for a while. It can fail, and a failure can burn it", new object[] { Modules.Find(module)?.Name ?? module }),
                    () => online.Hack(HackKindCode.Overclock, 0u, 0u, module, "")));
            }
        }

        // The pattern needs both Augments and a non-empty Implants array; the action always
        // targets Implants[0].
        if (skills.LiveRank("survey.overclocking") >= 2 && online.Augments is { } aug && aug.Implants is { Length: > 0 })
        {
            buttons.Add(new HudHackButton(Loc.T("Overdrive implant"),
                Loc.T("System Overclocking 2: your first implant at half again its effect for 10 minutes; a failure takes it offline for an hour"),
                () => online.Hack(HackKindCode.ImplantOverdrive, 0u, 0u, aug.Implants[0], "")));
        }

        // Either vault skill at rank 1 is enough. The site id is read when the strip is built and
        // captured in the button's action.
        if ((skills.LiveRank("survey.vault_cracking") >= 1 || skills.LiveRank("survey.megavault_breaching") >= 1)
            && online.Flying && online.NearestElderSite() is uint site)
        {
            buttons.Add(new HudHackButton(Loc.T("Crack vault"),
                Loc.T("Vault Cracking: force an elder archive outside its window, or breach a megavault"),
                () => online.Hack(HackKindCode.VaultCrack, 0u, site, "", "")));
        }

        return status.Count + buttons.Count != 0 ? new HudHacks(status, buttons) : null;
    }

    /// <summary>
    /// Returns the first layout entry, in layout order, that is not rig work, has a module
    /// definition, has no NeverRigged entries and has at least one self-hack stat; returns null
    /// when no entry qualifies.
    /// </summary>
    private static string? SelfHackTarget(GameClient online)
    {
        RigsDef rigs = CraftingCatalog.Default.Rigs;
        foreach (LayoutEntry entry in online.OwnFit.Layout.Entries)
        {
            if (RigsDef.IsRigWork(entry.Module))
                continue;
            ModuleDef? module = Modules.Find(entry.Module);
            if (module != null && RigsDef.NeverRigged(module).Length == 0 && rigs.SelfHackStats(module) is { Count: > 0 })
                return entry.Module;
        }
        return null;
    }

    /// <summary>
    /// Each size is rounded with MathF.Round, which rounds halves to even. At scale 1.5, Bold is
    /// 28.5 rounded to 28, Text is 24, Small is 21 and Semibold is 18.
    /// </summary>
    internal static (float Bold, float Text, float Small, float Semibold) FontPixels(float scale)
        => (MathF.Round(19f * scale), MathF.Round(16f * scale), MathF.Round(14f * scale), MathF.Round(12f * scale));

    /// <summary>
    /// Returns null when the font files cannot be resolved. Otherwise every font is registered with
    /// uiRenderer before the tuple is returned.
    /// </summary>
    private static (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold)? CreateFonts(UiRenderer uiRenderer, float scale, float textScale = 1f)
    {
        UiFontFiles? files = UiFontFiles.Resolve(null);
        if (files == null)
            return null;

        // Text and Small are both built from this one read of the regular face.
        byte[] regular = File.ReadAllBytes(files.Regular);
        // textScale is clamped to 0.5–2 before it scales the base scale, so a scale of 1 with
        // textScale 3 becomes 2 and gives Bold 38.
        scale *= Math.Clamp(textScale, 0.5f, 2f);
        var px = FontPixels(scale);
        var bold = new UiFont(File.ReadAllBytes(files.Bold), px.Bold);
        var text = new UiFont(regular, px.Text);
        var small = new UiFont(regular, px.Small);
        var semibold = new UiFont(File.ReadAllBytes(files.Semibold), px.Semibold);
        foreach (UiFont font in new[] { bold, text, small, semibold })
            uiRenderer.Register(font);
        return (bold, text, small, semibold);
    }

    /// <summary>
    /// Cycles to the next live remote, ordered nearest first from the predicted own position, with
    /// ties broken by id so the order stays stable. Returns 0 when no remote is left standing.
    /// </summary>
    private static uint NextTarget(GameClient online)
    {
        List<uint> order = online.Remotes
            .Where(r => (r.Combat.Flags & ShipFlags.Destroyed) == 0)
            .OrderBy(r => (r.Present.Position - online.Predicted.Position).Length)
            .ThenBy(r => r.Id)
            .Select(r => r.Id)
            .ToList();
        if (order.Count == 0)
            return 0u;
        // A current target that is not in the list gives -1, which selects the nearest remote;
        // from the farthest remote, the pick wraps back to the nearest.
        int at = order.IndexOf(online.Target);
        return order[(at + 1) % order.Count];
    }

    /// <summary>
    /// A server.txt in the user folder takes precedence over the one shipped beside the executable.
    /// </summary>
    internal static string? PlaytestServer() => UserServerFile() ?? ShippedServerFile();

    internal static string? UserServerFile() => ServerFileIn(UserFolder.Root);

    internal static string? ShippedServerFile() => ServerFileIn(AppContext.BaseDirectory);

    /// <summary>
    /// Reads dir/server.txt and trims it; a missing file and an empty or whitespace-only file both
    /// give null.
    /// </summary>
    private static string? ServerFileIn(string dir)
    {
        string path = Path.Combine(dir, "server.txt");
        if (!File.Exists(path))
            return null;
        string text = File.ReadAllText(path).Trim();
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// With browser false, no callback is passed to ConnectTokenAsync. With browser true, the
    /// callback opens the URL through the shell, which hands it to the system's default handler.
    /// </summary>
    internal static Task<string?> PlatformSignIn(PlatformAccount account, bool browser, CancellationToken ct = default)
    {
        Action<Uri>? openBrowser = null;
        if (browser)
            openBrowser = url => Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        return account.ConnectTokenAsync(openBrowser, ct);
    }

    /// <summary>
    /// Launches another process of the current executable with these arguments and does not wait
    /// for it. ArgumentList quotes each argument separately; the log line joins them with spaces
    /// and does not quote them.
    /// </summary>
    internal static void StartSelf(IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);
        Console.WriteLine("Starting the game again: " + string.Join(' ', start.ArgumentList));
        Process.Start(start);
    }

    private static string InvitePath => UserFolder.PathFor("invite.txt");

    /// <summary>
    /// Null when the invite file is missing or holds only whitespace; otherwise it is the trimmed
    /// text.
    /// </summary>
    private static string? SavedInvite()
    {
        if (!File.Exists(InvitePath))
            return null;
        string invite = File.ReadAllText(InvitePath).Trim();
        return invite.Length > 0 ? invite : null;
    }

    /// <summary>
    /// Deletes the saved invite if one exists; calling it with no file present does nothing.
    /// </summary>
    private static void ForgetInvite()
    {
        if (File.Exists(InvitePath))
            File.Delete(InvitePath);
    }

    /// <summary>
    /// Finds a remote that matches role and returns its current position, or null when none
    /// matches. The first match that is an own fleet ship wins; if no match is owned, the first
    /// match in Remotes order wins.
    /// </summary>
    private static Vec2? FollowedNpc(GameClient online, string role)
    {
        RemoteView? best = null;
        foreach (RemoteView remote in online.Remotes)
        {
            // For "mining_drone", a remote also matches when its craft id starts with the mining
            // drone prefix, even if it is not listed as an NPC.
            bool drone = role == "mining_drone"
                && online.Craft.TryGetValue(remote.Id, out var craft)
                && craft.CraftId.StartsWith("core:craft/mining_drone", StringComparison.Ordinal);
            if (!drone)
            {
                NpcShipEntry? npc = online.NpcOf(remote.Id);
                if (npc == null || !npc.Role.ToString().Equals(role, StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            bool owned = online.IsOwnFleetShip(remote.Id);
            // A later match replaces the current best only when the later match is owned and the
            // best is not.
            if (best != null && (!owned || online.IsOwnFleetShip(best.Id)))
                continue;
            best = remote;
        }
        return best?.Present.Position;
    }

    /// <summary>
    /// Returns the trimmed token from a fixed path under the roaming application-data folder, or
    /// null when the file is missing. Unlike the other file readers here, a blank file gives ""
    /// rather than null.
    /// </summary>
    private static string? ReadDevToken()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SomethingOnlineDev", "dev_client_token.txt");
        if (!File.Exists(path))
            return null;
        return File.ReadAllText(path).Trim();
    }

    /// <summary>
    /// Reads the wanted plan hash from the refusal reason. The plan counts as present when the
    /// built launch galaxy's plan hash, written as 16 lowercase hex digits, equals that hash. If a
    /// hash was found and the plan is not present, a download starts and this method returns at
    /// once without waiting for it. The refusal text reflects only whether the plan was already
    /// present.
    /// </summary>
    internal static string FetchPlanForLogin(LiveContent live, string reason)
    {
        string? hash = ShippedPlan.HashFromRefusal(reason);
        bool haveIt = hash != null
            && Galaxy.LaunchIfBuilt?.Plan is { } plan
            && plan.Hash().ToString("x16") == hash;
        if (hash != null && !haveIt)
        {
            // The continuation runs on the thread pool. A successful, non-null result pins the
            // hash in the user folder; a failure or a null result only writes a console line.
            live.EnsurePlanAsync(hash, default).ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully && t.Result != null)
                {
                    ShippedPlan.Pin(UserFolder.Current, hash);
                    return;
                }
                Console.WriteLine($"Galaxy plan {hash}: not in the content store ({t.Exception?.GetBaseException().Message ?? "no such plan"}).");
            }, TaskScheduler.Default);
        }
        return ShippedPlan.RefusalText(haveIt);
    }

    /// <summary>
    /// reason must contain "catalog_required", otherwise IndexOf gives -1 and Substring throws;
    /// PlainDisconnect calls this only after checking. The token after the marker is the serial: "x
    /// catalog_required 42" gives "42", and a missing or non-numeric token gives "?".
    /// </summary>
    internal static string CatalogRequiredText(string reason)
    {
        string[] parts = reason.Substring(reason.IndexOf("catalog_required", StringComparison.Ordinal)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string serial = parts.Length > 1 && long.TryParse(parts[1], out long wanted) ? wanted.ToString(CultureInfo.InvariantCulture) : "?";
        return $"The server runs game data catalog {serial}; this game has catalog {SimBuild.CatalogSerial}. Downloading it now: join again in a moment.";
    }

    /// <summary>
    /// Works the same way as CatalogRequiredText: the token after "client_cap" is the limit, and it
    /// falls back to "3" when that token is missing or not an int.
    /// </summary>
    internal static string ClientCapText(string reason)
    {
        string[] parts = reason.Substring(reason.IndexOf("client_cap", StringComparison.Ordinal)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cap = parts.Length > 1 && int.TryParse(parts[1], out int most) ? most.ToString(CultureInfo.InvariantCulture) : "3";
        return "This PC already has " + cap + " game windows on the server, the most one PC may run at once. Close one, then try again.";
    }

    /// <summary>
    /// Tests markers with ordinal substring checks in a fixed order, and the first match decides
    /// the text, so a reason containing both "kicked" and "banned" reads as a removal. Reasons that
    /// match no marker are shown raw after "Disconnected: ".
    /// </summary>
    internal static string PlainDisconnect(string reason)
    {
        const string bannedUntil = "banned_until:";

        if (reason.Contains("kicked"))
            return "You were removed from the server.";
        if (reason.Contains("reset_incomplete"))
            return "Your start over did not finish on the server. Staff have been alerted; you can sign in again once the server has restarted.";
        if (reason.Contains(PilotResetReason))
            return "Starting over: your pilot was wiped. Signing in again to choose where to begin...";
        // Everything after "banned_until:" must parse as Unix seconds. Any trailing text makes the
        // parse fail, and the reason then falls through to the generic banned message.
        if (reason.Contains(bannedUntil)
            && long.TryParse(reason.Substring(reason.IndexOf(bannedUntil, StringComparison.Ordinal) + bannedUntil.Length), out long until))
            return $"This account is banned until {DateTimeOffset.FromUnixTimeSeconds(until).ToLocalTime():yyyy-MM-dd HH:mm}.";
        if (reason.Contains("banned"))
            return "This account is banned.";
        if (reason.Contains("session_expired"))
            return "Your Something Online sign-in ended (signed out, or it could not be renewed). Sign in again.";
        if (reason.Contains("signed_in_elsewhere"))
            return "Your invite signed in from somewhere else.";
        if (reason.Contains("catalog_required"))
            return CatalogRequiredText(reason);
        if (reason.Contains("catalog_released"))
            return "You were logged out so you can come back on the server's new game data. Log in again: the game fetches it first.";
        if (reason.Contains("plan_required"))
            return ShippedPlan.RefusalText(false);
        if (reason.Contains("update_required"))
            return UpdateRequiredText;
        if (reason.Contains("client_cap"))
            return ClientCapText(reason);
        if (reason.Contains("server_full"))
            return "The server is full right now. Try again in a while.";
        if (reason.Contains("account_required"))
            return "Sign in with your Something Online account.";
        return "Disconnected: " + reason;
    }

    /// <summary>
    /// Builds two small boxes centred on the origin; the flake is slightly larger and duller than
    /// the scrap, with lower specular and higher gloss.
    /// </summary>
    private static (GpuMesh Flake, GpuMesh Scrap) DebrisMeshes(Renderer renderer)
    {
        GpuMesh flake = ModelLoader.Box(renderer.Device, new Vector3(0.26f, 0.25f, 0.24f), Vector3.Zero);
        flake.Specular = 0.35f;
        flake.Gloss = 24f;
        GpuMesh scrap = ModelLoader.Box(renderer.Device, new Vector3(0.21f, 0.19f, 0.17f), Vector3.Zero);
        scrap.Specular = 0.5f;
        scrap.Gloss = 18f;
        return (flake, scrap);
    }

    /// <summary>
    /// Uses only the first occurrence of name. Returns null when the flag is absent or is the last
    /// argument; otherwise it returns the next argument unchecked, so "--golden --update-golden"
    /// yields "--update-golden".
    /// </summary>
    internal static string? ArgValue(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        if (at < 0 || at + 1 >= args.Length)
            return null;
        return args[at + 1];
    }

    /// <summary>
    /// A null art name falls back to the workboat art for choosing the people. Each slot prefers
    /// that people's worn asset, then the "any" asset. Missing flown marks give an empty name and
    /// zero number and kill counts.
    /// </summary>
    internal static ShipMarkings OwnMarkings(GameClient online, string? art)
    {
        string? people = MarkingPeople.OfArt(art ?? "bi18_workboat");
        FlownShipMarks? marks = online.FlownMarks;
        return new ShipMarkings(people,
            slot => (people == null ? null : online.WornAsset(people, slot)) ?? online.WornAsset("any", slot),
            marks?.Name ?? "", marks?.Number ?? 0, marks?.Kills ?? 0, marks?.PlayerKills ?? 0, online.OwnSeed);
    }

    /// <summary>
    /// Walks up from start through each parent directory and returns the first one that holds
    /// So.slnx, or null once it passes the filesystem root.
    /// </summary>
    private static string? FindRepoRoot(string start)
    {
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "So.slnx")))
                return dir.FullName;
        }
        return null;
    }

    internal static IReadOnlyDictionary<string, string> RecipesAt(GameClient online, uint body)
        => FitPanel.RecipesFrom(online.Crafting, online.SystemId, body, online.Origin);

    /// <summary>
    /// Tries three lookups in order: the fixed starter art name, a reverse search of HullArt for
    /// the first hull whose art equals name, and then the hull spec for the model. HullArt has
    /// string keys, so a miss gives a null key and moves on to the next lookup.
    /// </summary>
    internal static HullDef? HullForArt(string name)
    {
        if (name == "starter_00_bi18")
            return HullDef.Starter;
        string? hullId = ShipCatalogue.HullArt.FirstOrDefault(kv => kv.Value == name).Key;
        if (hullId != null)
            return Hulls.Find(hullId);
        HullSpec? spec = HullCatalog.SpecForModel(name);
        return spec == null ? null : Hulls.Find(spec.Id);
    }
}
