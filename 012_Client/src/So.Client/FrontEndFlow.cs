using So.Assets;
using So.Contracts;
using So.Sim;
using So.Sim.World;
using So.UI;

namespace So.Client;

// ---- the one place the front end's facts live: whether a launch shows it, how the
// intro times, what the backdrop camera does, and what the title, company, credits and
// server screens put on screen. ----

/// <summary>
/// What a launch that leads into the menu shows, written down.
///
/// SOMETHING ONLINE over the key art, then the company that made it, then the menu.
/// The first input skips ahead.
/// </summary>
internal sealed class FrontEndFlow
{
    /// <summary>
    /// Forces the front end on a launch that would otherwise go straight on.
    /// </summary>
    public const string ForceOption = "--front-end";

    /// <summary>
    /// Selects the first-run or returning intro durations.
    /// </summary>
    private readonly bool _firstRun;

    public FrontEndStage Stage { get; private set; }

    /// <summary>
    /// Whether this launch led people in rather than being a launch of their own. One
    /// predicate, read by every layer, so the menu, the audio and the redraw do not
    /// each restate it and drift apart.
    /// </summary>
    public bool Wanted { get; private set; }

    /// <summary>
    /// When the current stage started. Time is read at the edge and passed in, and
    /// held once rather than threaded through every call.
    /// </summary>
    private double _since = double.NaN;

    /// <summary>
    /// An unwanted launch starts at Done. Until the first Update or Go sets the start time, In
    /// returns 0.
    /// </summary>
    public FrontEndFlow(bool wanted, bool firstRun)
    {
        Wanted = wanted;
        Stage = wanted ? FrontEndStage.Intro : FrontEndStage.Done;
        _firstRun = firstRun;
    }

    /// <summary>
    /// The front end is finished with: the connection owns the screen now.
    /// </summary>
    public void Arrived()
    {
        // Clearing Wanted turns Backdrop off, and the Connecting stage turns Covering off.
        Wanted = false;
        Stage = FrontEndStage.Connecting;
    }

    /// <summary>
    /// Whether a launch should show this page at all, read off the same values the
    /// layers act on rather than from a second copy of the conditions. Off for bot runs
    /// and for runs without a window or a join; the force option wins over the rest.
    /// </summary>
    public static bool WantedFor(string[] args, bool headless, bool bot,
        bool joining, bool window)
    {
        // Without a join or a window, or on a bot run, the force option cannot turn the front end
        // on.
        if (!joining || !window || bot) return false;
        // The force option is matched case-insensitively and overrides headless and sign-in runs.
        if (args.Contains(ForceOption, StringComparer.OrdinalIgnoreCase)) return true;
        // A headless run or a sign-in goes its own way; any other normal start goes
        // to the menu.
        if (headless || args.Contains("--sign-in", StringComparer.OrdinalIgnoreCase)) return false;
        return StartArgs.IsNormalStart(args);
    }

    /// <summary>
    /// How long each stage runs on its own. A returning player gets a shorter intro;
    /// input skips it either way.
    /// </summary>
    public static (double Intro, double Company) Durations(bool firstRun) =>
        firstRun ? (2.5, 2.0) : (1.0, 1.0);

    public bool InIntro => Stage is FrontEndStage.Intro or FrontEndStage.Company;

    /// <summary>
    /// The backdrop shows only after both intro stages, and only while the front end is wanted.
    /// </summary>
    public bool Backdrop => Wanted && !InIntro;

    /// <summary>
    /// True in every stage but Connecting, Done included.
    /// </summary>
    public bool Covering => Stage != FrontEndStage.Connecting;

    /// <summary>
    /// The first input closes the intro. Somebody who has played before can skip ahead
    /// the moment the window appears rather than wait for a logo they have seen.
    /// </summary>
    public void Skip(double now)
    {
        // Skipping jumps from either intro stage straight to the menu. In other stages it does
        // nothing.
        if (InIntro) Go(FrontEndStage.Menu, now);
    }

    public void Go(FrontEndStage stage, double now)
    {
        Stage = stage;
        _since = now;
    }

    /// <summary>Seconds into the current stage.</summary>
    public double In(double now) => double.IsNaN(_since) ? 0 : now - _since;

    public void Update(double now)
    {
        // The first Update anchors the stage start, so timing counts from the first frame.
        if (double.IsNaN(_since)) _since = now;

        var (intro, company) = Durations(_firstRun);
        // At most one stage advances per call. A very late frame goes Intro to Company now, and
        // Company to Menu on a later call.
        if (Stage == FrontEndStage.Intro && In(now) >= intro)
            Go(FrontEndStage.Company, now);
        else if (Stage == FrontEndStage.Company && In(now) >= company)
            Go(FrontEndStage.Menu, now);
    }

    /// <summary>
    /// A colour with its alpha byte scaled by <paramref name="a"/>, clamped to 0..1.
    /// The stages fade only through this.
    /// </summary>
    private static uint Alpha(uint rgba, float a) =>
        (rgba & 0xFFFFFFu) | ((uint)MathF.Round((rgba >> 24) * Math.Clamp(a, 0f, 1f)) << 24);

    /// <summary>0 black, 1 the picture: in over 0.4 s, out over the last 0.3 s.</summary>
    private static float Fade(double t, double length) =>
        (float)Math.Clamp(Math.Min(t / 0.4, (length - t) / 0.3), 0.0, 1.0);

    // ---- drawing ----
    //
    // Each stage has a static form that takes its alpha and time directly, so the menu
    // can draw the same pictures without a flow of its own.

    public void DrawSplash(UiContext ui, UiFont logo, double now) =>
        DrawSplash(ui, logo, Fade(In(now), Durations(_firstRun).Intro), (float)In(now));

    public static void DrawSplash(UiContext ui, UiFont logo, float alpha, float t)
    {
        var s = ui.Scale;
        // Opaque black first, so a fading picture fades to black rather than onto the last frame.
        ui.Draw.Rect(new UiRect(0, 0, ui.Width, ui.Height),
            Theme.Rgba(0, 0, 0, 255));

        // If the art is missing, the title still draws on black.
        KeyArt(ui, t, alpha);

        var y = MathF.Round(ui.Height * 0.20f);
        var head = "SOMETHING ONLINE";
        ui.Draw.Text(logo,
            MathF.Round((ui.Width - logo.Measure(head)) / 2f), y,
            head, Alpha(Theme.Text, alpha));

        // The game's own mark in amber under the title: a rule, not a word.
        y += logo.LineHeight + 12 * s;
        var w = 160 * s;
        // The rule is at least 1 px tall at any scale.
        ui.Draw.Rect(new UiRect(MathF.Round((ui.Width - w) / 2f), y, w, MathF.Max(1, 2 * s)),
            Alpha(Theme.Rgba(224, 102, 26, 255), alpha));
    }

    /// <summary>
    /// The key art covering the window: the picture is cropped on whichever axis is
    /// longer than the window's, then zoomed in by a slow breath
    /// (<c>1.04 + 0.06*min(1, t/60)</c>) and drifted sideways by <c>sin(t*0.05)</c>
    /// within the cropped margin. Returns false when the art is not available.
    /// </summary>
    public static bool KeyArt(UiContext ui, float t, float alpha = 1f)
    {
        // A full-screen picture is requested at 2048, anything else at 1024.
        var (tex, aw, ah) = ArtImages.Texture("pictures", "fe_title_key_art",
            ArtMaps.IsFullScreenPicture("fe_title_key_art") ? 2048 : 1024);
        // With no usable texture nothing is drawn.
        if (tex <= 0 || aw <= 0 || ah <= 0) return false;

        // The zoom is 1.04 at t=0, reaches 1.10 at 60 s, and stays there.
        var scale = 1.04f + 0.06f * MathF.Min(1f, t / 60f);
        var content = (float)aw / ah;
        var frame = ui.Width / ui.Height;
        float uw = 1f, uh = 1f; // the visible fraction of the picture
        // Art at 2:1 on a 16:9 window gives content 2 and frame 1.78. The visible width is 0.889
        // of the picture, then 0.855 after a 1.04 zoom.
        if (content > frame)
            uw = frame / content; // wider than the window: crop the sides
        else
            uh = content / frame; // taller than the window: crop top and bottom
        uw /= scale;
        uh /= scale;
        // Centred, then drifting within the cropped margin.
        var u0 = (1 - uw) / 2f + (1 - uw) * 0.4f * MathF.Sin(t * 0.05f);
        // The picture drifts only sideways; the vertical crop stays centred.
        var v0 = (1 - uh) / 2f;
        ui.Draw.Image(tex, new UiRect(0, 0, ui.Width, ui.Height),
            u0, v0, u0 + uw, v0 + uh, Alpha(0xFFFFFFFF, alpha));
        return true;
    }

    public void DrawCompany(UiContext ui, UiFont title, string company, double now) =>
        DrawCompany(ui, title, company, Fade(In(now), Durations(_firstRun).Company));

    public static void DrawCompany(UiContext ui, UiFont title, string company, float alpha)
    {
        ui.Draw.Rect(new UiRect(0, 0, ui.Width, ui.Height),
            Theme.Rgba(0, 0, 0, 255));

        // The company's mark, whole: a centred square half the window's shorter side.
        var side = MathF.Round(MathF.Min(ui.Width, ui.Height) * 0.5f);
        var r = new UiRect(
            MathF.Round((ui.Width - side) / 2f),
            MathF.Round((ui.Height - side) / 2f), side, side);
        var (tex, aw, ah) = ArtImages.Texture("pictures", "fe_company_mark", 1024);
        // The mark image, when present, replaces the text mark entirely.
        if (tex > 0 && aw > 0 && ah > 0)
        {
            ui.Draw.Image(tex, r, Alpha(0xFFFFFFFF, alpha));
            return;
        }

        // The type is the fallback: a company can hand over a name before the art does.
        var head = company.ToUpperInvariant();
        ui.Draw.Text(title, MathF.Round((ui.Width - title.Measure(head)) / 2), MathF.Round((ui.Height - title.LineHeight) / 2),
            head, Alpha(Theme.Text, alpha));
        var w = 80 * ui.Scale;
        ui.Draw.Rect(new UiRect(MathF.Round((ui.Width - w) / 2), MathF.Round((ui.Height + title.LineHeight) / 2 + 10 * ui.Scale), w, MathF.Max(1, 2 * ui.Scale)),
            Alpha(Theme.Rgba(224, 102, 26, 255), alpha));
    }

    /// <summary>
    /// The back wash over the menu: optionally the key art itself, then a uniform shade
    /// and feathered dark bands at the top and bottom.
    /// </summary>
    public static void DrawWash(UiContext ui, bool fallbackArt, float t)
    {
        // The fallback art draws at full alpha, beneath the shade.
        if (fallbackArt) KeyArt(ui, t, 1f);

        // Each edge band is 22% of the window height, drawn as 8 flat slices.
        var margin = ui.Height * 0.22f;
        // A uniform shade over the whole picture, under the feather steps.
        ui.Draw.Rect(new UiRect(0, 0, ui.Width, ui.Height),
            Theme.Rgba(0, 0, 0, 70));

        // Eight feathered steps in at the top, eight out at the bottom: an edge in ALPHA
        // (never in colour), each step flat, so the softness is in the gradient.
        for (var i = 0; i < 8; i++)
        {
            // Alpha runs from 110 at the outer slice down to 19 at the innermost (110 - 7*13).
            var a = (byte)(110 - i * 13);
            ui.Draw.Rect(new UiRect(0, i * margin / 8, ui.Width, margin / 8),
                Theme.Rgba(0, 0, 0, a));
            // This mirrors the top band: i = 0 is the bottom-most slice.
            ui.Draw.Rect(new UiRect(0, ui.Height - (i + 1) * margin / 8, ui.Width, margin / 8),
                Theme.Rgba(0, 0, 0, a));
        }
    }

    // ---- the camera behind the menu ----

    /// <summary>
    /// A small orbit around Earth, modulated by incommensurate sines so it never
    /// settles into a period that reads as a playback loop. Null when there is no Earth.
    /// </summary>
    public static (Vec2 Center, double HalfView)? Camera(IReadOnlyList<Body> bodies, double t)
    {
        foreach (var b in bodies)
        {
            // Earth is found by exact name, and the first match wins.
            if (b.Name != "Earth") continue;
            // A ring the size of the planet itself, never a fixed distance.
            var hr = Math.Max(b.Radius, 1.0);
            // The two sines have periods of about 299 s and 483 s (2π/0.021 and 2π/0.013).
            var off = new Vec2(
                hr * 0.9 * Math.Sin(t * 0.021),
                hr * 0.35 * Math.Sin(t * 0.013 + 1.1));
            // The camera sits 1.1 radii right and 0.25 up of the centre, with a half-view of 5.5
            // radii.
            return (b.Position + new Vec2(hr * 1.1, hr * 0.25) + off,
                hr * 5.5);
        }
        return null;
    }

    // ---- the menu's other moods ----

    /// <summary>
    /// Credits as one page that scrolls and is read top to bottom, then starts over.
    /// A line starting with '#' is a header. Returns whether Back was pressed.
    /// </summary>
    public static bool DrawCredits(UiContext ui, UiFont title, UiFont body, UiFont small,
        IReadOnlyList<string> lines, float t,
        Func<string, string>? tr = null)
    {
        var tf = tr ?? Loc.Translator;
        var scale = ui.Scale;
        var width = MathF.Min(640 * scale, ui.Width - 32 * scale);
        var panelH = MathF.Min(ui.Height - 64 * scale, 620 * scale);
        var r = new UiRect((float)Math.Round((ui.Width - width) / 2f),
            (float)Math.Round((ui.Height - panelH) / 2f), width, panelH);
        ui.Panel(r, 10 * scale);
        var pad = 22 * scale;
        ui.Label(title, r.X + pad, r.Y + pad, tf("Credits"), Theme.Text);

        var back = 38 * scale;
        var viewTop = r.Y + pad + title.LineHeight + 12 * scale;
        var viewBottom = r.Bottom - pad - back - 12 * scale;
        // A header is one body line plus padding, and a blank line is 0.6 of a small line.
        float LineH(string l) => l.StartsWith('#')
            ? body.LineHeight + 6 * scale
            : l.Length == 0 ? small.LineHeight * 0.6f
            : small.LineHeight;
        var total = lines.Sum(LineH);
        var view = viewBottom - viewTop;
        var eased = t * 22f * scale;
        // Text that fits never scrolls. Otherwise it moves 22 px per second (times scale) and
        // wraps every total + view. Starting at -0.25 view, clamped to 0 below, holds the top
        // still each cycle: with view 400 and scale 1, 100 px is about 4.5 s.
        var offset = total <= view ? 0
            : (eased % (total + view)) - view * 0.25f;

        var y = viewTop - MathF.Max(0f, offset);
        foreach (var raw in lines)
        {
            var isHeader = raw.StartsWith('#');
            var font = isHeader ? body : small;
            // The '#' is stripped and the rest trimmed before translating.
            var show = isHeader ? tf(raw[1..].Trim()) : tf(raw);
            var h = LineH(raw);
            // Only lines wholly inside the view draw, so lines appear and vanish rather than clip.
            // Empty lines still take their height.
            if (y >= viewTop && y + font.LineHeight <= viewBottom && show.Length > 0)
                ui.Label(font,
                    MathF.Round(r.X + (width - font.Measure(show)) / 2),
                    isHeader ? y + 6 * scale : y,
                    show, isHeader
                        ? Theme.Rgba(240, 110, 40, 255)
                        : Theme.Text);
            y += h;
        }

        return ui.Button("credits.back",
            new UiRect(r.X + pad, r.Bottom - pad - back, width - 2 * pad, back),
            tf("Back"), body, 6 * scale, enabled: true);
    }

    /// <summary>
    /// The server to join, with whether each answers rather than only that a name is
    /// spelled. Returns the picked server's id, "back", or null.
    /// </summary>
    public static string? DrawServers(UiContext ui, UiFont title, UiFont body, UiFont small,
        IReadOnlyList<ServerEntry> servers, string current, bool locked,
        Func<string, bool?> reachable,
        // The translator can be passed in; without one the global translator is used.
        Func<string, string>? tr = null)
    {
        var tf = tr ?? Loc.Translator;
        var scale = ui.Scale;
        var width = MathF.Min(560 * scale, ui.Width - 32 * scale);
        var pad = 22 * scale;
        var row = 52 * scale;
        var back = 38 * scale;
        var note = locked ? small.Wrap(tf("A server.txt or --join on this PC names the server, so it cannot be changed here."), width - 2 * pad) : [];
        // The height is worked out before drawing, from the row count and the wrapped note lines.
        var height = pad * 2 + title.LineHeight + 12 * scale + servers.Count * (row + 6 * scale) + note.Count * small.LineHeight + 12 * scale + back;
        // The panel sits 40% of the way down the free space, but never closer than 16 px (scaled)
        // to the top.
        var r = new UiRect((float)Math.Round((ui.Width - width) / 2f), (float)Math.Round(Math.Max(16 * scale, (ui.Height - height) * 0.4f)), width, height);

        ui.Panel(r, 10 * scale);
        var y = r.Y + pad;
        ui.Label(title, r.X + pad, y, tf("Server"), Theme.Text);
        y += title.LineHeight + 12 * scale;

        string? picked = null;
        foreach (var s in servers)
        {
            var row0 = new UiRect(r.X + pad, y, width - 2 * pad, row);
            var chosen = s.Id == current;
            // When locked only the chosen row is enabled, and even its click is ignored. The
            // button has no label; the name and address are drawn over it.
            if (ui.Named(tf(s.Name)).Button($"server.{s.Id}", row0, "",
                body, 6 * scale, !locked || chosen,
                chosen ? Theme.Accent : null)
                && !locked)
                picked = s.Id;

            // Colour is a shortcut; the text beside it says the same thing, so the
            // distinction does not hang on whether a player can tell the two apart.
            // NULL is not "can't be reached": the check could not run.
            var reach = reachable(s.Address);
            var dotColour = reach is null ? Theme.Rgba(120, 130, 145, 255)
                : reach.Value ? Theme.Rgba(90, 220, 120, 255)
                : Theme.Rgba(235, 70, 60, 255);
            var dot = 10 * scale;
            ui.Draw.RoundRect(
                new UiRect(row0.X + 14 * scale, row0.Y + (row - dot) / 2f, dot, dot),
                dot / 2f, dotColour);
            ui.Label(body, row0.X + 34 * scale, row0.Y + 7 * scale,
                tf(s.Name) + (chosen ? "  " + tf("(chosen)") : ""), Theme.Text);
            ui.Label(small, row0.X + 34 * scale, row0.Y + 7 * scale + body.LineHeight,
                s.Address, Theme.TextDim);

            y += row + 6 * scale;
        }

        foreach (var n in note)
        {
            ui.Label(small, r.X + pad, y, n, Theme.TextDim);
            y += small.LineHeight;
        }

        if (ui.Button("server.back",
            new UiRect(r.X + pad, r.Bottom - pad - back, width - 2 * pad, back),
            tf("Back"), body, 6 * scale, enabled: true))
            picked = "back";

        return picked;
    }
}

/// <summary>
/// One entry on the server screen. <c>Id</c> is the stable key a saved choice is
/// stored under; <c>Address</c> is host:port, the same form <c>--join</c> and
/// <c>server.txt</c> take.
/// </summary>
internal sealed record ServerEntry(string Id, string Name, string Address);

/// <summary>
/// Where a player can join, and whether their pick is reachable at all.
/// </summary>
internal static class ServerList
{
    public const string Live = "live.server.example:7777";
    public const string Staging = "staging.server.example:7777";

    /// <summary>
    /// What the screen offers: the live server, then anything named with
    /// <c>--join</c>, <c>server.txt</c> or the shipped default that is not already listed.
    /// </summary>
    public static IReadOnlyList<ServerEntry> For(string? join, string? userFile, string? shipped)
    {
        var list = new List<ServerEntry>
        {
            new("live", "Live", Live),
        };
        foreach (var a in new[] { join, userFile, shipped })
        {
            if (a is not { Length: > 0 }) continue;
            // An address already listed is skipped, comparing with the default port filled in.
            if (list.Any(e => Same(e.Address, a))) continue;
            // Every address that is neither live nor staging gets the id "custom".
            list.Add(Same(a, Staging)
                ? new("staging", "Staging (testers)", Staging)
                : new("custom", "Custom", a));
        }
        return list;
    }

    /// <summary>
    /// What a menu launch uses, and where the answer came from. An explicit command
    /// line binding wins and is never overwritten; otherwise the last menu choice, then
    /// the shipped address.
    /// </summary>
    public static (string? Address, string Id, bool Locked) Resolve(
        string? join, string? userFile, string? saved, string? shipped)
    {
        var list = For(join, userFile, shipped);
        // A join binding is locked. Its id comes from the list when it matches an entry, otherwise
        // it is "custom".
        if (join is { Length: > 0 }) return (join, list.FirstOrDefault(e => Same(e.Address, join))?.Id ?? "custom", true);
        if (userFile is { Length: > 0 }) return (userFile, list.FirstOrDefault(e => Same(e.Address, userFile))?.Id ?? "custom", true);
        if (saved is { Length: > 0 })
        {
            // The saved value is an id, not an address. A saved id no longer offered falls through
            // to the shipped address.
            var hit = list.FirstOrDefault(e => e.Id == saved);
            if (hit is not null) return (hit.Address, hit.Id, false);
        }
        if (shipped is { Length: > 0 }) return (shipped, list.FirstOrDefault(e => Same(e.Address, shipped))?.Id ?? "custom", false);
        // With nothing named, there is no address and the id is "live".
        return (null, "live", false);
    }

    private static bool Same(string a, string b) =>
        string.Equals(WithPort(a), WithPort(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing port means 7777, so "host" and "host:7777" compare equal.
    /// </summary>
    private static string WithPort(string a) => a.Contains(':') ? a.Trim() : a.Trim() + ":7777";

    /// <summary>
    /// A best-effort reachability check: one TCP connect to port 443, with a short
    /// timeout. Loopback is treated as reachable rather than second-guessed: the
    /// connection itself is the check that matters.
    /// </summary>
    public static async Task<bool> ProbeAsync(string address)
    {
        // Everything before the first colon is the host.
        var host = address.Split(':')[0];
        try
        {
            var addrs = await System.Net.Dns.GetHostAddressesAsync(host);
            if (addrs.Length == 0) return false;
            // Loopback-only answers count as reachable without connecting.
            if (addrs.All(System.Net.IPAddress.IsLoopback)) return true;
            using var tcp = new System.Net.Sockets.TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Only the first address is tried, and the attempt is cancelled after 3 s.
            await tcp.ConnectAsync(addrs[0], 443, cts.Token);
            return true;
        }
        catch (Exception e) when (e is System.Net.Sockets.SocketException
            or OperationCanceledException or ArgumentException)
        {
            // Any exception outside these three propagates to the caller.
            return false;
        }
    }
}

/// <summary>
/// Everything the front end says: the company name on the mark screen, and the
/// credits page's lines.
/// </summary>
internal sealed record FrontEndText
{
    public const string DefaultCompany = "Something Online";

    public FrontEndText(
            string Company,
            IReadOnlyList<string> Credits)
    {
        this.Company = Company;
        this.Credits = Credits;
    }

    public string Company { get; init; } = null!;
    public IReadOnlyList<string> Credits { get; init; } = null!;

    public static string PathFor(string assetRoot) =>
        Path.Combine(assetRoot,
            "assets", "tutorial", "framing", "front_end.json");

    /// <summary>
    /// The credit lines from the patcher's feed replace these when the feed has any;
    /// otherwise this is returned unchanged.
    /// </summary>
    public FrontEndText WithFeed(So.Patcher.CreditsDoc? feed)
    {
        var lines = feed is null ? null : So.Patcher.CreditsFeed.ToLines(feed);
        // An empty or absent doc means the same as no doc at all.
        return lines is { Count: > 0 } ? this with { Credits = lines } : this;
    }

    /// <summary>
    /// Reads the company and credits from the file. A file that cannot be read or
    /// parsed gives <see cref="Default"/>; a missing or empty field falls back to its
    /// default on its own.
    /// </summary>
    public static FrontEndText Load(string path)
    {
        // A broken artwork pack must not keep somebody out of the game that works
        // without it.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            // A non-string or empty company falls back to the default name.
            var company = root.TryGetProperty("company", out var c)
                && c.ValueKind == System.Text.Json.JsonValueKind.String
                && c.GetString() is { Length: > 0 } name
                    ? name
                    : DefaultCompany;

            // Non-string entries are dropped. A present but empty array gives no credits rather
            // than the defaults.
            var credits = root.TryGetProperty("credits", out var cr)
                && cr.ValueKind == System.Text.Json.JsonValueKind.Array
                    ? cr.EnumerateArray()
                        .Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String)
                        .Select(x => x.GetString()!)
                        .ToArray()
                    : Default.Credits;

            // A missing file throws FileNotFoundException, which is an IOException, so it gives
            // Default.
            return new FrontEndText(company, credits);
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        { return Default; }
    }

    public static readonly FrontEndText Default = new(DefaultCompany,
    [
        "# Something Online",
    ]);
}
