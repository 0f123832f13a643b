/*
 * Encodes and decodes an EscortCommand. Write sends only fields that differ from their defaults,
 * and ReadEscortCommand restores any missing ones as those same defaults, so the pair round-trips
 * a command.
 */
using System;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, EscortCommand m)
    {
        // The GUID is sent length-delimited, matching the Len check in the reader. An empty GUID
        // is not sent at all.
        if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        if (m.FleetId != 0) w.WriteUInt32(2, m.FleetId);
        // The command enum goes out as its integer value, and the reader casts it back without
        // checking that it names a defined code.
        if (m.Command != 0) w.WriteInt32(3, (int)m.Command);
        // Zero coordinates are left out. Negative zero compares equal to zero, so it is dropped
        // too and reads back as positive zero.
        if (m.X != 0) w.WriteDouble(4, m.X);
        if (m.Y != 0) w.WriteDouble(5, m.Y);
        if (m.Half != 0) w.WriteInt32(6, m.Half);
    }

    public static EscortCommand ReadEscortCommand(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        Guid commandId = default;
        uint fleetId = 0;
        EscortCommandCode command = 0;
        double x = 0;
        double y = 0;
        int half = 0;
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Len) { commandId = m.ReadGuid(); continue; }
                    break;
                case 2:
                    if (wt == WireType.Varint) { fleetId = m.ReadUInt32(); continue; }
                    break;
                case 3:
                    if (wt == WireType.Varint) { command = (EscortCommandCode)m.ReadInt32(); continue; }
                    break;
                case 4:
                    if (wt == WireType.Fixed64) { x = m.ReadDouble(); continue; }
                    break;
                case 5:
                    if (wt == WireType.Fixed64) { y = m.ReadDouble(); continue; }
                    break;
                case 6:
                    if (wt == WireType.Varint) { half = m.ReadInt32(); continue; }
                    break;
            }
            // Unknown fields and mismatched wire types are skipped and leave the defaults in
            // place.
            m.Skip(wt);
        }
        return new EscortCommand
        {
            CommandId = commandId,
            FleetId = fleetId,
            Command = command,
            X = x,
            Y = y,
            Half = half,
        };
    }

    /// <summary>
    /// No limits apply to EscortCommand, so every value passes.
    /// </summary>
    public static ContractViolation? Validate(EscortCommand m)
    {
        return null;
    }
}
