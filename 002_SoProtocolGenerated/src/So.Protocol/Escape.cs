/*
 * Decodes an EscapeView from protobuf-style bytes and checks it against length limits.
 * ReadEscapeView walks the tags once and stores each known field in a local that starts at its
 * default. Each field 18 entry is handed to ReadEscapeObjectInfo as a separate sub-message, and at
 * the end the locals are copied into a new EscapeView. Validate works on the decoded view: it
 * stops at the first limit that is breached, then checks each object through that object's own
 * Validate overload.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    public static EscapeView ReadEscapeView(ReadOnlySpan<byte> data)
    {
        // Fields are consumed in wire order from this reader, and the loop ends when TryReadTag
        // finds no further tag.
        var m = new ProtoReader(data);
        // Strings default to empty, not null, so a message that leaves out field 1 or 4 still
        // yields a non-null Scenario and StepId.
        var scenario = "";
        int step = 0;
        int steps = 0;
        var stepId = "";
        bool running = false;
        bool card = false;
        bool done = false;
        bool skipped = false;
        int fails = 0;
        long failedTick = 0;
        double progress = 0;
        double needed = 0;
        double emission = 0;
        double threshold = 0;
        double dose = 0;
        int term = 0;
        long serverTick = 0;
        // Each field 18 occurrence adds one object, so repeats build up in wire order. A scalar
        // field that repeats keeps only the last value read.
        List<EscapeObjectInfo> objects = new List<EscapeObjectInfo>();
        double markerX = 0;
        double markerY = 0;
        double clock = 0;
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    // Each case accepts only its listed wire type. On a mismatch it breaks out of
                    // the switch instead of continuing, so the value is skipped below and the
                    // default stays.
                    if (wt == WireType.Len) { scenario = m.ReadString(); continue; }
                    break;
                case 2:
                    if (wt == WireType.Varint) { step = m.ReadInt32(); continue; }
                    break;
                case 3:
                    if (wt == WireType.Varint) { steps = m.ReadInt32(); continue; }
                    break;
                case 4:
                    if (wt == WireType.Len) { stepId = m.ReadString(); continue; }
                    break;
                case 5:
                    if (wt == WireType.Varint) { running = m.ReadBool(); continue; }
                    break;
                case 6:
                    if (wt == WireType.Varint) { card = m.ReadBool(); continue; }
                    break;
                case 7:
                    if (wt == WireType.Varint) { done = m.ReadBool(); continue; }
                    break;
                case 8:
                    if (wt == WireType.Varint) { skipped = m.ReadBool(); continue; }
                    break;
                case 9:
                    if (wt == WireType.Varint) { fails = m.ReadInt32(); continue; }
                    break;
                case 10:
                    if (wt == WireType.Varint) { failedTick = m.ReadInt64(); continue; }
                    break;
                case 11:
                    // Doubles are sent as Fixed64, eight bytes each, while the integer and bool
                    // fields above are varints.
                    if (wt == WireType.Fixed64) { progress = m.ReadDouble(); continue; }
                    break;
                case 12:
                    if (wt == WireType.Fixed64) { needed = m.ReadDouble(); continue; }
                    break;
                case 13:
                    if (wt == WireType.Fixed64) { emission = m.ReadDouble(); continue; }
                    break;
                case 14:
                    if (wt == WireType.Fixed64) { threshold = m.ReadDouble(); continue; }
                    break;
                case 15:
                    if (wt == WireType.Fixed64) { dose = m.ReadDouble(); continue; }
                    break;
                case 16:
                    if (wt == WireType.Varint) { term = m.ReadInt32(); continue; }
                    break;
                case 17:
                    if (wt == WireType.Varint) { serverTick = m.ReadInt64(); continue; }
                    break;
                case 18:
                    // ReadBytesSpan yields the length-delimited bytes of one object, and
                    // ReadEscapeObjectInfo decodes them on their own, apart from this reader's
                    // field numbers.
                    if (wt == WireType.Len) { objects.Add(ReadEscapeObjectInfo(m.ReadBytesSpan())); continue; }
                    break;
                case 19:
                    if (wt == WireType.Fixed64) { markerX = m.ReadDouble(); continue; }
                    break;
                case 20:
                    if (wt == WireType.Fixed64) { markerY = m.ReadDouble(); continue; }
                    break;
                case 21:
                    if (wt == WireType.Fixed64) { clock = m.ReadDouble(); continue; }
                    break;
            }
            // Unknown field numbers and wrong wire types both end up here. Skipping by wire type
            // lets a sender include fields that the switch has no case for.
            m.Skip(wt);
        }
        // ToArray makes Objects an array even when no object arrived, so it is never null after
        // decoding.
        return new EscapeView
        {
            Scenario = scenario,
            Step = step,
            Steps = steps,
            StepId = stepId,
            Running = running,
            Card = card,
            Done = done,
            Skipped = skipped,
            Fails = fails,
            FailedTick = failedTick,
            Progress = progress,
            Needed = needed,
            Emission = emission,
            Threshold = threshold,
            Dose = dose,
            Term = term,
            ServerTick = serverTick,
            Objects = objects.ToArray(),
            MarkerX = markerX,
            MarkerY = markerY,
            Clock = clock,
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned, so a view with both an
    /// overlong Scenario and nine objects reports only Scenario. A null string or array passes, a
    /// length of exactly 24 or 8 passes, and 25 or 9 fails.
    /// </summary>
    public static ContractViolation? Validate(EscapeView m)
    {
        { var s0 = m.Scenario; if (s0 != null) { if (s0.Length > 24) return new ContractViolation("EscapeView", "Scenario", "max_length"); } }
        { var s0 = m.StepId; if (s0 != null) { if (s0.Length > 24) return new ContractViolation("EscapeView", "StepId", "max_length"); } }
        { var s0 = m.Objects; if (s0 != null) { if (s0.Length > 8) return new ContractViolation("EscapeView", "Objects", "max_length"); } }
        // Object checks come after the count check, so nested objects are only looked at once the
        // array holds at most 8 entries.
        if (m.Objects != null) { foreach (var item in m.Objects) { var sub = Validate(item); if (sub != null) return sub; } }
        // Null means no limit was exceeded.
        return null;
    }
}
