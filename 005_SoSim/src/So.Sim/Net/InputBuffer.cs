using So.Sim.Flight;

namespace So.Sim.Net;

/// <summary>
/// One player slot's handling of incoming input packets (Network.md §Authority model: "the
/// committed state advances tick-by-tick from buffered input — the server never waits for a
/// client packet; it uses the newest input it has, and a missing packet contributes none"). A
/// packet carries up to four recent frames, newest first (InputPacket.MaxFrames); later
/// packets may repeat earlier frames after loss, and frames for ticks already applied are
/// ignored. At a tick the buffer supplies the frame addressed to that tick if it has it — the
/// exact inputs the client predicted with — otherwise it repeats the last input the client held,
/// for at most RepeatTicks, after which the ship coasts (ShipInput.None). Frames more than
/// MaxAheadTicks ahead of the current tick are dropped.
/// </summary>
public sealed class InputBuffer
{
    /// <summary>Repeat a held input for two snapshots' worth of ticks (Network.md: "six ticks, two snapshots, ~200 ms").</summary>
    public const int RepeatTicks = 6;

    /// <summary>Frames further ahead of the current tick than this are dropped.</summary>
    public const int MaxAheadTicks = 30;

    private const int Size = 64;                 // comfortably above MaxAheadTicks + a late packet's worth of frames

    private readonly ShipInput[] _inputs = new ShipInput[Size];
    private readonly long[] _ticks = new long[Size];                // the tick each slot holds; -1 = empty
    private ShipInput _last = ShipInput.None;
    private int _missing;

    public InputBuffer() => Array.Fill(_ticks, -1L);

    /// <summary>The newest client tick received within the accepted window (-1 before the first input arrives).</summary>
    public long NewestReceived { get; private set; } = -1L;

    /// <summary>The client's own tick, as stamped on the newest packet received.</summary>
    public long ClientTick { get; private set; } = -1L;

    /// <summary>Ticks taken whose own frame had not arrived.</summary>
    public int MissedTicks { get; private set; }

    /// <summary>The input actually applied on the most recent Take (ShipInput.None once past the repeat allowance).</summary>
    public ShipInput LastApplied => _last;

    /// <summary>Consecutive ticks taken without their own frame.</summary>
    public int MissingTicks => _missing;

    /// <summary>Address the packet's frames by tick: frame i is (NewestTick - i), so frames for ticks already applied are ignored and later packets fill gaps from earlier losses.</summary>
    public void Receive(InputPacket packet, long currentTick)
    {
        for (var i = 0; i < packet.Frames.Length; i++)
        {
            // Frame i belongs to tick NewestTick - i: NewestTick 100 with four frames fills ticks
            // 100, 99, 98, 97.
            var tick = packet.NewestTick - i;
            if (tick < currentTick || tick > currentTick + MaxAheadTicks)
                continue;
            // Accepted ticks span at most 31 consecutive values (currentTick to currentTick + 30),
            // fewer than Size, so no two of them share a slot.
            var slot = (int)(tick % Size);
            // Storing the tick lets Take tell this frame from a stale one left in the same slot by
            // a tick 64 earlier.
            _ticks[slot] = tick;
            _inputs[slot] = packet.Frames[i];
        }
        // A stamp beyond the window is not counted, so one far-future packet cannot push
        // NewestReceived ahead.
        if (packet.NewestTick <= currentTick + MaxAheadTicks)
            NewestReceived = Math.Max(NewestReceived, packet.NewestTick);

        // The client's tick only advances, except that an estimate taken from a packet beyond the
        // accepted window is replaced by the first packet stamped inside it.
        if (packet.NewestTick > ClientTick || (ClientTick > currentTick + MaxAheadTicks && packet.NewestTick <= currentTick + MaxAheadTicks))
            ClientTick = packet.NewestTick;
    }

    /// <summary>Supply the tick's input: the addressed frame if the packet carried it, else repeat the last input for up to RepeatTicks ticks, else none.</summary>
    public ShipInput Take(long tick)
    {
        var slot = (int)(tick % Size);
        if (_ticks[slot] == tick)
        {
            // Clearing consumes the frame, so a second Take of the same tick counts as missed.
            _ticks[slot] = -1;
            _missing = 0;
            return _last = _inputs[slot];
        }
        // Cumulative and never reset, unlike _missing.
        MissedTicks++;
        // With RepeatTicks 6, missed ticks one to six repeat the held input and the seventh gives
        // None; _last stays None until a frame arrives.
        if (++_missing > RepeatTicks)
            _last = ShipInput.None;
        return _last;
    }
}
