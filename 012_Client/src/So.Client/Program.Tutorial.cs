using SDL;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Tutorial;
using So.Contracts;
using So.UI;

namespace So.Client;

// The escape for the player: offered to a new character at the start, played in the
// tutorial, skipped, and recorded either way.
public static partial class Program
{
    /// <summary>The escape's opening screen when it is to be offered: to a new character, by the
    /// account's tutorial progress as the server sent it and this machine's saved progress. Null when not.</summary>
    internal static EscapeStory.Offer? EscapeOffer(string origin, TutorialProgress? account)
    {
        // With no progress from the server nothing is offered, even when this machine has its own
        // saved progress.
        if (account is null)
            return null;
        // Read on every call, so a record made earlier in this run counts at once.
        var (completed, dismissed) = TutorialScreen.LocalProgress();
        // The spread copies the local completions into the collection the check takes.
        return EscapeStory.ShouldOffer(origin, account.CharacterId, account.Completed, account.TourAnswered, [.. completed], dismissed)
            ? EscapeStory.OfferOf(origin) : null;
    }

    /// <summary>What a played or skipped escape records, on this machine and on the account: the
    /// character's scenario and what its <see cref="EscapeStory.Completion"/> writes. The update's command id.</summary>
    internal static Guid RecordEscape(GameClient online, TutorialProgress? account, bool skipped)
    {
        // Missing server progress counts as empty, so a skip or a play is still recorded; the
        // character id is then the default one.
        account ??= new TutorialProgress();
        // The scenario is chosen from the origin and the character, and Completion turns it and
        // the skip flag into the entries to record.
        var done = EscapeStory.Completion(EscapeStory.Pick(online.Origin, account.CharacterId).Id, skipped);
        // The record on this machine is written before the account update is sent; the tour answer
        // passes through unchanged.
        TutorialScreen.MergeAccountProgress(done, account.TourAnswered);
        // The account's completions plus the new entries go up in one update.
        return online.UpdateTutorial(account.Completed.Concat(done), account.TourAnswered);
    }

    /// <summary>The escape's opening screen over the game: its title, its text, and the play and skip
    /// choices. True when Play is picked, false for Skip, null while it waits.</summary>
    internal static bool? DrawEscapeOffer(UiContext ui, (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) fonts, EscapeStory.Offer offer)
    {
        // The panel is at most 520 scaled pixels wide and shrinks to keep a 16-pixel margin each
        // side: at scale 1 in a 400-wide window, w is 368.
        float s = ui.Scale, pad = 18f * s, w = MathF.Min(520f * s, ui.Width - 32f * s), buttonH = 36f * s;
        var lines = fonts.Text.Wrap(Loc.T(offer.Text), w - 2f * pad);
        // Must add up the same pieces drawn below (title, gap, wrapped lines, gap, buttons) or the
        // buttons overlap the text.
        float h = 2f * pad + fonts.Bold.LineHeight + 4f * s + lines.Count * fonts.Text.LineHeight + 14f * s + buttonH;
        var rect = new UiRect((ui.Width - w) / 2f, ui.Height * 0.3f, w, h);
        ui.Panel(rect, 8f * s, null);
        ui.Label(fonts.Bold, rect.X + pad, rect.Y + pad, Loc.T(offer.Title), Theme.Accent);
        float y = rect.Y + pad + fonts.Bold.LineHeight + 4f * s;
        foreach (var line in lines)
        {
            ui.Label(fonts.Text, rect.X + pad, y, line, Theme.Text);
            y += fonts.Text.LineHeight;
        }
        // The two buttons split the inner width around a 10-pixel gap: at scale 1 and w 520, each
        // is (520 - 36 - 10) / 2 = 237.
        float buttonW = (w - 2f * pad - 10f * s) / 2f, buttonY = rect.Bottom - pad - buttonH;
        // Skip is tested first, so if both buttons report a press in the same frame, Skip wins.
        if (ui.Button("escape.skip", new UiRect(rect.X + pad, buttonY, buttonW, buttonH), Loc.T(offer.Skip), fonts.Small, 4f * s, true, null))
            return false;
        if (ui.Button("escape.play", new UiRect(rect.Right - pad - buttonW, buttonY, buttonW, buttonH), Loc.T(offer.Play), fonts.Small, 4f * s, true, Theme.Accent))
            return true;
        return null;
    }

    /// <summary>The escape played: the tutorial in the player's mode in the game's window (its lesson
    /// menu, its saved progress), then recorded as played.</summary>
    private static unsafe void PlayEscape(SDL_Window* window, Renderer renderer, UiRenderer uiRenderer, Hud hud,
        (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) fonts, float uiScale, Art art, string baseDir, GameClient online)
    {
        TutorialScreen.Run(window, renderer, uiRenderer, hud, fonts.Bold, fonts.Text, fonts.Small, uiScale, art.Starter, art.Scene,
            Path.Combine(baseDir, "assets", "tutorial", "lessons"), null, fit => ShipModel.For(art.Fits.For(fit)));
        // Records against the progress the client holds after the tutorial closes; the command id
        // is not used here.
        RecordEscape(online, online.Tutorial, skipped: false);
    }
}
