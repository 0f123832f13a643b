using System.Numerics;
using So.Client.Gfx;
using So.UI;

namespace So.Client;

/// <summary>Draws the launcher, start and front-end screens with sample data, for captures checked against golden images.</summary>
internal static class MenuGallery
{
    internal static StartScreenView SampleStart(Func<string, string> T) => new(
        T("Not connected"), "The test server is full right now. Try again in a while.", true, false);

    /// <remarks>
    /// The launcher screens draw with their own fonts and logo at the chosen scale; the game menu, the
    /// front-end screens and the start screen use the fonts passed in.
    /// </remarks>
    public static int Run(Renderer renderer, UiRenderer uiRenderer,
        (UiFont Title, UiFont Body, UiFont Small, UiFont Heading) fonts,
        string screen, bool pseudo, string outPath, string goldenPath, bool updateGolden,
        float uiScale = 1f, int tab = 0)
    {
        Func<string, string> T = Loc.Translator;
        int width = renderer.Width, height = renderer.Height;
        var ui = new UiContext();
        // There are two logos. This one, at scale 1, serves the start and front-end screens; the
        // one below, at the chosen scale, serves the launcher.
        using var logo = LauncherScreen.Logo(uiRenderer, 1f, 30f);
        var menu = new GameMenu { T = T };
        menu.Show();
        if (screen.StartsWith("fe-", StringComparison.Ordinal)) ArtImages.Synchronous = true;
        var view = screen == "launcher-featured"
            ? LauncherScreen.SampleView(T) with { Featured = LauncherScreen.SampleFeatured(T) }
            : LauncherScreen.SampleView(T);
        using var shown = LauncherScreen.Logo(uiRenderer, uiScale, 22f);
        // The launcher screens use their own fonts, at the chosen scale.
        var f = screen is "launcher" or "launcher-featured" ? LauncherScreen.CreateFonts(uiRenderer, uiScale) : fonts;
        var constants = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, width / 140f, 0f),
            Screen = new Vector4(width, height, 0f, 0f),
        };
        // The screen is drawn twice. tab is passed by ref and kept across passes, so the second
        // pass draws with whatever the first settled on. origin and end restart at zero each pass.
        for (int pass = 0; pass < 2; pass++)
        {
            renderer.BeginClassicFrame(in constants);
            ui.BeginFrame(width, height, uiScale, new Vector2(4f, 4f), false, 0f);
            float origin = 0f, end = 0f;
            // Any screen name not matched below falls through to the start screen.
            if (screen is "launcher" or "launcher-featured")
                LauncherScreen.Draw(ui, f, shown.Font, view, T, ref origin, ref end, ref tab);
            else if (screen == "game-menu") menu.Draw(ui, fonts.Title, fonts.Body, fonts.Small, SampleOffer);
            else if (screen.StartsWith("fe-", StringComparison.Ordinal))
                FrontEnd(ui, logo.Font, fonts, screen, menu, T);
            else StartScreen.Draw(ui, logo.Font, fonts.Body, fonts.Small, SampleStart(T), T, false);
            uiRenderer.Render(ui.Draw, width, height);
        }
        return UiGallery.Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>The screens of the pre-game flow, reached from the splash and the in-game menu.</summary>
    private static void FrontEnd(UiContext ui, UiFont logo,
        (UiFont Title, UiFont Body, UiFont Small, UiFont Heading) f, string screen, GameMenu menu, Func<string, string> T)
    {
        // The origin pages and the company and credits screens read their text from files in the repository.
        string directory = RepoRoot();
        // Origins may be null. The origin and profile screens then match no case and show only the
        // backdrop.
        var origins = OriginPickText.Load(OriginPickText.PathFor(directory));
        var text = FrontEndText.Load(FrontEndText.PathFor(directory));
        // The splash and company screens draw over no backdrop; every other screen gets black and
        // the wash.
        if (screen is not ("fe-splash" or "fe-company"))
        {
            ui.Draw.Rect(new UiRect(0, 0, ui.Width, ui.Height), Theme.Rgba(0, 0, 0));
            FrontEndFlow.DrawWash(ui, true, 8f);
        }
        switch (screen)
        {
            case "fe-splash": FrontEndFlow.DrawSplash(ui, logo, 1f, 0f); break;
            case "fe-company": FrontEndFlow.DrawCompany(ui, f.Title, text.Company, 1f); break;
            case "fe-menu": menu.Draw(ui, f.Title, f.Body, f.Small, new GameMenuOffer(false, false, false, true, "Nova", false, true, "Nova", T("Live"))); break;
            case "fe-servers":
                // The status callback answers true for one address and null for all the others.
                FrontEndFlow.DrawServers(ui, f.Title, f.Body, f.Small, ServerList.For(null, "staging.game.example:7777", "space.game.example:7777"), "live", false,
                    a => a == "space.game.example:7777" ? true : null, T);
                break;
            case "fe-credits": FrontEndFlow.DrawCredits(ui, f.Title, f.Body, f.Small, text.Credits, 0f, T); break;
            case "fe-connecting": StartScreen.Draw(ui, logo, f.Body, f.Small, new StartScreenView(T("Connecting..."), null, false, false), T, true); break;
            case "fe-origin-live" when origins is not null:
                OriginPickPage.Draw(ui, f.Title, f.Body, f.Small, f.Heading, origins, OriginChoice.Parse("choose_origin sol"), T);
                break;
            case "fe-origin-open" when origins is not null:
                // The realm id is a new Guid on every run. The name is percent-escaped, so it
                // holds no spaces or colons inside the command.
                OriginPickPage.Draw(ui, f.Title, f.Body, f.Small, f.Heading, origins,
                    OriginChoice.Parse($"choose_origin sol,ai,organic realm={Guid.NewGuid():N}:organic:{Uri.EscapeDataString("The Brine Accord")}"), T);
                break;
            case "fe-profile" when origins is not null:
                // This needs at least three origins.
                OriginPickPage.DrawProfile(ui, f.Title, f.Body, f.Small, "Nova", "", origins.Origins[2],
                    new OriginPicked("organic", Guid.Empty, ""), T);
                break;
        }
    }

    /// <summary>The repository, found by walking up from the build output to where the files live.</summary>
    private static string RepoRoot()
    {
        // Walks up to the folder that holds So.slnx. If none is found, it falls back to the build
        // output itself.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "So.slnx"))) return dir.FullName;
        return AppContext.BaseDirectory;
    }

    /// <summary>The sample menu offer the captures are taken with.</summary>
    internal static readonly GameMenuOffer SampleOffer = new(
        true, true, true, true, "Nova", false, false, null, null);

    /// <summary>
    /// Each name here has its own case in FrontEnd.
    /// </summary>
    public static readonly string[] FrontEndScreens =
    [
        "fe-splash", "fe-company", "fe-menu", "fe-servers", "fe-credits", "fe-connecting", "fe-origin-live", "fe-origin-open", "fe-profile",
    ];
}
