using System.Runtime.InteropServices;
using SDL;
using So.UI;

namespace So.Client;

/// <summary>
/// Synthetic input for an agent - folded into the keyboard state (keys) and the frame's pointer
/// state, so the game reads what a hand would have done. A pressed key holds for a minimum number
/// of frames as well as for its requested time.
/// </summary>
internal static class AgentInput
{
    /// <summary>
    /// The minimum number of frames a held key continues through, whatever the requested hold -
    /// a hold that ended after the frame it began in would be read as no input at all.
    /// </summary>
    public const int MinFrames = 3;

    private static readonly Dictionary<int, HeldKey> Held = [];
    private static readonly Queue<(int scancode, SDL_Keymod mods)> Downs = [];
    private static readonly Queue<(float x, float y, bool down)> Pointer = [];
    private static readonly HashSet<int> Steering = [];
    private static unsafe SDLBool* _overlay;
    private static int _overlaySize;
    private static string _typed = "";

    public const int LShift = (int)SDL_Scancode.SDL_SCANCODE_LSHIFT;

    public static (float X, float Y, bool Down)? PointerNow { get; private set; }

    public static bool HoldingKeys => Held.Count > 0 || Steering.Count > 0;

    /// <summary>
    /// The directions now held for steering, replacing the previous set; scancodes outside
    /// 1..511 are ignored.
    /// </summary>
    public static void Steer(IEnumerable<int> scancodes)
    {
        Steering.Clear();
        foreach (var scancode in scancodes)
        {
            if (scancode is > 0 and < 512)
                Steering.Add(scancode);
        }
    }

    /// <summary>
    /// Hold <paramref name="scancode"/> for more than <see cref="MinFrames"/> frames and at least
    /// <paramref name="holdSeconds"/> of game time, with a queued down of its own.
    /// </summary>
    public static void Press(int scancode, double holdSeconds, double now, bool shift = false)
    {
        Downs.Enqueue(shift ? (scancode, SDL_Keymod.SDL_KMOD_LSHIFT) : (scancode, SDL_Keymod.SDL_KMOD_NONE));
        // Pressing a key that is already held replaces its entry, restarting both its frame count
        // and its time.
        Held[scancode] = new HeldKey { Until = now + Math.Max(0, holdSeconds) };
        // SHIFT is held too, for as long as the key beneath it.
        if (shift) Held[LShift] = new HeldKey { Until = now + Math.Max(0, holdSeconds) };
    }

    /// <summary>
    /// A pointer gesture at a spot over four frames: up, down, then up twice.
    /// </summary>
    public static void Click(float x, float y)
    {
        // One state is taken per BeginFrame, so the pointer is over the spot a frame before it
        // goes down.
        Pointer.Enqueue((x, y, false));
        Pointer.Enqueue((x, y, true));
        Pointer.Enqueue((x, y, false));
        Pointer.Enqueue((x, y, false));
    }

    /// <summary>Append text for the agent to type.</summary>
    public static void Type(string text) => _typed += text;

    /// <summary>Take what the agent typed, clearing it.</summary>
    public static string TakeTyped()
    {
        var t = _typed;
        _typed = "";
        return t;
    }

    /// <summary>
    /// The keyboard state with held and steering keys folded in - or <paramref name="state"/>
    /// unchanged when nothing is held. The overlay is a native buffer of its own, grown to fit.
    /// </summary>
    public static unsafe SDLBool* Overlay(SDLBool* state, int* count)
    {
        if (Held.Count == 0 && Steering.Count == 0) return state;
        // Sized to at least SDL_SCANCODE_COUNT so every scancode Steer accepts (up to 511) fits
        // even when SDL reports a shorter array. *count is raised to match.
        var size = Math.Max(*count, (int)SDL_Scancode.SDL_SCANCODE_COUNT);
        if (_overlaySize < size)
        {
            // The buffer only grows and is reused across frames. The old one is freed only when it
            // is replaced.
            if (_overlay != null) NativeMemory.Free(_overlay);
            _overlay = (SDLBool*)NativeMemory.AllocZeroed((nuint)(size * sizeof(SDLBool)));
            _overlaySize = size;
        }
        // The copied state covers only the first *count entries, so clearing first stops keys set
        // in an earlier frame from staying pressed past that range.
        new Span<SDLBool>(_overlay, size).Clear();
        new Span<SDLBool>(state, *count).CopyTo(new Span<SDLBool>(_overlay, size));
        foreach (var scancode in Held.Keys)
            if (scancode >= 0 && scancode < size) _overlay[scancode] = true;
        foreach (var scancode in Steering)
            if (scancode < size) _overlay[scancode] = true;
        *count = size;
        return _overlay;
    }

    /// <summary>
    /// Advance one frame: take the next pointer state and release keys held past both their
    /// frame minimum and their time.
    /// </summary>
    public static void BeginFrame(double now)
    {
        // Null when nothing is queued, meaning no synthetic pointer this frame.
        PointerNow = Pointer.TryDequeue(out var p) ? p : null;
        // Iterates over a copy because entries are removed during the loop, and removing while
        // enumerating the dictionary would throw.
        foreach (var (scancode, key) in Held.ToList())
        {
            // HeldKey is a class, so this increments the entry stored in the dictionary. A struct
            // would only change a copy.
            key.Frames++;
            // Frames counts BeginFrame calls since the press, so a key is released at the earliest
            // on the fourth one. A press with zero hold stays down for frames 1 to 3.
            if (key.Frames > MinFrames && now >= key.Until) Held.Remove(scancode);
        }
    }

    /// <summary>Release every held key and pending gesture, so none latches open.</summary>
    public static void Clear()
    {
        Held.Clear();
        Steering.Clear();
        Downs.Clear();
        Pointer.Clear();
        PointerNow = null;
        _typed = "";
    }

    /// <summary>The scancode for a key's own name. Null for an unknown name.</summary>
    public static int? Scancode(string name)
    {
        var n = name.Trim().ToLowerInvariant();
        if (n.Length == 1)
        {
            var c = n[0];
            // Letters map from 4, so 'c' gives 6. Digits 1-9 map from 30, and 0 follows 9 at 39.
            if (c is >= 'a' and <= 'z') return 4 + (c - 'a');
            if (c is >= '1' and <= '9') return 30 + (c - '1');
            if (c == '0') return 39;
        }
        // F1 to F12 give 58 to 69, so "F5" (lowered to "f5") gives 62. A bare "f" or "f13" falls
        // through.
        if ((n.Length == 2 || n.Length == 3) && n[0] == 'f' && int.TryParse(n[1..], out var f) && f is >= 1 and <= 12)
            return 58 + f - 1;
        return n switch
        {
            "enter" or "return" => (int)SDL_Scancode.SDL_SCANCODE_RETURN,
            "escape" or "esc" => (int)SDL_Scancode.SDL_SCANCODE_ESCAPE,
            "backspace" => (int)SDL_Scancode.SDL_SCANCODE_BACKSPACE,
            "tab" => (int)SDL_Scancode.SDL_SCANCODE_TAB,
            "space" or "spacebar" => (int)SDL_Scancode.SDL_SCANCODE_SPACE,
            "minus" or "-" => (int)SDL_Scancode.SDL_SCANCODE_MINUS,
            "equals" or "=" => (int)SDL_Scancode.SDL_SCANCODE_EQUALS,
            "[" => (int)SDL_Scancode.SDL_SCANCODE_LEFTBRACKET,
            "]" => (int)SDL_Scancode.SDL_SCANCODE_RIGHTBRACKET,
            ";" => (int)SDL_Scancode.SDL_SCANCODE_SEMICOLON,
            "'" => (int)SDL_Scancode.SDL_SCANCODE_APOSTROPHE,
            "grave" or "`" => (int)SDL_Scancode.SDL_SCANCODE_GRAVE,
            "comma" or "," => (int)SDL_Scancode.SDL_SCANCODE_COMMA,
            "period" or "." => (int)SDL_Scancode.SDL_SCANCODE_PERIOD,
            "slash" or "/" or "?" => (int)SDL_Scancode.SDL_SCANCODE_SLASH,
            "right" => (int)SDL_Scancode.SDL_SCANCODE_RIGHT,
            "left" => (int)SDL_Scancode.SDL_SCANCODE_LEFT,
            "down" => (int)SDL_Scancode.SDL_SCANCODE_DOWN,
            "up" => (int)SDL_Scancode.SDL_SCANCODE_UP,
            "pageup" => (int)SDL_Scancode.SDL_SCANCODE_PAGEUP,
            "pagedown" => (int)SDL_Scancode.SDL_SCANCODE_PAGEDOWN,
            "home" => (int)SDL_Scancode.SDL_SCANCODE_HOME,
            "end" => (int)SDL_Scancode.SDL_SCANCODE_END,
            "delete" => (int)SDL_Scancode.SDL_SCANCODE_DELETE,
            "shift" or "lshift" => LShift,
            "ctrl" or "lctrl" => (int)SDL_Scancode.SDL_SCANCODE_LCTRL,
            "alt" or "lalt" => (int)SDL_Scancode.SDL_SCANCODE_LALT,
            _ => null,
        };
    }

    /// <summary>
    /// The scancode and shift flag a key line names: an optional <c>shift+</c> prefix, then either
    /// an action name resolved against the player's bindings, or a raw key name (<c>w</c>,
    /// <c>F5</c>) as written. Null when neither names a key.
    /// </summary>
    public static (int Scancode, bool Shift)? Resolve(string key, KeyBindings keys)
    {
        var name = key.Trim();
        var shift = false;
        if (name.StartsWith("shift+", StringComparison.OrdinalIgnoreCase))
        {
            shift = true;
            name = name[6..];
        }
        // Enum.TryParse also accepts numeric text such as "5", so a bare number is kept out and
        // falls through to Scancode as a key name instead.
        if (Enum.TryParse<GameAction>(name.Replace("_", "").Replace(" ", ""),
                ignoreCase: true, out var action) && !int.TryParse(name, out _))
        {
            // Primary, else secondary when the primary reads back as nothing.
            var bound = keys.Primary(action);
            // Only 1..4095 counts as a bound key. Zero or negative reads as unbound.
            if (bound > 0 && bound < 4096) return (bound, shift);
            bound = keys.Secondary(action);
            return bound > 0 && bound < 4096 ? (bound, shift) : null;
        }
        return Scancode(name) is { } scancode ? (scancode, shift) : null;
    }

    private sealed class HeldKey
    {
        public int Frames;
        public double Until;
    }
}
