/*
 * Serializes, reads and validates SessionDeadline, which holds two signed 64-bit millisecond
 * counts and a SessionRenewOutcome enum, in the same field-tagged format as the rest of Wire. Zero
 * values and the enum's default are omitted on write and restored as defaults on read.
 */
using So.Contracts;
using System;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, SessionDeadline m)
    {
        if (m.ExpiresInMs != 0) { w.WriteInt64(1, m.ExpiresInMs); }
        if (m.GraceMs != 0) { w.WriteInt64(2, m.GraceMs); }
        if (m.Outcome != default) { w.WriteInt32(3, (int)m.Outcome); }
    }

    public static SessionDeadline ReadSessionDeadline(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        long f1 = 0;
        long f2 = 0;
        SessionRenewOutcome f3 = default;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Varint) { f1 = r.ReadInt64(); break; }
                    r.Skip(wt);
                    break;
                case 2:
                    if (wt == WireType.Varint) { f2 = r.ReadInt64(); break; }
                    r.Skip(wt);
                    break;
                case 3:
                    // The int is cast straight to the enum, so a number with no named member still
                    // yields that raw value and raises no error.
                    if (wt == WireType.Varint) { f3 = (SessionRenewOutcome)r.ReadInt32(); break; }
                    r.Skip(wt);
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }
        return new SessionDeadline { ExpiresInMs = f1, GraceMs = f2, Outcome = f3 };
    }

    /// <summary>
    /// No field carries a limit, so this always returns null.
    /// </summary>
    public static ContractViolation? Validate(SessionDeadline m)
    {
        return null;
    }
}
