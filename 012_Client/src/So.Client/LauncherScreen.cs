using System.Collections.Generic;
using System.Globalization;
using System.IO;
using So.Client.Gfx;
using So.Patcher;
using So.UI;

namespace So.Client;

/// <summary>
/// The launcher window, drawn from a <see cref="LauncherView"/>: the logo and the account at
/// the top, a tab of news, patch notes or (when the store features anything) the featured
/// items in the middle, and the status, progress and the Play, Update, Check files and Quit
/// buttons along the bottom. It only draws and reports what was pressed; the caller acts.
/// </summary>
internal static class LauncherScreen
{
    /// <summary>A font for the logo at its own size, dropped from the UI renderer when disposed.</summary>
    public sealed class LogoFont(UiRenderer renderer, UiFont font) : IDisposable
    {
        public UiFont Font { get; } = font;

        /// <summary>
        /// The texture leaves the renderer here, so the font must not be drawn after disposal.
        /// </summary>
        public void Dispose() => renderer.RemoveImage(Font.TextureId);
    }

    /// <summary>
    /// Throws FileNotFoundException when no UI fonts resolve. The pixel size is rounded: px 48 at
    /// scale 1.25 gives 60.
    /// </summary>
    public static LogoFont Logo(UiRenderer uiRenderer, float scale, float px)
    {
        var files = UiFontFiles.Resolve(null) ?? throw new FileNotFoundException("no UI fonts for the launcher's logo");
        var font = new UiFont(File.ReadAllBytes(files.Bold), MathF.Round(px * scale));
        uiRenderer.Register(font);
        return new LogoFont(uiRenderer, font);
    }

    /// <summary>The launcher's own fonts at <paramref name="scale"/>: title, body, small and heading.</summary>
    public static (UiFont Title, UiFont Body, UiFont Small, UiFont Heading) CreateFonts(UiRenderer uiRenderer, float scale)
    {
        var files = UiFontFiles.Resolve(null) ?? throw new FileNotFoundException("no UI fonts for the launcher");
        byte[] regular = File.ReadAllBytes(files.Regular);
        // The regular face is read once and shared by body (16) and small (13). Every size is
        // scaled and rounded to whole pixels.
        var fonts = (new UiFont(File.ReadAllBytes(files.Bold), MathF.Round(20f * scale)), new UiFont(regular, MathF.Round(16f * scale)),
            new UiFont(regular, MathF.Round(13f * scale)), new UiFont(File.ReadAllBytes(files.Semibold), MathF.Round(15f * scale)));
        // Each font is registered before it can be drawn. Nothing here removes them again.
        foreach (var f in new[] { fonts.Item1, fonts.Item2, fonts.Item3, fonts.Item4 }) uiRenderer.Register(f);
        return fonts;
    }

    /// <summary>A launcher mid-way through a check, with two news items: the captures' sample.</summary>
    public static LauncherView SampleView(Func<string, string> T) => new(
        T("Checking content"), "content 1.4.2 · 3 of 12 files", 0.42, "4.8 MB/s",
        [T("Checking the game build"), T("Checking content")], false, true, "game 0.9.17 · content 1.4.2",
        [
            new NewsItem("Patch 0.9.17", "2026-11-28", "Mining lasers now warm up before they bite, and drill heads no longer stall on ice.", null, null),
            new NewsItem("The Tasting Hall opens", "2026-11-20", "Stations with a bar now serve what the Ossari grow.", null, "https://example.invalid/news/hall"),
        ],
        "", new ContentManifest { Version = "1.4.2", Serial = 42 }, UpdateShown: true, UpdateEnabled: false,
        AccountShown: true, AccountName: "Wren", SignedIn: true);

    /// <summary>
    /// One item is discounted (499 down to 399) and one is owned, so both price styles show.
    /// </summary>
    public static IReadOnlyList<FeaturedItem> SampleFeatured(Func<string, string> T) =>
    [
        new FeaturedItem("skin.nightfall", T("Nightfall hull paint"), 499, 399, "EUR", 0, 0, false, null),
        new FeaturedItem("skin.ember", T("Ember trail"), 299, 299, "EUR", 0, 0, true, null),
    ];

    /// <summary>Draws the launcher and returns what was pressed, with the link to open for
    /// <see cref="LauncherAction.OpenLink"/>. <paramref name="origin"/> is the tab's scroll,
    /// <paramref name="end"/> the height its content took, <paramref name="tab"/> the tab shown
    /// (0 news, 1 patch notes, 2 store).</summary>
    public static (LauncherAction Action, string? Link) Draw(UiContext ui,
        (UiFont Title, UiFont Body, UiFont Small, UiFont Heading) f, UiFont logo, LauncherView view,
        Func<string, string> T, ref float origin, ref float end, ref int tab)
    {
        float s = ui.Scale, pad = 24f * s;
        var action = LauncherAction.None;
        string? link = null;
        ui.Draw.Rect(new UiRect(0, 0, ui.Width, ui.Height), Theme.Rgba(8, 10, 16));
        ui.Label(logo, pad, pad, "SOMETHING ONLINE", Theme.Text);

        // The account, top right.
        if (view.AccountShown)
        {
            // The width is measured from "Sign out" for both states, so the sign-in button takes
            // the same place.
            float bw = Em.ButtonW(ui, f.Small, T("Sign out"), 90f, 20f);
            var button = new UiRect(ui.Width - pad - bw, pad, bw, 28f * s);
            if (view.SignedIn)
            {
                // The name is right-aligned, 12 scaled pixels left of the button.
                ui.Label(f.Small, button.X - 12f * s - f.Small.Measure(view.AccountName), button.Y + 6f * s, view.AccountName, Theme.TextDim);
                if (ui.Button("launcher.signout", button, T("Sign out"), f.Small, 4f * s)) action = LauncherAction.SignOut;
            }
            else if (ui.Button("launcher.signin", button, view.SigningIn ? T("Signing in...") : T("Sign in"), f.Small, 4f * s, !view.SigningIn))
                action = LauncherAction.SignIn;
        }

        // The tabs.
        float top = pad + logo.LineHeight + 16f * s;
        var tabs = new List<string> { T("News"), T("Patch notes") };
        // The Store tab exists only while something is featured.
        if (view.Featured is { Count: > 0 }) tabs.Add(T("Store"));
        // Keeps tab in range when the Store tab disappears, which drops tab 2 to 1, and lifts
        // negative values to 0.
        tab = Math.Clamp(tab, 0, tabs.Count - 1);
        float tx = pad;
        for (int i = 0; i < tabs.Count; i++)
        {
            float w = Em.ButtonW(ui, f.Heading, tabs[i], 100f, 24f);
            // Pressing the tab already shown does nothing. Switching to another tab resets the
            // scroll to the top.
            if (ui.Button($"launcher.tab.{i}", new UiRect(tx, top, w, 30f * s), tabs[i], f.Heading, 4f * s, true, i == tab ? Theme.Accent : null) && i != tab)
            {
                tab = i;
                origin = 0f;
            }
            tx += w + 8f * s;
        }

        // The tab's page, scrolled by the wheel.
        float barH = 150f * s;
        var page = new UiRect(pad, top + 40f * s, ui.Width - 2 * pad, ui.Height - top - 40f * s - barH - pad);
        ui.Panel(page);
        // The wheel scrolls only while the pointer is over the page, at 40 scaled pixels per step.
        if (page.Contains(ui.Mouse) && ui.Wheel != 0) origin -= ui.Wheel * 40f * s;
        // end comes from the previous frame, because the height is only known after drawing. With
        // end 900 and page.H 600 the scroll stays within 0..300, and content shorter than the page
        // pins it at 0.
        origin = Math.Clamp(origin, 0f, MathF.Max(0f, end - page.H));
        ui.Draw.PushClip(page);
        float y = page.Y + 12f * s - origin, x = page.X + 16f * s, width = page.W - 32f * s;
        switch (tab)
        {
            case 0:
                // With no news, NewsState is shown when non-empty, else "No news.".
                if (view.News.Count == 0)
                    ui.Label(f.Body, x, y, view.NewsState.Length > 0 ? view.NewsState : T("No news."), Theme.TextDim);
                foreach (var item in view.News)
                {
                    ui.Label(f.Heading, x, y, item.Title, Theme.Text);
                    ui.Label(f.Small, x + width - f.Small.Measure(item.Date), y + 2f * s, item.Date, Theme.TextDim);
                    y += f.Heading.LineHeight + 4f * s;
                    foreach (var line in f.Body.Wrap(item.Body, width))
                    {
                        ui.Label(f.Body, x, y, line, Theme.TextDim);
                        y += f.Body.LineHeight;
                    }
                    if (item.Link is { } url && ui.Button("launcher.news." + item.Title, new UiRect(x, y + 4f * s, 120f * s, 26f * s), T("Read more"), f.Small, 4f * s))
                        (action, link) = (LauncherAction.OpenLink, url);
                    // Space for the Read more button is reserved only when the item has a link.
                    y += (item.Link is null ? 0f : 34f * s) + 16f * s;
                }
                break;
            case 1:
                ui.Label(f.Heading, x, y, string.Format(CultureInfo.CurrentCulture, T("Content {0}"), view.Notes.Version), Theme.Text);
                y += f.Heading.LineHeight + 6f * s;
                ui.Label(f.Body, x, y, string.Format(CultureInfo.CurrentCulture, T("{0} files, serial {1}"), view.Notes.Files.Count, view.Notes.Serial), Theme.TextDim);
                y += f.Body.LineHeight + 6f * s;
                ui.Label(f.Small, x, y, view.Versions, Theme.TextDim);
                y += f.Small.LineHeight;
                break;
            default:
                // This branch is reached only as tab 2, which exists only while Featured has
                // items.
                foreach (var item in view.Featured!)
                {
                    string price = item.Owned ? T("Owned")
                        : string.Format(CultureInfo.CurrentCulture, "{0:0.00} {1}", item.PriceCents / 100.0, item.Currency);
                    ui.Label(f.Heading, x, y, item.Name, Theme.Text);
                    // The price turns green only when it is below the list price.
                    ui.Label(f.Body, x + width - f.Body.Measure(price), y, price, item.PriceCents < item.ListCents ? Theme.Good : Theme.TextDim);
                    y += f.Heading.LineHeight + 6f * s;
                    if (!item.Owned && item.Url is { } url && ui.Button("launcher.store." + item.ItemId, new UiRect(x, y, 120f * s, 26f * s), T("View"), f.Small, 4f * s))
                        (action, link) = (LauncherAction.OpenLink, url);
                    // The space matches the View button, which is drawn only when the item is not
                    // owned and has a URL.
                    y += (item.Url is null || item.Owned ? 0f : 32f * s) + 10f * s;
                }
                break;
        }
        ui.Draw.PopClip();
        // The content height, including the top padding, feeds the next frame's scroll clamp.
        end = y + origin - page.Y;

        // Status, progress and the buttons.
        float by = ui.Height - pad - barH + 12f * s;
        ui.Label(f.Body, pad, by, view.Status, Theme.Text);
        ui.Label(f.Small, pad, by + f.Body.LineHeight + 2f * s, view.Detail, Theme.TextDim);
        if (view.Active.Count > 0)
            ui.Label(f.Small, pad, by + f.Body.LineHeight + f.Small.LineHeight + 4f * s, string.Join("  ·  ", view.Active), Theme.TextDim);
        var bar = new UiRect(pad, by + 62f * s, ui.Width - 2 * pad, 8f * s);
        ui.Draw.Rect(bar, Theme.Button);
        // Progress is clamped to 0..1 so the fill never leaves the bar.
        ui.Draw.Rect(bar with { W = bar.W * (float)Math.Clamp(view.Progress, 0, 1) }, Theme.Accent);
        if (view.Speed.Length > 0) ui.Label(f.Small, bar.Right - f.Small.Measure(view.Speed), by + 44f * s, view.Speed, Theme.TextDim);
        ui.Label(f.Small, pad, ui.Height - pad - f.Small.LineHeight, view.Versions, Theme.TextDim);

        // Buttons are laid out right to left from the right edge: Play, then Update, Check files
        // and Quit.
        float buttonY = bar.Bottom + 16f * s, bx = ui.Width - pad, h = 40f * s;
        // Steps bx left by the button's width, then by a 10-pixel gap for the next button.
        bool Right(string id, string label, bool enabled, float min)
        {
            float w = Em.ButtonW(ui, f.Title, label, min, 32f);
            bx -= w;
            bool hit = ui.Button(id, new UiRect(bx, buttonY, w, h), label, f.Title, 6f * s, enabled);
            bx -= 10f * s;
            return hit;
        }
        if (Right("launcher.play", T("Play"), view.PlayEnabled && !view.Busy, 160f)) action = LauncherAction.Play;
        // A hidden Update button short-circuits Right, so it takes no space.
        if (view.UpdateShown && Right("launcher.update", T("Update"), view.UpdateEnabled && !view.Busy, 120f)) action = LauncherAction.Update;
        if (Right("launcher.check", T("Check files"), !view.Busy, 120f)) action = LauncherAction.CheckFiles;
        if (Right("launcher.quit", T("Quit"), true, 90f)) action = LauncherAction.Quit;
        bool auto = view.AutoUpdate;
        // Only a local copy is toggled. The action is reported only when the value changed, and
        // the caller applies it.
        if (ui.Checkbox("launcher.auto", new UiRect(pad, buttonY + 8f * s, 240f * s, 24f * s), T("Update automatically"), f.Small, ref auto)
            && auto != view.AutoUpdate)
            action = LauncherAction.ToggleAutoUpdate;
        return (action, link);
    }
}
