using So.UI;

namespace So.Client;

// The game's first screen. Nothing else -- no lobby chrome, no worlds,
// no login form -- because at this point the user has no login to type,
// so drawing one was a form that could never be submitted. The studio
// name is the studio; the house name is a line; everything else is what
// the game is doing and, when it has stopped, why.
internal sealed record StartScreenView(string Status, string? Error = null,
                                       bool CanRetry = false, bool CanSignIn = false);

internal static class StartScreen
{
    // Centered, vertically at just over a third -- the logo block sits
    // above the true middle the way a title screen's does. Returns the
    // action taken this frame, if any.
    public static StartScreenAction Draw(UiContext ui, UiFont logo, UiFont body,
                                         UiFont small, StartScreenView v, Func<string, string>? tr = null,
                                         bool overBackdrop = false)
    {
        // Only Error goes through the translator; Status is drawn as given.
        var T = tr ?? Loc.Translator;
        float s = ui.Scale;
        // Over a backdrop the fill has alpha 170 so the scene shows through; otherwise it is
        // opaque.
        ui.Draw.Rect(new UiRect(0, 0, ui.Width, ui.Height),
            Theme.Rgba(2, 4, 9, (byte)(overBackdrop ? 170 : 255)));
        float y = MathF.Round(ui.Height * 0.36f);
        string studio = "GARSALIO";
        ui.Draw.Text(logo, MathF.Round((ui.Width - logo.Measure(studio)) / 2f),
                     y, studio, Theme.Text);
        y += logo.LineHeight + 12f * s;
        float rw = 160f * s;
        ui.Draw.Rect(new UiRect(MathF.Round((ui.Width - rw) / 2f), y, rw,
                                MathF.Max(1f, 2f * s)), Theme.Accent);
        y += 28f * s;
        ui.Label(body, MathF.Round((ui.Width - body.Measure(v.Status)) / 2f), y,
                 v.Status, Theme.Text);
        y += body.LineHeight + 10f * s;
        if (!string.IsNullOrEmpty(v.Error))
        {
            // Wrap width is the smaller of 560 and the window less 64, both scaled: at scale 1 on
            // a 600-wide window, 536.
            foreach (string line in small.Wrap(T(v.Error!), MathF.Min(560f * s, ui.Width - 64f * s)))
            {
                ui.Label(small, MathF.Round((ui.Width - small.Measure(line)) / 2f), y,
                         line, Theme.Rgba(255, 140, 120));
                y += small.LineHeight;
            }
            y += 10f * s;
        }
        var act = StartScreenAction.None;
        // Without retry or sign-in no buttons are drawn and the result is None.
        if (!v.CanRetry && !v.CanSignIn) return act;
        y += 14f * s;
        // Sign-in takes the primary slot when both flags are set.
        string primary = v.CanSignIn ? T("Sign in with GarsaLio") : T("Try again");
        string quit = T("Quit");
        float h = 42f * s;
        float primW = body.Measure(primary) + 48f * s;
        float quitW = body.Measure(quit) + 48f * s;
        float gap = 12f * s;
        // Centres the primary, the gap and Quit as one group.
        float x0 = MathF.Round((ui.Width - primW - gap - quitW) / 2f);
        // The primary action is filled; Quit stays the outlined alternative.
        if (ui.Button(v.CanSignIn ? "start.signin" : "start.retry", new UiRect(x0, y, primW, h), primary,
                body, 6f * s, edge: Theme.Accent))
            act = v.CanSignIn ? StartScreenAction.SignIn : StartScreenAction.Retry;
        // Checked last, so Quit wins if both buttons report a press.
        if (ui.Button("start.quit", new UiRect(x0 + primW + gap, y, quitW, h), quit, body, 6f * s))
            act = StartScreenAction.Quit;
        return act;
    }
}
