// The operator console (B16): elevate with a TOTP code, then the staff
// commands of ADMIN.md B16. Everything it can do is sent to the server
// like any other command: the server re-checks the role, the second code
// and the reason, and writes the audit log. Nothing hidden from the other
// side; nothing applied here.

using So.ClientCore;
using So.Contracts;
using So.Sim.Creatures;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

public sealed class AdminPanel : IFullPanel
{
    /// <summary>
    /// The id of the code text box. Toggle focuses it and Draw draws the box under it, so both must
    /// use the same string, or the box opens without focus.
    /// </summary>
    const string CodeBox = "admin.code";
    // The results we have seen, to print each once however often the server
    // sends it again.
    int _receiptsSeen;
    // A player look-up can change under us (they log in, log out): show
    // the latest by reference so the other reads leave it alone (B16(6)).
    AdminLookupResult _shownLookup;
    /// <summary>
    /// Which result the pane below the status line shows. Ask and the store Run button set all
    /// three together, so at most one is true. With all three false the pane falls back to the last
    /// player look-up.
    /// </summary>
    bool _showAudit;
    bool _showStore;
    bool _showText;


    /// <summary>
    /// Set by Toggle and cleared by Close. Draw also clears it on any frame where the server's
    /// admin state is missing or has no role.
    /// </summary>
    public bool Open { get; private set; }
    // A creature the picker is showing, for the client to turn in the air:
    // its own model if it has art, else the stand-in, else nothing.
    public string PreviewModel
    {
        get
        {
            // A key exists only while the panel is open on the creatures page, so on any other
            // page, or when closed, the preview is null.
            string key = Open && _page == Page.Creatures ? _creatures.Selected : null;
            FaunaSpecies species = key != null ? FaunaCatalog.Find(key) : null;
            // HasArt decides between the two models. Its default answers false for every key, so
            // unless the client replaces it this getter always returns null.
            return species == null ? null
                : HasArt(species.Model) ? species.Model
                : HasArt(species.StandIn) ? species.StandIn : null;
        }
    }

    // Online: gated by the server's role (pilots never open it). Offline:
    // the singleplayer practice room, where you fly any hull with your own
    // people's modules (WORLD.md).
    public void Toggle(UiContext ui, GameClient online, bool offline = false)
    {
        // Toggle flips the panel. When it is open, any call closes it, whether online or offline.
        if (Open) { Close(ui); return; }
        // The offline room skips every role check. With offline set but a client present, the call
        // falls through to the role check below.
        if (offline && online == null) { Open = true; return; }
        var admin = online?.Admin;
        // No admin state or no role: the call returns and leaves the panel closed, with no
        // message.
        if (admin == null || admin.Role == AdminRole.None) return;
        Open = true;
        // Take the server's current receipt count, so a result that came before opening is not
        // printed as new on the first Draw.
        _receiptsSeen = online.AdminReceipts;
        // Unlocked sessions have no code: the panel is already up.
        if (!online.Admin.Elevated) ui.Focus(CodeBox);
    }

    // Offline: ships to fly, and the creatures to look at (spawning them
    // needs the server).
    public void DrawOffline(UiContext ui, UiFont title, UiFont body, UiFont small, string current, Action<string> fly)
    {
        // Anchored to the right edge with a 16 px margin, 620 wide, and never taller than 820 or
        // the window less 90. At scale 1 on 1920x1080 this gives x = 1284 and height = min(820,
        // 990) = 820.
        float s = ui.Scale, pad = 12 * s;
        var rect = new UiRect(MathF.Round(ui.Width - 620 * s - 16 * s), MathF.Round(70 * s),
            MathF.Round(620 * s), MathF.Round(MathF.Min(820 * s, ui.Height - 90 * s)));
        // rect goes by reference, so everything below is laid out from whatever position the
        // window call hands back.
        using (var w = PanelChrome.Window(ui, "admin", ref rect, title, pad))
        {
            ui.Panel(rect);
            float x = rect.X + pad, y = rect.Y + pad;
            float tabH = MathF.Round(body.LineHeight + 14 * s);
            // Only the online view has a tools page. A page left over from online is moved to
            // Ships here.
            if (_page == Page.Tools)
                _page = Page.Ships; // the tools page is the online one
            float tabW = 110 * s;
            if (ui.Button("admin.page.ships", new UiRect(x, y, tabW, tabH), Loc.T("Ships"), small, _page != Page.Ships))
                _page = Page.Ships;
            if (ui.Button("admin.page.creatures", new UiRect(x + tabW + 6 * s, y, tabW, tabH), Loc.T("Creatures"), small, _page != Page.Creatures))
                _page = Page.Creatures;
            y += tabH + 8 * s;
            if (_page == Page.Creatures)
            {
                // A null client and no spawn right make the creatures page show the
                // needs-the-server note and the offline list id.
                DrawCreatures(ui, new UiRect(x, y, rect.W - 2 * pad, rect.Bottom - pad - y), body, small, null, false);
                // Returning inside the using block still disposes the window.
                return;
            }
            ui.Label(small, x, y, Loc.T("Offline: click a ship to fly it with its own people's modules. Fire at the practice hulk ahead."), Theme.TextDim);
            y += small.LineHeight + 8 * s;
            string pick = _picker.Draw(ui, new UiRect(x, y, rect.W - 2 * pad, rect.Bottom - pad - y),
                body, small, "offline.ships", current);
            // A non-null pick means a ship was clicked this frame. The caller's callback does the
            // flying.
            if (pick != null) fly(pick);
        }
    }

    // The creatures page's body, with or without a server beside it. With
    // one, a creature you invoke is client-only and alone: it senses
    // nobody, takes no fire, drops nothing, and you see it as scanned.
    void DrawCreatures(UiContext ui, UiRect r, UiFont body, UiFont small, GameClient online, bool canSpawn)
    {
        float s = ui.Scale;
        float x = r.X, y = r.Y;
        float rowH = MathF.Round(body.LineHeight + 14 * s);

        ui.Label(small, x, y, Hud.Fit(small, Loc.T("Every creature: its own model, or the stand-in drawn until one exists. Click one to see it turn."), r.W), Theme.TextDim);
        y += small.LineHeight + 6 * s;
        // Selected may be a key the catalog no longer knows. Find then gives null, which disables
        // the spawn button below.
        FaunaSpecies picked = _creatures.Selected is { } sel ? FaunaCatalog.Find(sel) : null;
        if (online != null && canSpawn)
        {
            float spawnW = 170 * s;
            // The button's enabled flag and the check after the click both test picked, so a click
            // with nothing picked sends nothing.
            if (ui.Button("admin.creatures.spawn", new UiRect(x, y, spawnW, rowH), Loc.T("Spawn near me"), small, picked != null) && picked != null)
            {
                online.AdminRequest(new AdminRequest { Action = AdminAction.FaunaSpawn, Item = picked.Id });
                _status = Loc.F("Asking for {0}, held ahead of your ship...", Loc.Name(picked.Name));
            }
            if (ui.Button("admin.creatures.clear", new UiRect(x + spawnW + 6 * s, y, 170 * s, rowH), Loc.T("Clear spawned"), small))
            {
                // An empty item on the spawn action is the clear request. It is told apart from a
                // spawn only by that empty id.
                online.AdminRequest(new AdminRequest { Action = AdminAction.FaunaSpawn, Item = "" });
                _status = Loc.T("Clearing the creatures you put down...");
            }
            y += rowH + 4 * s;
            ui.Label(small, x, y, Hud.Fit(small, Loc.T("Held: it senses no one, takes no fire and gives nothing. Shown to you as scanned. Gone when you log out."), r.W), Theme.TextDim);
            y += small.LineHeight + 2 * s;
            ui.Label(small, x, y, Hud.Fit(small, _status, r.W), Theme.Text);
            y += small.LineHeight + 6 * s;
        }
        else
        {
            // Two reasons for no spawn button: no server at all, or a server role without the
            // fauna spawn right.
            ui.Label(small, x, y, Hud.Fit(small, online == null ? Loc.T("Spawning one near you needs the server (an Admin or Owner, online).") : Loc.T("Your role cannot spawn creatures."), r.W), Theme.TextDim);
            y += small.LineHeight + 6 * s;
        }
        // The list id differs between offline and online, and HasArt is handed on so the list can
        // tell which species have art.
        _creatures.Draw(ui, new UiRect(x, y, r.W, r.Bottom - y), body, small, online == null ? "offline.creatures" : "admin.creatures", HasArt);
    }

    public void Close(UiContext ui)
    {
        Open = false;
        // Dropping focus stops the code box, or any other box of the panel, from taking keys once
        // it is gone.
        ui.Focus(null);
    }

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small,
                     GameClient online, double now)
    {
        // Draw is for the online panel only; it dereferences the client with no null check.
        var admin = online.Admin;
        // The role can be lost while the panel is open. The panel then shuts itself on the next
        // frame.
        if (admin == null || admin.Role == AdminRole.None) { Open = false; return; }

        // A new result since we last looked: show it once.
        if (online.AdminReceipts != _receiptsSeen)
        {
            var r = online.AdminReceipt;
            if (r != null) { _receiptsSeen = online.AdminReceipts; _status = Describe(r); }
        }

        float s = ui.Scale, pad = 12 * s;
        // The same anchoring as offline, but 700 wide to fit the tool rows.
        var rect = new UiRect(MathF.Round(ui.Width - 700 * s - 16 * s), MathF.Round(70 * s),
            MathF.Round(700 * s), MathF.Round(MathF.Min(820 * s, ui.Height - 90 * s)));
        // A using declaration is disposed at the end of the method, so every early return below
        // still closes the window.
        using var w = PanelChrome.Window(ui, "admin", ref rect, title, pad);
        ui.Panel(rect);
        float x = rect.X + pad, y = rect.Y + pad;

        ui.Label(title, x, y, $"Admin tools: {admin.Role}", Theme.Accent);
        if (admin.Elevated)
        {
            // Minutes left, clamped at 0 once the end has passed. With 150000 ms left this is 2.5,
            // and the label shows Math.Ceiling = 3.
            double minsLeft = Math.Max(0, (admin.ElevatedUntilMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 60000.0);
            // Right-aligned by the width of a sample text with two-digit minutes, so the label
            // does not shift as the number changes.
            ui.Label(small, rect.Right - pad - small.Measure("open, closes in 00 min"),
                y + 6 * s, $"open, closes in {Math.Ceiling(minsLeft):0} min", Theme.TextDim);
        }
        y += title.LineHeight + 8 * s;

        float rowH = MathF.Round(body.LineHeight + 14 * s);

        // Until elevated, only the code entry and the status are drawn. Tabs and tools stay
        // hidden.
        if (!admin.Elevated)
        {
            // The second code (B16 two factor): one line to ask, the code in
            // a box. Enter or the button both send a full code.
            if (!admin.TwoFactorEnrolled)
            {
                ui.Label(body, x, y, "Two-factor is not set up for this account.", Theme.Text);
                y += body.LineHeight + 4 * s;
                ui.Label(small, x, y, "On the server: sudo so-admin 2fa enrol <account>", Theme.TextDim);
            }
            else
            {
                ui.Label(body, x, y, "Enter the code from your authenticator app.", Theme.Text);
                y += body.LineHeight + 8 * s;
                // The box takes at most 6 characters. Its return value is the second way to send.
                bool entered = ui.TextBox(CodeBox, new UiRect(x, y, 140 * s, rowH), ref _code, body, 6);
                // The non-short-circuit | draws the button even when the box already returned
                // true. The code is sent only at exactly 6 characters and cleared at once, so it
                // does not linger in the field.
                if ((ui.Button("admin.unlock", new UiRect(x + 150 * s, y, 110 * s, rowH), "Unlock", body)
                    | entered) && _code.Length == 6)
                { online.AdminElevate(_code); _code = ""; _status = "Checking the code..."; }
            }
            y += rowH + 10 * s;
            ui.Label(small, x, y, _status, Theme.TextDim);
            return;
        }

        // Tools, Ships when the server allows spawning them, and Creatures.
        float tabW = 110 * s;
        float tx = x;
        // The tools tab is always there. Ships depends on the spawn right, and Creatures is always
        // offered.
        if (ui.Button("admin.page.tools", new UiRect(tx, y, tabW, rowH), Loc.T("Tools"), small, _page != Page.Tools)) _page = Page.Tools;
        tx += tabW + 6 * s;
        // Allowed is a local function declared further down. C# lets it be called before its
        // declaration.
        if (Allowed(AdminAction.SpawnShip))
        {
            if (ui.Button("admin.page.ships", new UiRect(tx, y, tabW, rowH), Loc.T("Ships"), small, _page != Page.Ships)) _page = Page.Ships;
            tx += tabW + 6 * s;
        }
        else if (_page == Page.Ships) _page = Page.Tools;
        if (ui.Button("admin.page.creatures", new UiRect(tx, y, tabW, rowH), Loc.T("Creatures"), small, _page != Page.Creatures)) _page = Page.Creatures;
        y += rowH + 8 * s;

        if (_page == Page.Creatures)
        {
            DrawCreatures(ui, new UiRect(x, y, rect.W - 2 * pad, rect.Bottom - pad - y), body, small, online, Allowed(AdminAction.FaunaSpawn));
            return;
        }
        if (_page == Page.Ships)
        {
            // An empty TestHull means the pilot flies their own ship. The name shown then comes
            // from their own fit's hull.
            bool tested = admin.TestHull.Length > 0;
            HullDef cur = Hulls.Find(tested ? admin.TestHull : online.OwnFit.Hull.Id);
            // An unknown hull id is shown as the raw id rather than a blank.
            ui.Label(body, x, y, tested ? Loc.F("Test ship: {0}", Loc.Name(cur?.Name ?? admin.TestHull)) : Loc.T("Click a ship to fly it here as a test ship."), Theme.Text);
            if (tested && ui.Button("admin.ships.return", new UiRect(rect.Right - pad - 190 * s, y - 4 * s, 190 * s, rowH), Loc.T("Back to my ship"), small))
            { online.AdminRequest(new AdminRequest { Action = AdminAction.SpawnShip, Item = "" }); _status = Loc.T("Returning to your ship..."); }
            y += rowH + 4 * s;
            ui.Label(small, x, y, Loc.T("Fitted with its own people's modules, fully repaired. Never saved or sold; it reverts when you log out."), Theme.TextDim);
            y += small.LineHeight + 4 * s;
            ui.Label(small, x, y, _status, Theme.Text);
            y += small.LineHeight + 8 * s;
            string pick = _picker.Draw(ui, new UiRect(x, y, rect.W - 2 * pad, rect.Bottom - pad - y),
                body, small, "admin.ships", tested ? admin.TestHull : null);
            if (pick != null)
            {
                online.AdminRequest(new AdminRequest { Action = AdminAction.SpawnShip, Item = pick });
                _status = Loc.F("Asking for {0}...", Loc.Name(Hulls.Find(pick)?.Name ?? pick));
            }
            return;
        }
        // Every request line: its labeled boxes, then its buttons on the
        // row below, advancing across from the left edge.
        float bx = x;
        // One labeled box across, returning the left edge for the next.
        float Box(string id, string label, float fx, float w, ref string text, int max)
        {
            ui.Label(small, fx, y, label, Theme.TextDim);
            ui.TextBox(id, new UiRect(fx, y + small.LineHeight + 2 * s, w, rowH), ref text, body, max);
            return fx + w + 8 * s;
        }
        // A tool is there when its request is legal (B16(11)); otherwise
        // it takes no room.
        bool Tool(AdminAction action, string label, float w = 104)
        {
            // A tool the role cannot use is neither drawn nor given space, and never reports a
            // click.
            if (!Allowed(action)) return false;
            bool hit = ui.Button("admin." + label, new UiRect(bx, y, w * s, rowH), label, small);
            bx += w * s + 6 * s;
            return hit;
        }
        // End a row of buttons: back to the left edge, one line down.
        void EndRow(float extra = 0) { y += rowH + 8 * s + extra; bx = x; }
        // Permission comes from the server's two fields for this account, Allowed and More, read
        // through AdminPermissions for the given action.
        bool Allowed(AdminAction a) => AdminPermissions.Allowed(admin.Allowed, admin.More, a);
        void Ask(AdminAction action, bool on = false, string item = "", string command = "")
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // Every field is parsed on every send, and a failed parse leaves 0. NumberStyles.None
            // refuses signs and spaces, so "-5" or " 60" gives 0 minutes.
            long.TryParse(_minutes, System.Globalization.NumberStyles.None, invariant, out long minutes);
            uint.TryParse(_system, System.Globalization.NumberStyles.None, invariant, out uint system);
            // Float styles accept a sign, a decimal point and an exponent, read with the invariant
            // culture. "12.5" is 12.5 whatever the user's locale.
            double.TryParse(_x, System.Globalization.NumberStyles.Float, invariant, out double px);
            double.TryParse(_y, System.Globalization.NumberStyles.Float, invariant, out double py);
            double.TryParse(_tonnes, System.Globalization.NumberStyles.Float, invariant, out double t);
            long.TryParse(_amount, System.Globalization.NumberStyles.None, invariant, out long credits);
            // For chat deletion the tonnes value is replaced by the line count, which travels in
            // Quantity. None styles refuse "2.5" and "-1", and the request is then not sent at
            // all.
            if (action == AdminAction.DeleteChat && !double.TryParse(_lines.Trim(), System.Globalization.NumberStyles.None, invariant, out t)) { _status = "Chat lines: enter a whole number (0 = all)."; return; }
            online.AdminRequest(new AdminRequest
            {
                Action = action, Target = _target.Trim(), Reason = _reason.Trim(),
                Minutes = minutes, SystemId = system, X = px, Y = py,
                Item = action == AdminAction.ForceRename ? item.Trim() : _item.Trim(),
                Quantity = t, On = on, Command = command.Trim(), Amount = credits,
            });
            _status = $"{action}: sent...";
            // The pane switches to whatever this action will answer with. An action not named in
            // these three checks leaves the pane as it was.
            if (action == AdminAction.ViewAudit) { _showAudit = true; _showStore = false; _showText = false; }
            if (action == AdminAction.Lookup) { _showAudit = false; _showStore = false; _showText = false; }
            if (action is AdminAction.WordFilter or AdminAction.GrantPropose or AdminAction.GrantApprove
                or AdminAction.GrantReject or AdminAction.GrantList or AdminAction.ReportQueue
                or AdminAction.ReportResolve or AdminAction.Appeals or AdminAction.ArtRequests) { _showAudit = false; _showStore = false; _showText = true; }
        }
        // The player to act on, the reason the audit log keeps, and how long.
        float fx = Box("admin.target", "Pilot name or account id", x, 250 * s, ref _target, 64);
        fx = Box("admin.reason", "Reason (logged; required for actions)", fx, 280 * s, ref _reason, 200);
        Box("admin.minutes", "Minutes", fx, 110 * s, ref _minutes, 7);
        // The label line is added here, and EndRow then adds the box height, which puts the
        // buttons under the boxes.
        y += small.LineHeight + 2 * s;
        EndRow();
        if (Tool(AdminAction.Lookup, "Look up")) Ask(AdminAction.Lookup);
        if (Tool(AdminAction.Warn, "Warn")) Ask(AdminAction.Warn);
        if (Tool(AdminAction.Kick, "Kick")) Ask(AdminAction.Kick);
        if (Tool(AdminAction.Mute, "Mute")) Ask(AdminAction.Mute);
        if (Tool(AdminAction.Unmute, "Unmute")) Ask(AdminAction.Unmute);
        // Temporary bans take their length from the Minutes box. An unreadable value there is sent
        // as 0.
        if (Tool(AdminAction.TempBan, "Ban (minutes)", 120)) Ask(AdminAction.TempBan);
        EndRow();
        if (Tool(AdminAction.PermBan, "Ban forever", 120)) Ask(AdminAction.PermBan);
        if (Tool(AdminAction.Unban, "Unban")) Ask(AdminAction.Unban);
        if (Tool(AdminAction.TeleportToPlayer, "Go to pilot", 120)) Ask(AdminAction.TeleportToPlayer);
        if (Tool(AdminAction.ViewAudit, "Audit log")) Ask(AdminAction.ViewAudit);
        EndRow(4 * s);
        // The block appears if either right is held. Each button still checks its own action, so
        // for example the test ship button can be missing inside a visible block.
        if (Allowed(AdminAction.TeleportToZone) || Allowed(AdminAction.SpawnItem))
        {
            fx = Box("admin.system", "System id", x, 100 * s, ref _system, 10);
            fx = Box("admin.x", "X (m)", fx, 110 * s, ref _x, 12);
            fx = Box("admin.y", "Y (m)", fx, 110 * s, ref _y, 12);
            fx = Box("admin.item", "Item or hull id", fx, 160 * s, ref _item, 64);
            Box("admin.tonnes", "Tonnes", fx, 90 * s, ref _tonnes, 8);
            y += small.LineHeight + 2 * s;
            EndRow();
            if (Tool(AdminAction.TeleportToZone, "Go to zone", 120)) Ask(AdminAction.TeleportToZone);
            if (Tool(AdminAction.SpawnItem, "Spawn item", 120)) Ask(AdminAction.SpawnItem);
            // The test ship is named by the item or hull id box, like the spawned item.
            if (Tool(AdminAction.TestShip, "Spawn test ship", 140)) Ask(AdminAction.TestShip);
            if (Tool(AdminAction.RemoveShip, "Remove ship (id)", 150)) Ask(AdminAction.RemoveShip);
            EndRow();
            // The label shows the current state, and the click asks for the opposite.
            if (Tool(AdminAction.Invisible, admin.Invisible ? "Invisible: on" : "Invisible: off", 150))
                Ask(AdminAction.Invisible, on: !admin.Invisible);
            if (Tool(AdminAction.Invulnerable, admin.Invulnerable ? "Invulnerable: on" : "Invulnerable: off", 170))
                Ask(AdminAction.Invulnerable, on: !admin.Invulnerable);
            EndRow(4 * s);
        }
        // Rename, Freeze and the report buttons sit inside this block, so they appear only when
        // one of these three actions is allowed.
        if (Allowed(AdminAction.SafePortReset) || Allowed(AdminAction.DeleteChat)
            || Allowed(AdminAction.Summon))
        {
            fx = Box("admin.newname", "New name (rename; empty clears)", x, 250 * s, ref _newName, 32);
            fx = Box("admin.lines", "Chat lines (0 = all)", fx, 140 * s, ref _lines, 4);
            // The report box is the row's last, so the next-edge value it returns is not needed.
            if (Allowed(AdminAction.ReportQueue))
                Box("admin.reportid", "Report id (empty: open list; all)", fx, 230 * s, ref _reportId, 40);
            y += small.LineHeight + 2 * s;
            EndRow();
            if (Tool(AdminAction.SafePortReset, "Safe port", 110)) Ask(AdminAction.SafePortReset);
            if (Tool(AdminAction.ForceRename, "Rename", 100)) Ask(AdminAction.ForceRename, item: _newName);
            if (Tool(AdminAction.DeleteChat, "Delete chat", 120)) Ask(AdminAction.DeleteChat);
            if (Tool(AdminAction.Summon, "Summon", 100)) Ask(AdminAction.Summon);
            // Freeze and Release send the same action, with On true and On false. Their different
            // labels also give the two buttons different ids.
            if (Tool(AdminAction.Freeze, "Freeze", 90)) Ask(AdminAction.Freeze, on: true);
            if (Tool(AdminAction.Freeze, "Release", 90)) Ask(AdminAction.Freeze);
            EndRow();
            if (Tool(AdminAction.ReportQueue, "Reports", 90)) Ask(AdminAction.ReportQueue, command: _reportId);
            // The verb follows the id. "42" becomes "42 resolve". An empty id becomes " resolve",
            // which Ask trims to "resolve".
            if (Tool(AdminAction.ReportResolve, "Resolve", 90)) Ask(AdminAction.ReportResolve, command: _reportId.Trim() + " resolve");
            if (Tool(AdminAction.ReportResolve, "Dismiss", 90)) Ask(AdminAction.ReportResolve, command: _reportId.Trim() + " dismiss");
            EndRow(4 * s);
        }
        if (Allowed(AdminAction.GrantPropose) || Allowed(AdminAction.WordFilter))
        {
            fx = Box("admin.amount", "Grant credits", x, 130 * s, ref _amount, 9);
            Box("admin.command", "Grant id, or filter: list | add <word> | remove <word>", fx, 400 * s, ref _command, 100);
            y += small.LineHeight + 2 * s;
            EndRow();
            // A proposal sends the target, the reason and Amount from the credits box. The command
            // box is not sent with it.
            if (Tool(AdminAction.GrantPropose, "Propose grant", 130)) Ask(AdminAction.GrantPropose);
            if (Tool(AdminAction.GrantApprove, "Approve", 90)) Ask(AdminAction.GrantApprove, command: _command);
            if (Tool(AdminAction.GrantReject, "Reject", 80)) Ask(AdminAction.GrantReject, command: _command);
            if (Tool(AdminAction.GrantList, "Grants", 80)) Ask(AdminAction.GrantList);
            if (Tool(AdminAction.WordFilter, "Word filter", 110)) Ask(AdminAction.WordFilter, command: _command);
            EndRow(4 * s);
        }
        if (Allowed(AdminAction.Appeals) || Allowed(AdminAction.ArtRequests))
        {
            // One line feeds both queues. Each button sends the same text with its own action.
            Box("admin.queue", "Appeals: [all | id | sanctions <pilot> | add <sanction> <text> | id uphold|lift|shorten <min>]  Art: [all | key | key approve...]", x, 640 * s, ref _queueLine, 400);
            y += small.LineHeight + 2 * s;
            EndRow();
            if (Tool(AdminAction.Appeals, "Appeals", 100)) Ask(AdminAction.Appeals, command: _queueLine);
            if (Tool(AdminAction.ArtRequests, "Art requests", 130)) Ask(AdminAction.ArtRequests, command: _queueLine);
            EndRow(4 * s);
        }
        if (Allowed(AdminAction.StoreManage))
        {
            // The store's command language, parsed on the server. Every
            // change needs the reason box; the audit log records it.
            Box("admin.store", "Store: list | add | remove | relist | schedule | discount | stock (type 'help' for the forms)", x, 540 * s, ref _storeLine, 400);
            y += small.LineHeight + 2 * s;
            // y now sits on the box's row, so Run is drawn beside the box. A blank line sends
            // nothing.
            if (ui.Button("admin.store.run", new UiRect(x + 550 * s, y, 110 * s, rowH), "Run", small) && _storeLine.Trim().Length > 0)
            {
                string line = _storeLine.Trim();
                // A leading "store " in any case is stripped: "Store list" is sent as "list". The
                // reason travels beside it rather than inside an admin request.
                online.StoreManage(line.StartsWith("store ", StringComparison.OrdinalIgnoreCase) ? line[6..] : line, _reason.Trim());
                _status = "Store command sent (changes need a reason).";
                _showAudit = false; _showStore = true; _showText = false;
            }
            EndRow(4 * s);
        }
        ui.Label(small, x, y, _status, Theme.Text);
        y += small.LineHeight + 6 * s;

        // The results pane: the last text answer, the store's answer, the
        // latest audit log, or else the last player look-up.
        var lines = new List<string>();
        // Checked in order: text answer, store answer, audit log, look-up. A flag whose answer has
        // not arrived yet falls through to the next case, down to the look-up. Text answers are
        // cut at 16 lines.
        if (_showText && online.AdminText is AdminTextResult at)
            lines.AddRange(at.Text.Split('\n').Take(16));
        else if (_showStore && online.StoreAdminAnswer is StoreAdminResult sar)
            lines.AddRange(sar.Text.Split('\n').Take(16));
        else if (_showAudit && online.LastAudit is AdminAuditView av)
        {
            // Up to 14 entries, stamped in UTC as month-day and time. The reason and the detail
            // are added only when non-empty.
            foreach (var e in av.Entries.Take(14))
                lines.Add($"{DateTimeOffset.FromUnixTimeMilliseconds(e.AtMs).UtcDateTime:MM-dd HH:mm} {e.Actor} {e.Action} {e.Target} {e.Outcome}"
                    + (e.Reason.Length > 0 ? $": {e.Reason}" : "")
                    + (e.Detail.Length > 0 ? $" ({e.Detail})" : ""));
        }
        else
        {
            var look = online.LastLookup;
            if (look != null)
            {
                if (!ReferenceEquals(look, _shownLookup)) _shownLookup = look;
                // A look-up that found nobody still prints a line, so a failed search is not
                // mistaken for no answer.
                if (!look.Found) lines.Add("No such pilot or account.");
                else
                {
                    lines.Add($"{(look.Name.Length > 0 ? look.Name : "(no name)")}   account {look.AccountId}"
                        + (look.Role != AdminRole.None ? $"   [{look.Role}]" : ""));
                    lines.Add($"{(look.Online ? "Online" : "Offline (last save)")} in {(look.SystemName.Length > 0 ? look.SystemName : "?")} (system {look.SystemId}) at ({look.X:0}, {look.Y:0})"
                        + (look.DockedAt.Length > 0 ? $", docked at {look.DockedAt}" : "")
                        + (look.Online ? $"   ship {look.ShipId} {look.HullId}   {look.Credits:N0} cr" : ""));
                    // End of each sanction: lifted wins first, and warnings get none. Otherwise an
                    // UntilMs of 0 reads as permanent, and any other value as a UTC end time.
                    foreach (var sn in look.Sanctions.Take(5))
                        lines.Add($"  {sn.Kind} {DateTimeOffset.FromUnixTimeMilliseconds(sn.IssuedMs).UtcDateTime:yyyy-MM-dd} by {sn.IssuedBy}: {sn.Reason}"
                            + (sn.Lifted ? " (lifted)" : sn.Kind == SanctionKind.Warning ? "" : sn.UntilMs != 0
                                ? $" (until {DateTimeOffset.FromUnixTimeMilliseconds(sn.UntilMs).UtcDateTime:yyyy-MM-dd HH:mm})" : " (permanent)"));
                    // An EndedMs of 0 or less reads as a session still open. The address is
                    // printed only when the server sent one.
                    foreach (var se in look.Sessions.Take(6))
                        lines.Add($"  session {DateTimeOffset.FromUnixTimeMilliseconds(se.StartedMs).UtcDateTime:yyyy-MM-dd HH:mm}"
                            + (se.EndedMs > 0 ? $" to {DateTimeOffset.FromUnixTimeMilliseconds(se.EndedMs).UtcDateTime:HH:mm}" : " (open)")
                            + $" as {se.Name}" + (se.Address.Length > 0 ? $" from {se.Address}" : ""));
                }
            }
        }
        // Clipped from the status line to the window's bottom, so a long answer is cut off instead
        // of drawn past the panel.
        ui.Draw.PushClip(new UiRect(rect.X + 1, y, rect.W - 2, rect.Bottom - y - 1));
        foreach (var line in lines) { ui.Label(small, x, y, line, Theme.TextDim); y += small.LineHeight + 2 * s; }
        ui.Draw.PopClip();
    }

    /// <summary>
    /// Field text lives as long as the panel object. Close does not clear it, so values survive
    /// closing and reopening. Defaults: 60 minutes, 1 tonne, 1000 credits.
    /// </summary>
    string _code = "", _target = "", _reason = "", _minutes = "60";
    string _system = "0", _x = "0", _y = "0", _item = "", _tonnes = "1";
    string _status = "";
    string _newName = "", _lines = "0", _amount = "1000";
    string _command = "";          // a grant id to approve or reject, or a word filter command
    string _reportId = "";         // empty in the Reports box means open reports
    string _queueLine = "";        // appeals: a query, an id, or sanctions/add words
    string _storeLine = "";
    /// <summary>
    /// One picker for both the offline list and the online ships page, so the two share its state.
    /// </summary>
    readonly ShipPicker _picker = new();
    readonly CreaturePicker _creatures = new();
    /// <summary>
    /// Set by the client from whatever art it has loaded. Until then, no species counts as having
    /// art.
    /// </summary>
    public Func<string, bool> HasArt { get; set; } = _ => false;
    // The tab the panel is on (B16(11)).
    enum Page { Tools, Ships, Creatures }
    /// <summary>
    /// Starts at Tools, the first value of the enum.
    /// </summary>
    Page _page;
    // Print the result of a staff action with the words a person would
    // use, not the enum's name. A result that has no words yet still says
    // what happened rather than going quiet.
    internal static string Describe(CommandReceipt r)
    {
        // An accepted receipt prints the same word for every action. Only refusals are told apart.
        if (r.Accepted) return "Done.";
        // A reason code not in this table still prints, as Refused with the code's name.
        string why = r.Reason switch
        {
            ReasonCode.AdminBadCode => "Wrong or already-used code.",
            ReasonCode.ThrottledLogin => "Too many wrong codes: wait 15 minutes.",
            ReasonCode.AdminLocked => "The admin tools closed: enter a new code (close and reopen with F11).",
            ReasonCode.NotAllowed => "Your role cannot do that.",
            ReasonCode.StaffTarget => "That account has the same or a higher staff role.",
            ReasonCode.UnknownItem => "Not found.",
            ReasonCode.HoldFull => "Not enough room in the hold.",
            ReasonCode.NameRejected => "That name is in use, reserved or filtered.",
            ReasonCode.GrantSelf => "A different staff member must approve this grant.",
            ReasonCode.GrantTarget => "Staff accounts take no grants.",
            ReasonCode.Malformed => "Check the fields (a reason is required for actions that change things).",
            ReasonCode.NoActionState => "Busy: craft are aboard or out (land them first).",
            ReasonCode.NotAtEscapePod => "Not from an escape pod.",
            _ => $"Refused ({r.Reason}).",
        };
        return why;
    }

    // Print a staff notice for the player it is meant for: a warning, or a
    // mute with when it ends, and the reason.
    internal static string NoticeText(AdminNotice n) => n.Kind switch
    {
        SanctionKind.Warning => "Warning from staff: " + n.Reason,
        SanctionKind.Mute => (n.UntilMs != 0
            ? $"You are muted by staff until {DateTimeOffset.FromUnixTimeMilliseconds(n.UntilMs).ToLocalTime():HH:mm}"
            : "You are muted by staff") + ": " + n.Reason,
        _ => n.Reason,
    };
}
