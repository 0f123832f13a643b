using static SDL.SDL3;
using SDL;

namespace So.Client;

/// <summary>
/// Keeping the game window out of the foreground while it is the bot driving.
///
/// The bot presses keys and warps the mouse, and the input layer routes both
/// through the keyboard focus (Sdl.cs), so the window itself must be
/// unfocusable: below every other window, never the target of a click-through
/// and never promoted by SDL's focus-follows-mouse or its auto-raise.
///
/// All of the switches below are read when SDL_CreateWindow runs (SDL calls
/// the focus_click_behavior hook there) except the last two, so the
/// attributes are requested at creation beside every other window flag and
/// the hints are set immediately before the call.
/// </summary>
internal static class WindowFocus
{
    /// <summary>
    /// The player's flag for running while they are signed off.
    /// </summary>
    public const string NoFocusOption = "--no-focus";

    /// <summary>
    /// Whether the window must not take the foreground: a bot process of any
    /// kind, or the player asked for it on the command line (the release
    /// build has no bot mode).
    /// </summary>
    public static bool Wanted(string[] args, bool bot) =>
        bot || args.Contains(NoFocusOption, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The window-creation flags for the top level window.
    ///
    /// SDL_WINDOW_NOT_FOCUSABLE sets SDL's FOCUS_CLICK_SKIP for the window and
    /// that alone is what keeps it out of the foreground chain before it has
    /// ever had focus: it makes the window neither a focus candidate (host
    /// activation skips it) nor an activation target (SDL_RaiseWindow bails),
    /// and FOCUS_CLICK_HIT_TEST then swallows the click that would have
    /// followed the mouse onto it.
    /// </summary>
    public static SDL_WindowFlags CreateFlags(
        bool windowed, bool showLater, SDL_WindowFlags headless, bool noFocus) =>
        (SDL_WindowFlags)((windowed ? SDL_WINDOW_BORDERLESS : SDL_WINDOW_RESIZABLE)
        | (ulong)headless
        | (showLater ? SDL_WINDOW_HIDDEN : 0)
        | (noFocus ? SDL_WINDOW_NOT_FOCUSABLE : 0));

    /// <summary>
    /// Whether SDL_WINDOW_RAISED would win the window its own keyboard: SDL's
    /// WINDOW_INPUT_FOCUS rule is "FULLSCREEN, or not NOT_FOCUSABLE and RAISED
    /// or MOUSE_GRABBED", so a windowed client that wants typed text (the
    /// client is meant to be playable in a window) must show without
    /// SDL_WINDOW_RAISED on a normal start.
    /// </summary>
    public static bool RaisesOnShow(bool noFocus) => !noFocus;

    /// <summary>
    /// Hints behind the victim-typing guarantee, for the run that keeps the
    /// window out of the foreground.
    ///
    /// NOT_FOCUSABLE alone does not fully close it: Win32 GainFocus reroutes
    /// keyboard to a "forward after activation" target even when the
    /// activating window is NOT_FOCUSABLE (Window_Win32.c keeps s_ForwardMouse
    /// in that case), and the forward is the window the click-through click
    /// landed on, so a bot click on the desktop can still type into another
    /// window on this Windows build. The hints shut the remaining doors:
    ///
    ///   ACTIVATE_WHEN_SHOWN / ACTIVATE_WHEN_RAISED - show, raise and
    ///       programmatic activate become no-ops, so a show or raise cannot
    ///       take the desktop's keyboard.
    ///   MOUSE_AUTO_CAPTURE 0 - no captured window, so every move and click
    ///       reports to the top window under the cursor instead of being
    ///       redirected folder to folder.
    ///   MOUSE_FOCUS_CLICKTHROUGH 0 - the click that lands on the window
    ///       promotes it (when it were focusable) rather than forwarding its
    ///       event, the precondition for the forwarded-focus reroute; it also
    ///       kills MouseButtonPress-Forward outright.
    ///   VIDEO_MINIMIZE_ON_FOCUS_LOSS 0 - the window is unmapped from a
    ///       HIDDEN show while the caption is still disabled (SuppressExtPaint
    ///       in Window_Win32.c), so a loss-of-focus minimise there would
    ///       restore the caption.
    ///
    /// A visible window's own flag ORs are final (UpdateFlags is RAISED-bound
    /// and computes its target before hints are read), leaving only the
    /// HIDDEN caption-restore path unclosed, hence HideCaptionSkip in
    /// BotProcess.
    /// </summary>
    public static IReadOnlyList<(string Hint, string Value)> Hints(bool noFocus) =>
        noFocus ?
        [
            ("SDL_WINDOW_ACTIVATE_WHEN_SHOWN", "0"),
            ("SDL_WINDOW_ACTIVATE_WHEN_RAISED", "0"),
            ("SDL_MOUSE_AUTO_CAPTURE", "0"),
            ("SDL_MOUSE_FOCUS_CLICKTHROUGH", "0"),
            ("SDL_VIDEO_MINIMIZE_ON_FOCUS_LOSS", "0"),
        ] : [];

    /// <summary>
    /// Whether an aiming/clicking mouse must stay off the game: bot mode with
    /// an account signed in and playing.
    ///
    /// This is the complement of the bot's input gate (Sdl.cs GatesGameInput).
    /// The window no longer takes the foreground in bot mode, so the bot's
    /// synthetic warps and clicks land on the window under the cursor, and
    /// ConfineMouseToWindow pins the player's real mouse inside the play area
    /// with per-frame pixel-precision clipping (ApplyMouseConfinement), which
    /// fires on every synthetic move too. Together they make the player's
    /// mouse useless for the whole account session, and a mid-session crash
    /// can leave the grab behind: the bot window survives its game
    /// (KeepWindowAfterExit), its dead pid reads as not running so no pass
    /// holds the mouse muted, and the still-grabbed mouse would offer the
    /// player's clicks to a frozen window.
    ///
    /// A muted mouse must be joined by a muted mouse button: clicks land on
    /// the window under the cursor (the hidden-but-covered play window), so a
    /// real press over it would deliver a click the player never made.
    /// </summary>
    public static bool MutesMouse(bool bot, bool botActive, bool signedIn) =>
        bot && botActive && signedIn;

    /// <summary>
    /// Applies the hints then shows, in the order the switches demand: the
    /// activation hints before SDL_ShowWindow so a show cannot activate this
    /// window ahead of the caller's choice, and SDL_SetWindowFocusable only
    /// after, because on Windows 10+ toggling it while the window is visible
    /// shows and raises it (SDL_SetWindowAlwaysOnTop 1 in SetWindowFocusable)
    /// even on an identical value. A hidden window also latches it into
    /// SDL_HINT_WINDOW_NOT_FOCUSABLE_BUTTON, read only on the next show.
    /// </summary>
    public static void BeforeCreate(IFocusCalls calls, bool noFocus)
    {
        // Hints(noFocus) is empty on a normal start, so no SDL hint is touched at all unless the
        // window is kept out of the foreground.
        foreach (var (hint, value) in Hints(noFocus)) calls.SetHint(hint, value);
    }

    /// <summary>
    /// Show always runs first. The follow-up is exactly one of Raise or SetFocusable(false), never
    /// both and never neither.
    /// </summary>
    public static void Show(IFocusCalls calls, bool noFocus)
    {
        calls.Show();
        // A normal start raises so the window can win its own keyboard. A no-focus run never
        // raises, and instead states focusable false again once the window is shown, matching the
        // NOT_FOCUSABLE creation flag when both are given the same noFocus.
        if (RaisesOnShow(noFocus)) calls.Raise();
        else calls.SetFocusable(false);
    }

    /// <summary>
    /// The SDL calls the choice is made through, so the order can be tested
    /// without a window.
    /// </summary>
    public interface IFocusCalls
    {
        /// <summary>
        /// Each member maps to one SDL call, so a recording implementation sees the exact call
        /// order that Show and BeforeCreate produce.
        /// </summary>
        void SetHint(string hint, string value);
        void Show();
        void Raise();
        void SetFocusable(bool focusable);
    }

    /// <summary>
    /// The calls against the one SDL window. Hints only take effect when set
    /// before the window is created, hence creation calls this at its top;
    /// the choice's calls run after creation and are no-ops for hints.
    /// </summary>
    public sealed unsafe class Sdl(SDL_Window* window) : IFocusCalls
    {
        /// <summary>
        /// SDL_SetHint takes UTF-8 strings, hence the conversion of both name and value.
        /// </summary>
        public void SetHint(string hint, string value) =>
            SDL_SetHint((Utf8String)hint, (Utf8String)value);
        /// <summary>
        /// These calls act on the window given at construction; the window must outlive this
        /// object.
        /// </summary>
        public void Show() => SDL_ShowWindow(window);
        public void Raise() => SDL_RaiseWindow(window);
        public void SetFocusable(bool focusable) =>
            SDL_SetWindowFocusable(window, focusable);
    }

    /// <summary>
    /// The hints against no window at all, for the create call itself: SDL
    /// reads the hint table while building the win32 class (hit-test
    /// registration, s_ClickActivate, DPI) and they are one-shot afterwards.
    /// </summary>
    public sealed class HintsOnly : IFocusCalls
    {
        /// <summary>
        /// Same hint call as Sdl, but usable before any window exists, which is what BeforeCreate
        /// needs.
        /// </summary>
        public void SetHint(string hint, string value) =>
            SDL_SetHint((Utf8String)hint, (Utf8String)value);
        /// <summary>
        /// The window calls do nothing here; BeforeCreate only ever calls SetHint, so nothing is
        /// lost.
        /// </summary>
        public void Show() { }
        public void Raise() { }
        public void SetFocusable(bool focusable) { }
    }
}
