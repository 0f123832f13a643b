/*
 * Draws every state of the star fort card into one labelled strip and saves it as a single image.
 * Run builds one sample skill set and seven FortInfo records, pairs them with labels in a panel
 * table, and lays the panels out top to bottom under a title. Each pass draws an empty space
 * frame, then a UI pass, and stacks every panel as a status label, a backing rectangle and the
 * card itself. The whole frame is built and rendered twice, and UiGallery.Finish runs only after
 * the second pass.
 */
using So.Client.Gfx;
using So.Contracts;
using So.Sim.Skills;
using So.Sim.Territory;
using So.UI;

namespace So.Client;

/// <summary>
/// The star fort strip in one PNG. It shows the card with no fort, both on a holding
/// and at a gate end. It then shows a site under construction with a crew, the same
/// site with nobody on it, a restoration, a standing fort of yours, a dark fort in
/// arrears, a wreck of yours and a stranger's fort under attack.
/// </summary>
internal static class FortGallery
{
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath)
    {
        // Layout is sized from the renderer, so the backdrop and the panel widths match the render
        // target.
        int width = renderer.Width, height = renderer.Height;
        // One UI context and one card instance serve every panel in both passes.
        var ui = new UiContext();
        var card = new FortCard();
        var builder = new SkillSet();
        // Both skills start at zero xp. Fortification is at rank 1 and fortress command at rank 3.
        builder.Restore("manufacturing.fortification", rank: 1, xp: 0);
        builder.Restore("leadership.fortress_command", rank: 3, xp: 0);

        // Of the nine parts, frame and reactor are fitted and the shield is delivered but not
        // fitted. The other six are undelivered, and guns is listed as held.
        var underConstruction = new FortInfo
        {
            FortId = 1, BodyId = 3, Size = FortSizeCode.Bastion, State = FortStateCode.Site,
            YouOwn = true, YourSide = true, Done = 0.26, SiteHealth = 0.82, Builders = 4,
            AssemblySeconds = 301000,
            Parts =
            [
                Part("frame", "fort.b.frame", delivered: true, fitted: true), Part("reactor", "fort.b.reactor", delivered: true, fitted: true),
                Part("shield", "fort.b.shield", delivered: true, fitted: false), Part("guns", "fort.b.guns", delivered: false, fitted: false),
                Part("function", "fort.b.function_refinery", delivered: false, fitted: false), Part("armour", "fort.b.armour", delivered: false, fitted: false),
                Part("spine", "fort.b.spine", delivered: false, fitted: false), Part("dock", "fort.b.dock", delivered: false, fitted: false),
                Part("mast", "fort.b.mast", delivered: false, fitted: false),
            ],
            HoldParts = new[] { "fort.b.guns" },
        };
        // The same yard, with nobody assigned to it yet.
        var inGestation = underConstruction with
        {
            FortId = 2, Size = FortSizeCode.Standard, Builders = 0, AssemblySeconds = 0, Done = 0, SiteHealth = 1,
            HoldParts = [],
            Parts =
            [
                Part("frame", "fort.w.frame", delivered: false, fitted: false), Part("reactor", "fort.w.reactor", delivered: false, fitted: false),
                Part("shield", "fort.w.shield", delivered: false, fitted: false), Part("guns", "fort.w.guns", delivered: false, fitted: false),
                Part("function", "fort.w.function_refinery", delivered: false, fitted: false),
            ],
        };
        // The bill is part met: hull steel has 400 of 900 in stock, and iridium has all 400.
        // RestoreHold has one entry per bill line.
        var restoring = new FortInfo
        {
            FortId = 3, Size = FortSizeCode.Outpost, State = FortStateCode.Restoring, YouOwn = true, YourSide = true,
            Done = 0.40, SiteHealth = 1, Builders = 2, AssemblySeconds = 41000,
            RestoreBill = new[]
            {
                new GateLineInfo { Name = "Hull Steel", Item = "mat.hull_steel", Needed = 900, Stock = 400 },
                new GateLineInfo { Name = "Iridium Bar", Item = "mat.iridium_bar", Needed = 400, Stock = 400 },
            },
            RestoreHold = [120, 0],
        };
        // Three of the six slots hold modules and three are empty lines that carry only their slot
        // number. The outer layer stands at 0.64.
        var standing = new FortInfo
        {
            FortId = 4, BodyId = 3, Size = FortSizeCode.Major, State = FortStateCode.Standing, YouOwn = true, YourSide = true,
            Layers = [0.64, 1, 1], UpkeepPerWeek = 7500000, Function = "fort.c.function_rail", RailOn = true, Slots = 6,
            Modules =
            [
                new FortModuleLine { Slot = 0, Item = "fort.c.mod_gun" }, new FortModuleLine { Slot = 1, Item = "fort.c.mod_dock" },
                new FortModuleLine { Slot = 2, Item = "fort.c.mod_sensor" }, new FortModuleLine { Slot = 3 }, new FortModuleLine { Slot = 4 }, new FortModuleLine { Slot = 5 },
            ],
            PlatformCap = 14, Covers = true, Sensors = true, Attackers = 18, AttackerDps = 96_000,
            HasField = true, FieldOn = true, Target = FortTargetCode.Economic, HoldParts = ["fort.c.mod_shield", "fort.c.mod_armour"],
            RepairBill = [new CargoLine { Commodity = "mat.hull_steel", Tonnes = 80 }],
        };
        // The arrears come to 31 × 24 × 3600 = 2,678,400 seconds. The first two layers are at
        // zero.
        var dark = new FortInfo
        {
            FortId = 5, Size = FortSizeCode.Outpost, State = FortStateCode.Standing, Dark = true, YouOwn = true, YourSide = true,
            Layers = [0, 0, 1], ArrearsSeconds = 31 * 24 * 3600.0, Slots = 2,
            Modules = [new FortModuleLine { Slot = 0 }, new FortModuleLine { Slot = 1 }],
            UpkeepPerWeek = 0,
        };
        // The bill lines carry only a name and an amount needed, with no item or stock.
        var wreck = new FortInfo
        {
            FortId = 6, Size = FortSizeCode.Bastion, State = FortStateCode.Wreck, YouOwn = true, YourSide = true, RestoreCredits = 56_000_000,
            RestoreBill = [
                new GateLineInfo { Name = "Hull Steel", Needed = 4800 },
                new GateLineInfo { Name = "Iridium Bar", Needed = 3600 },
            ],
        };
        // YouOwn and YourSide are left unset here, so this fort belongs to someone else and shows
        // an owner name instead.
        var strangers = new FortInfo
        {
            FortId = 7, Size = FortSizeCode.Bastion, State = FortStateCode.Standing, OwnerName = "Kessler Yards",
            Layers = [0, 0.41, 1], Attacking = true,
        };
        // The two no-fort panels are the only accepted ones, and they differ only by body id, 0
        // against 9. Every panel with a site uses body 0.
        var panels = new (string Label, FortInfo? Site, uint BodyId, bool Accepted)[]
        {
            (T("None, on your holding"), null, 0, true),
            (T("None, at your gate end"), null, 9, true),
            (T("Site with a crew"), underConstruction, 0, false),
            (T("Site with nobody on it"), inGestation, 0, false),
            (T("Restoring"), restoring, 0, false),
            (T("Standing, yours"), standing, 0, false),
            (T("Dark"), dark, 0, false),
            (T("Wreck, yours"), wreck, 0, false),
            (T("A stranger's"), strangers, 0, false),
        };

        for (var shot = 0; shot < 2; shot++)
        {
            // Star = default clears the star from the frame. The space pass ends at once, so only
            // the empty backdrop is drawn.
            renderer.BeginFrame(new SpaceCamera(System.Numerics.Vector3.Zero, 2600, width, height).Frame(0.4) with { Star = default });
            renderer.EndFrame();
            ui.BeginFrame(width, height, 1f, new System.Numerics.Vector2(4f, 4f), false, 0f);
            ui.Draw.Rect(new UiRect(0, 0, width, height), Theme.Backing());
            // The y cursor runs downward. Each panel adds its label height plus 2, its card
            // height, and an 8 pixel gap.
            float y = 12f;
            ui.Label(title, 20, y, T("Star fort strip"), Theme.Text);
            y += title.LineHeight + 6f;

            foreach (var (label, site, bodyId, accepted) in panels)
            {
                // A status suffix is added only when a site exists, so the two no-fort panels show
                // just their label.
                ui.Label(small, 20, y, label + (site == null ? "" : "  ·  " + FortCard.Status(site)), Theme.Accent);
                y += small.LineHeight + 2f;
                // The height is computed before drawing so the backing rectangle and the card
                // agree. The card sits 8 pixels inside on each side and 4 pixels shorter.
                var h = FortCard.Height(site, accepted, small, 1f);
                ui.Draw.Rect(new UiRect(20, y, width - 40, h), Theme.Panel.WithAlpha(0.6f));
                // Every panel passes the same skill set and the same fixed figures, so only the
                // site, body id and accepted flag vary between panels.
                card.Draw(ui, small, new UiRect(28, y, width - 56, h - 4), site, 3, bodyId, accepted, builder, 200_000_000, 50_000_000, FortSize.Citadel);
                y += h + 8;
            }

            // The UI draw list built during this pass is rendered over the space frame.
            uiRenderer.Render(ui.Draw, width, height);
        }

        // Whatever Finish returns becomes the result of Run.
        return UiGallery.Finish(renderer, outPath);
    }

    private static string T(string text) => Loc.T(text);

    // A part line: its role, its item, and whether it has been delivered and fitted.
    private static FortPartLine Part(string role, string item, bool delivered, bool fitted) => new() { Role = role, Item = item, Delivered = delivered, Fitted = fitted };
}
