namespace So.UI;

/// <summary>
/// Hold and toggle produce the same "is this action engaged" signal, so any
/// action that runs per frame is written once and reads the signal (§8.4.4 #3).
/// A toggle latches on the edge - the press that turns it from up to down with a
/// free hand - and a hold reads the key directly.
///
/// One instance per key source. The keyboard and a gamepad keep their own.
/// </summary>
public sealed class ActionStates
{
    /// <summary>
    /// Indexed by (int)GameAction and sized by KeyBindings.Count, so every action value must be
    /// below that count.
    /// </summary>
    private readonly bool[] _was = new bool[KeyBindings.Count];
    private readonly bool[] _latched = new bool[KeyBindings.Count];
    // Set once the key has been seen up; a key already down stays inert until released.
    private readonly bool[] _armed = new bool[KeyBindings.Count];

    /// <summary>
    /// Folds this frame into one action and returns its engaged state and whether
    /// it edged this frame. `blocked` clears the latch and any expected edge, so a
    /// latch can never step the same frame the edge is dropped on.
    ///
    /// An action is bound at first delivery: a key that was already down then
    /// stays inert until it comes up and is pressed again.
    /// </summary>
    public (bool engaged, bool edge) Update(KeyBindings keys, GameAction a, bool down, bool blocked)
    {
        int b = (int)a;
        if (blocked)
        {
            // Disarming means a key held through the block does not engage when the block lifts.
            // It must come up first.
            _armed[b] = false;
            _was[b] = down;
            _latched[b] = false;
            return (false, false);
        }
        // Any up frame arms the key, so a key that was already down when it was first seen engages
        // only after a release.
        if (!down) { _armed[b] = true; }
        bool engaged = down && _armed[b];

        // An edge is the up-to-down transition of the engaged state.
        bool edge = engaged && !_was[b];
        _was[b] = engaged;

        if (keys.Toggle(a))
        {
            // The latch flips only on an edge, so holding a toggle key keeps its state and a
            // second press turns it off.
            if (edge) { _latched[b] = !_latched[b]; }
            return (_latched[b], edge);
        }
        return (engaged, edge);
    }

    public void Reset()
    {
        System.Array.Clear(_was);
        System.Array.Clear(_latched);
        System.Array.Clear(_armed);
    }
}
