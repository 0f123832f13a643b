using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace So.UI;

/// <summary>
/// The input remap (§7): which keyboard or mouse key drives each
/// <see cref="GameAction"/>, and which of the hold-actions are latched one-shot toggles.
/// Bindings hold SDL scancodes — layout-physical, the stable identity for a hardware key —
/// and the mouse buttons above 4096. The process-wide instance is <see cref="Current"/>.
/// </summary>
public sealed class KeyBindings
{
    /// <summary>No key — clears a binding.</summary>
    public const int None = 0;

    /// <summary>Esc, which opens the Settings menu. Fixed (§12.6): it must do that, reliably.</summary>
    public const int Esc = 41;

    // ----- the pointer codes (§7.1): above the keyboard scancodes, so a binding reads uniformly.
    public const int MouseBase = 0x1000;
    /// <summary>
    /// Bindable accepts only MouseMiddle through MouseX2. MouseBase and MouseBase + 1 can never be
    /// bound.
    /// </summary>
    public const int MouseMiddle = MouseBase + 2;
    public const int MouseRight = MouseBase + 3;
    public const int MouseX1 = MouseBase + 4;
    public const int MouseX2 = MouseBase + 5;

    /// <summary>The hold-actions a toggle is allowed to change (§7.3).</summary>
    public static bool CanToggle(GameAction a) =>
        a is GameAction.Thrust or GameAction.Brake or GameAction.Afterburner
            or GameAction.Fire or GameAction.Mine;

    /// <summary>How many actions there are — the size of the per-action lookup.</summary>
    public static int Count { get; } = Enum.GetValues<GameAction>().Length;

    public static IReadOnlyList<GameAction> All { get; } = Enum.GetValues<GameAction>();

    /// <summary>
    /// These are indexed by (int)action, so GameAction's values must run from 0 to Count-1 without
    /// gaps.
    /// </summary>
    private readonly int[] _primary = new int[Count];
    private readonly int[] _secondary = new int[Count];
    private readonly bool[] _toggle = new bool[Count];

    /// <summary>
    /// A new instance starts with the defaults, not with every slot empty.
    /// </summary>
    public KeyBindings() => ResetAll();

    public int Primary(GameAction a) => _primary[(int)a];
    public int Secondary(GameAction a) => _secondary[(int)a];
    public bool Toggle(GameAction a) => _toggle[(int)a];

    /// <summary>Is this physical key / button bound to the action — either slot?</summary>
    public bool Is(GameAction a, int code) =>
        code != None && (_primary[(int)a] == code || _secondary[(int)a] == code);

    /// <summary>
    /// Sets a primary or secondary slot. Returns false when the key may not be bound at all — a
    /// key with a job that cannot move (below), or nothing.
    /// </summary>
    public bool Set(GameAction a, int code, bool secondary = false)
    {
        // None always passes, because it clears the slot. Esc, codes 1 to 3, codes of 232 and
        // above, and pointer codes outside MouseMiddle..MouseX2 are refused, and the slot is left
        // unchanged.
        if (!Bindable(code) && code != None) return false;
        (secondary ? _secondary : _primary)[(int)a] = code;
        return true;
    }

    /// <summary>
    /// Whether a key may be given to an action at all. Esc is special (§12.6): it opens the
    /// Settings menu, which is where a remap is reverted. The middle, right and side mouse
    /// buttons and any ordinary key are bindable (§7.1).
    /// </summary>
    public static bool Bindable(int code) =>
        code != Esc && (code is > 3 and < 232 or >= MouseMiddle and <= MouseX2);

    /// <summary>Makes a hold a latched one-shot, or releases the latch.</summary>
    public void SetToggle(GameAction a, bool on)
    {
        // Turning the latch on for an action that CanToggle refuses stores false, so only the five
        // hold-actions ever latch.
        _toggle[(int)a] = on && CanToggle(a);
        // The thrust latch and double-tap thrust are exclusive: turning one on turns the other
        // off.
        if (a == GameAction.Thrust && on) DoubleTapThrust = false;
    }

    /// <summary>Double-tap thrust (<see cref="GameAction.Thrust"/>). Exclusive with its latch.</summary>
    public bool DoubleTapThrust { get; private set; }

    public void SetDoubleTapThrust(bool on)
    {
        DoubleTapThrust = on;
        // Turning this off leaves the latch alone, and turning it on clears it.
        if (on) _toggle[(int)GameAction.Thrust] = false;
    }

    /// <summary>Restores the defaults and switches every latch off.</summary>
    public void ResetAll()
    {
        // Every action is reset, including those whose default is (None, None).
        foreach (GameAction a in All)
        {
            var (p, s) = Default(a);
            _primary[(int)a] = p;
            _secondary[(int)a] = s;
            _toggle[(int)a] = false;
        }
        // DoubleTapThrust is cleared too, because it is not held in the per-action arrays.
        DoubleTapThrust = false;
    }

    /// <summary>The defaults (§7.1). SDL scancodes.</summary>
    public static (int Primary, int Secondary) Default(GameAction a) => a switch
    {
        GameAction.Thrust => (26, 82),           // W, Up
        GameAction.TurnLeft => (4, 80),          // A, Left
        GameAction.TurnRight => (7, 79),         // D, Right
        GameAction.Brake => (22, 81),            // S, Down            — turn and burn
        GameAction.Afterburner => (225, 0),      // LeftShift
        GameAction.Fire => (44, 0),              // Space
        GameAction.Interact => (8, 0),           // E                  — dock, land or interact with a friendly target
        GameAction.Mine => (MouseRight, 0),      // Right mouse
        GameAction.AutoMine => (27, 0),          // X                  — aim, target, mine (§2.8c)
        GameAction.NextTarget => (43, 0),        // Tab

        var g when (int)g is >= (int)GameAction.Slot1 and <= (int)GameAction.Slot1 + 7
            => (30 + ((int)g - (int)GameAction.Slot1), 0),   // 1-8

        GameAction.FreeLook => (20, 0),          // Q
        GameAction.GalaxyMap => (16, 0),         // M
        GameAction.SectorMap => (17, 0),         // N
        GameAction.Politics => (19, 0),          // P
        GameAction.Jump => (13, 0),              // J
        GameAction.LaunchCraft => (5, 0),        // B
        GameAction.RecallCraft => (25, 0),       // V
        GameAction.Collect => (28, 0),           // Y
        GameAction.Skills => (14, 0),            // K
        GameAction.You => (6, 0),                // C
        GameAction.Fleet => (59, 0),             // F2 — the Hangar: craft (§2.8)
        GameAction.Territory => (60, 0),         // F3 — holdings and peoples (§2.6)
        GameAction.Broker => (61, 0),            // F4 — financial advice (§2.5)
        GameAction.Assistant => (56, 0),         // /
        GameAction.EscortFollow => (62, 0),      // F5
        GameAction.EscortAttack => (63, 0),      // F6  — to the selected target
        GameAction.EscortHold => (64, 0),        // F7
        GameAction.EscortCollect => (66, 0),     // F9
        GameAction.BugReport => (65, 0),         // F8
        GameAction.Settings => (67, 0),          // F10
        GameAction.Admin => (68, 0),             // F11
        GameAction.Approach => (12, 0),          // I
        GameAction.MatchSpeed => (24, 0),        // U
        GameAction.Orbit => (18, 0),             // O
        GameAction.KeepAtRange => (15, 0),       // L
        GameAction.Pursuit => (23, 0),           // T
        GameAction.PowerBias => (29, 0),         // Z — cycles the power bias
        GameAction.BiasWeapons => (38, 0),       // 9 — power to weapons
        GameAction.BiasShields => (39, 0),       // 0 — power to shields
        GameAction.BiasEngines => (45, 0),       // - — power to engines
        GameAction.HoldPosition => (11, 0),      // H
        GameAction.Screen => (10, 0),            // G
        GameAction.RecoveryCircle => (21, 0),    // R
        GameAction.Missions => (58, 0),          // F1 — journal
        GameAction.Crew => (55, 0),              // . — Hangar: crew

        GameAction.Surge => (226, 0),          // Left Alt
        GameAction.RadarZoomIn => (75, 0),           // Page Up
        GameAction.RadarZoomOut => (78, 0),          // Page Down
        GameAction.Tackle => (51, 0),                // ;

        // Orbit the camera (§5.7) — hold, and drag.
        GameAction.OrbitCamera => (MouseMiddle, 0),
        GameAction.OrbitReset => (74, 0),            // Home, snapping back behind the ship

        GameAction.Light => (9, 0),                  // F — the ship's own light, aimed with the mouse
        GameAction.LightDrone => (48, 0),            // ]

        _ => (None, None),
    };

    /// <summary>
    /// Every place one physical key is bound to more than one action (§7.1). Each entry is
    /// the key and the actions that use it, ordered by key.
    /// </summary>
    public IReadOnlyList<(int Code, GameAction[] Actions)> Conflicts()
    {
        var used = new Dictionary<int, List<GameAction>>();
        foreach (GameAction a in All)
            foreach (int code in new[] { _primary[(int)a], _secondary[(int)a] })
            {
                if (code == None) continue;
                if (!used.TryGetValue(code, out var list)) used[code] = list = new List<GameAction>();
                // The Contains check stops an action that has one key in both slots from counting
                // as a conflict with itself.
                if (!list.Contains(a)) list.Add(a);
            }
        // A key is a conflict only when two or more distinct actions use it. Actions within an
        // entry follow the order of All.
        return used.Where(kv => kv.Value.Count > 1)
            .OrderBy(kv => kv.Key)
            .Select(kv => (kv.Key, kv.Value.ToArray()))
            .ToList();
    }

    /// <summary>
    /// This rebuilds the whole conflict list on every call.
    /// </summary>
    public bool InConflict(GameAction a) => Conflicts().Any(c => c.Actions.Contains(a));

    // =================================================================================
    // The action names (canonical English)
    // =================================================================================

    public static string ActionName(GameAction a) => a switch
    {
        GameAction.Thrust => "Thrust",
        GameAction.TurnLeft => "Turn left",
        GameAction.TurnRight => "Turn right",
        GameAction.Brake => "Brake (turn and burn)",
        GameAction.Afterburner => "Afterburner",
        GameAction.Fire => "Fire weapons",
        GameAction.Interact => "Dock, land or interact",
        GameAction.Mine => "Mine",
        GameAction.AutoMine => "Auto-mine",
        GameAction.NextTarget => "Next target",
        var g when (int)g is >= (int)GameAction.Slot1 and <= (int)GameAction.Slot1 + 7
            => $"Slot {(int)g - (int)GameAction.Slot1 + 1}",
        GameAction.FreeLook => "Free look",
        GameAction.GalaxyMap => "Galaxy map",
        GameAction.SectorMap => "Sector overview",
        GameAction.Politics => "Galaxy politics overlay",
        GameAction.Jump => "Jump",
        GameAction.LaunchCraft => "Launch craft",
        GameAction.RecallCraft => "Recall craft",
        GameAction.Collect => "Collect or salvage",
        GameAction.Skills => "Skills",
        GameAction.You => "You screen",
        GameAction.Fleet => "Hangar",
        GameAction.Territory => "Holdings and peoples",
        GameAction.Broker => "Broker",
        GameAction.Assistant => "Assistant",
        GameAction.EscortFollow => "Escorts: follow",
        GameAction.EscortAttack => "Escorts: attack my target",
        GameAction.EscortHold => "Escorts: hold",
        GameAction.EscortCollect => "Escorts: collect",
        GameAction.BugReport => "Report a bug",
        GameAction.Settings => "Settings",
        GameAction.Admin => "Staff window",
        GameAction.Approach => "Approach the target",
        GameAction.MatchSpeed => "Match the target's speed",
        GameAction.Orbit => "Orbit the target",
        GameAction.KeepAtRange => "Keep at range",
        GameAction.Pursuit => "Pursue the target",
        GameAction.PowerBias => "Power bias (cycle)",
        GameAction.BiasWeapons => "Power to weapons",
        GameAction.BiasShields => "Power to shields",
        GameAction.BiasEngines => "Power to engines",
        GameAction.HoldPosition => "Hold position by the rock or wreck",
        GameAction.Screen => "Screen the targeted ship",
        GameAction.RecoveryCircle => "Fly the recovery circle",
        GameAction.Missions => "Journal",
        GameAction.Crew => "Hangar: crew",
        GameAction.Surge => "Surge Drive",
        GameAction.RadarZoomIn => "Radar zoom in",
        GameAction.RadarZoomOut => "Radar zoom out",
        GameAction.Tackle => "Hold the target",
        GameAction.OrbitCamera => "Orbit camera (hold and drag)",
        GameAction.OrbitReset => "Orbit camera: back to the game view",
        GameAction.Light => "Ship light (the beam follows the mouse)",
        GameAction.LightDrone => "Fire a light drone toward the mouse",
        _ => a.ToString(),
    };

    /// <summary>A key's name as the rebind screen prints it.</summary>
    public static string KeyName(int code) => code switch
    {
        None => "",
        MouseMiddle => "Middle mouse",
        MouseRight => "Right mouse",
        MouseX1 => "Mouse 4",
        MouseX2 => "Mouse 5",
        >= 4 and <= 29 => $"{(char)('A' + code - 4)}",
        >= 30 and <= 38 => $"{(char)('1' + code - 30)}",
        39 => "0",
        40 => "Enter",
        Esc => "Esc",
        42 => "Backspace",
        43 => "Tab",
        44 => "Space",
        45 => "-",
        46 => "=",
        47 => "[",
        48 => "]",
        49 => "\\",
        51 => ";",
        52 => "'",
        53 => "`",
        54 => ",",
        55 => ".",
        56 => "/",
        57 => "Caps Lock",
        >= 58 and <= 69 => $"F{code - 57}",
        73 => "Insert",
        74 => "Home",
        75 => "Page Up",
        76 => "Delete",
        77 => "End",
        78 => "Page Down",
        79 => "Right",
        80 => "Left",
        81 => "Down",
        82 => "Up",
        >= 89 and <= 97 => $"Num {code - 88}",
        98 => "Num 0",
        88 => "Num Enter",
        84 => "Num /",
        85 => "Num *",
        86 => "Num -",
        87 => "Num +",
        224 => "Left Ctrl",
        225 => "Left Shift",
        226 => "Left Alt",
        228 => "Right Ctrl",
        229 => "Right Shift",
        230 => "Right Alt",
        _ => $"Key {code}",
    };

    /// <summary>One action's binding, named for a screen — "W / Up", or empty when unbound.</summary>
    public string Label(GameAction a)
    {
        string p = KeyName(Primary(a)), s = KeyName(Secondary(a));
        // KeyName gives "" only for None, so an empty side means that slot is unbound. W and Up
        // give "W / Up", and an unbound primary with Up gives "Up".
        return (p.Length, s.Length) switch
        {
            (_, 0) => p,
            (0, _) => s,
            _ => $"{p} / {s}",
        };
    }

    /// <summary>
    /// Both keys of an action as a prompt reads them (§7.1): change a key and the line changes
    /// with it. Translated "unbound" when neither slot holds a key.
    /// </summary>
    public static string Key(GameAction a)
    {
        // Current is read once, so both slots come from the same instance even if Current is
        // replaced meanwhile.
        var cur = Current;
        int p = cur.Primary(a), s = cur.Secondary(a);
        // Key returns the translated "unbound" here, whereas PrimaryKey returns "" for the same
        // case.
        if (p == None && s == None) return Loc.T("unbound");
        if (p != None) return s != None ? PromptName(p) + " / " + PromptName(s) : PromptName(p);
        return PromptName(s);
    }

    /// <summary>The first key of an action, for the places a line wants a key: "press &lt;key&gt;".</summary>
    public static string PrimaryKey(GameAction a)
    {
        var cur = Current;
        // When the primary slot is empty, the secondary stands in as the first key.
        int code = cur.Primary(a) != None ? cur.Primary(a) : cur.Secondary(a);
        return code != None ? PromptName(code) : "";
    }

    /// <summary>
    /// The first key, kept short — for a button on a hangar tile. The mouse buttons read
    /// shorter; anything else is the prompt name.
    /// </summary>
    public static string PrimaryKeyShort(GameAction a)
    {
        var cur = Current;
        int code = cur.Primary(a) != None ? cur.Primary(a) : cur.Secondary(a);
        // Mouse codes get two- or three-letter forms here. Any other code falls back to its prompt
        // name.
        return code switch
        {
            None => "",
            KeyBindings.MouseMiddle => "MMB",
            KeyBindings.MouseRight => "RMB",
            KeyBindings.MouseX1 => "M4",
            KeyBindings.MouseX2 => "M5",
            _ => PromptName(code)
        };
    }

    /// <summary>A key's name as a prompt reads it: an English key name, translated (§35 Part IV).</summary>
    public static string PromptName(int code)
    {
        string name = KeyName(code);
        // Only names with a lowercase letter go through Loc.T. "Page Up" and "Right mouse" are
        // translated, while "W", "7", "F10" and ";" stay as printed.
        return name.Any(char.IsLower) ? Loc.T(name) : name;
    }

    /// <summary>One line's name for an action, first key to the front: "W Jump".</summary>
    public static string Hint(GameAction a, string label) => FirstKey(a) + " " + Loc.T(label);

    public static string FirstKey(GameAction a)
    {
        string k = PrimaryKey(a);
        // An empty first key becomes the translated "unbound", so a hint never begins with a bare
        // space.
        return k is { Length: > 0 } ? k : Loc.T("unbound");
    }

    /// <summary>Resolves the <c>{keys:Action}</c> and <c>{key:Action}</c> tokens in a line.</summary>
    public static string Expand(string text)
    {
        // This is a cheap ordinal check that skips the regex for the usual line without tokens.
        if (!text.Contains("{key", StringComparison.Ordinal)) return text;
        return KeyToken.Replace(text, m =>
        {
            // A name that is not a GameAction leaves the token in the text exactly as written. The
            // regex requires a leading letter, so a numeric value never parses as an action.
            if (!Enum.TryParse(m.Groups[2].Value, out GameAction a)) return m.Value;
            // "{keys:…}" gives both slots and "{key:…}" gives only the first. With the defaults,
            // {keys:Thrust} gives "W / Up" and {key:Thrust} gives "W".
            return m.Groups[1].Value == "keys" ? Key(a) : FirstKey(a);
        });
    }

    /// <summary>
    /// Group 1 is "key" or "keys" and group 2 is the action name, matched against the enum names.
    /// </summary>
    private static readonly Regex KeyToken = new(@"\{(keys?):([A-Za-z]\w*)\}", RegexOptions.Compiled);

    // =================================================================================
    // Settings: the two slots per action, and the latches (§7.1)
    // =================================================================================

    private static string JsonName(GameAction a) => char.ToLowerInvariant(a.ToString()[0]) + a.ToString()[1..];

    /// <summary>The bindings as a settings object — only what differs from the default.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        foreach (GameAction a in All)
        {
            var (p, s) = Default(a);
            // Only bindings that differ from Default are written, as a [primary, secondary] pair.
            // An action the player never touched therefore follows any later change to Default.
            if (Primary(a) != p || Secondary(a) != s)
                o[JsonName(a)] = new JsonArray(Primary(a), Secondary(a));
        }
        var toggles = new JsonArray();
        // Latches are stored by name, in enum order, and the key is written only when at least one
        // latch is on.
        foreach (GameAction a in All.Where(Toggle)) toggles.Add(JsonName(a));
        if (toggles.Count > 0) o["toggle"] = toggles;
        if (DoubleTapThrust) o["doubleTapThrust"] = true;
        return o;
    }

    public static KeyBindings FromJson(JsonObject? o)
    {
        // Parsing starts from the defaults, so any action absent from the object keeps its default
        // keys.
        var b = new KeyBindings();
        // A missing settings object yields the defaults with every latch off.
        if (o is null) return b;

        foreach (GameAction a in All)
        {
            // A missing, non-array or empty entry leaves both slots at their defaults. A
            // one-element array sets only the primary.
            if (o[JsonName(a)] is not JsonArray arr || arr.Count < 1) continue;
            // A slot reads -1 when it is missing, not an int, or neither None nor bindable. -1 can
            // never be a real code, so it only means "leave this slot at its default". An explicit
            // 0 is kept and clears the slot.
            int Code(int i) => i < arr.Count && arr[i] is JsonValue v && v.TryGetValue<int>(out int c)
                               && (c == None || Bindable(c)) ? c : -1;   // older ranges / Esc: keep the default (§12.6)
            int p = Code(0), s = Code(1);
            if (p >= 0) b._primary[(int)a] = p;
            if (s >= 0) b._secondary[(int)a] = s;
        }
        // FirstOrDefault yields the enum's default value when no action matches, so the second
        // name check is what rejects an unknown toggle name instead of latching that action.
        // SetToggle still drops any action that CanToggle refuses.
        if (o["toggle"] is JsonArray tog)
            foreach (var name in tog)
                if (name is JsonValue v && v.TryGetValue<string>(out string? t)
                    && All.FirstOrDefault(a => JsonName(a) == t) is var act
                    && JsonName(act) == t) b.SetToggle(act, true);
        // This runs after the toggles, so a file holding both a thrust latch and double-tap ends
        // with double-tap on and the latch off.
        if (o["doubleTapThrust"] is JsonValue dt && dt.TryGetValue(out bool did) && did)
            b.SetDoubleTapThrust(true);
        return b;
    }

    /// <summary>The process-wide bindings; replaced wholesale (or remapped in place) by the Settings screen.</summary>
    public static KeyBindings Current { get; set; } = new();
}
