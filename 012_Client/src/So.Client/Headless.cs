using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using SDL;
using So.Sim;

namespace So.Client;

/// <summary>Headless mode. Keeps the game running while nobody is looking at it. Test,
/// bench, screenshot and gallery modes render offscreen and quit without presenting.
/// Every mode that already knows how to run unseen works through this one place,
/// rather than each mode growing a flag of its own.
///
/// Headless is <b>additive</b> to the mode in hand, and <see cref="Wanted"/> is the whole test.</summary>
public static class Headless
{
    /// <summary>The launch modes that quit before ever presenting to a window, kept in one
    /// place so "an unattended launch" means one thing.</summary>
    private static readonly string[] Modes =
    [
        "--hidden", "--screenshot-test", "--bench", "--bench-ships", "--ui-gallery", "--handedness-test",
        "--dock-test", "--postcard-test", "--mining-test",
        "--ship-gallery",
        "--station-gallery",
        "--starter-gallery",
        "--scenery-test", "--env-test",
        "--detail-test",
        "--render3d-test",
        "--tutorial-shots",
        "--update-check-test",
        "--patch-test",
        "--asteroid-gallery",
        "--skin-preview",
        "--make-skin",
        "--sky-gallery",
        "--sky-features-gallery",
        "--sky-features-bench",
        "--nebula-gallery", "--nebula-bench",
        "--planet-variants-gallery",
        "--people-worlds-gallery",
        "--rock-gallery",
        "--carrier-gallery",
        "--charts-proof",
        "--lanes-proof",
        "--fleet-gallery",
        "--module-gallery",
        "--tier-gallery",
        "--marking-gallery",
        "--looks-gallery",
    ];

    /// <summary>True only for the unattended launches.</summary>
    public static bool Wanted(string[] args) => Modes.Any(m => System.Array.IndexOf(args, m) >= 0);

    /// <summary>Going dark for the rest of the launch.</summary>
    public static void Enable() => Active = true;

    /// <summary>
    /// Set only by Enable and never cleared here, so once dark a launch stays dark. Wanted does not
    /// set it; the caller decides whether to call Enable.
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>The parked coordinate reported for a muted mouse: far off-window rather than
    /// in a corner.</summary>
    public const float OffWindow = -100000f;

    /// <summary>Flags added only while dark: HIDDEN, UTILITY, and NOT_FOCUSABLE so a window that was
    /// requested visible still never takes focus from the player's desktop.</summary>
    public static SDL_WindowFlags WindowFlags => Active
        ? SDL_WindowFlags.SDL_WINDOW_HIDDEN | SDL_WindowFlags.SDL_WINDOW_NOT_FOCUSABLE | SDL_WindowFlags.SDL_WINDOW_UTILITY
        : 0;

    /// <summary>Takes no keys. All-zero gives the same answers SDL's keyboard state gives with
    /// nothing down, so nothing downstream has to know the difference.</summary>
    ///
    /// <remarks>Allocated ONCE and never freed and never written, so every launch's <see cref="KeyboardState"/> returns the same block;
    /// NativeMemory rather than a stackalloc, which C# never promised to live as long as the call
    /// that made it.</remarks>
    private static readonly unsafe SDLBool* NoKeys =
        (SDLBool*)System.Runtime.InteropServices.NativeMemory.AllocZeroed(1024);

    /// <summary>The keyboard, with the agent's script laid over it. SDL's own block, except
    /// dark, where nothing real is down at all; every key then arrives through
    /// <see cref="AgentInput"/>.</summary>
    public static unsafe SDLBool* KeyboardState(int* count)
    {
        // Both paths end in the same Overlay call, so the agent's scripted keys reach the game
        // whether dark or not.
        SDLBool* keys;
        // The live path leaves count as SDL reports it for its own block.
        if (!Active) keys = SDL3.SDL_GetKeyboardState(count);
        else { *count = 1024; keys = NoKeys; }
        // Overlay's result is returned rather than keys, so callers see the agent's script laid
        // over whichever block was chosen.
        return AgentInput.Overlay(keys, count);
    }

    /// <summary>The one mouse read the engine makes. The agent's pointer (and its held button)
    /// wins when there is one. Otherwise the real mouse is read, unless dark or muted: then no
    /// buttons are down, and the position is the origin when dark or <see cref="OffWindow"/>
    /// when only muted.</summary>
    public static unsafe SDL_MouseButtonFlags MouseState(float* x, float* y)
    {
        // The agent's pointer is checked before Active and MouseMuted, so a scripted pointer works
        // even while dark or muted.
        if (AgentInput.PointerNow is { } pointer)
        {
            // A null x or y means the caller skips that axis, the same as with SDL_GetMouseState.
            if (x != null) *x = pointer.Item1;
            if (y != null) *y = pointer.Item2;
            // Item3 is the held button; only the left button is ever reported for the agent.
            return pointer.Item3 ? SDL_MouseButtonFlags.SDL_BUTTON_LMASK : 0;
        }
        // Only this path reads the real mouse.
        if (!Active && !MouseMuted) return SDL3.SDL_GetMouseState(x, y);
        // Dark parks the pointer at (0, 0); muted but not dark parks it at (-100000, -100000),
        // outside any window, so nothing under the pointer reads as hovered.
        var parked = Active ? 0f : OffWindow;
        if (x != null) *x = parked;
        if (y != null) *y = parked;
        return 0;
    }

    /// <summary>The input event types a dark launch holds back: keyboard and text while dark,
    /// and mouse events while dark or muted.</summary>
    public static bool IsInput(SDL_EventType type) =>
        Active && type is SDL_EventType.SDL_EVENT_KEY_DOWN or SDL_EventType.SDL_EVENT_KEY_UP
            or SDL_EventType.SDL_EVENT_TEXT_INPUT or SDL_EventType.SDL_EVENT_TEXT_EDITING
        || IsMouse(type) && (Active || MouseMuted);

    // Motion, buttons and wheel.
    private static bool IsMouse(SDL_EventType type) => type is
        SDL_EventType.SDL_EVENT_MOUSE_MOTION
        or SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN or SDL_EventType.SDL_EVENT_MOUSE_BUTTON_UP
        or SDL_EventType.SDL_EVENT_MOUSE_WHEEL;

    /// <summary>Mutes the real mouse without going dark.</summary>
    public static bool MouseMuted { get; set; }

    /// <summary>Starts text input, except while dark.</summary>
    public static unsafe void StartTextInput(SDL_Window* window)
    {
        // While dark, text input is never started, so no text events are asked for; IsInput would
        // hold them back anyway.
        if (!Active) SDL3.SDL_StartTextInput(window);
    }
}
