/*
 * Handles SetSongRotation, a song id string plus an on/off flag, in the shared tagged format. An
 * empty id and a false flag are not written and come back as "" and false.
 */
using So.Contracts;
using System;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, SetSongRotation m)
    {
        if (!string.IsNullOrEmpty(m.SongId)) { w.WriteString(1, m.SongId); }
        if (m.On) { w.WriteBool(2, m.On); }
    }

    public static SetSongRotation ReadSetSongRotation(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        string f1 = "";
        bool f2 = false;
        while (r.TryReadTag(out var field, out var wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Len) { f1 = r.ReadString(); break; }
                    r.Skip(wt);
                    break;
                case 2:
                    if (wt == WireType.Varint) { f2 = r.ReadBool(); break; }
                    r.Skip(wt);
                    break;
                default:
                    r.Skip(wt);
                    break;
            }
        }
        return new SetSongRotation { SongId = f1, On = f2 };
    }

    public static ContractViolation? Validate(SetSongRotation m)
    {
        // The 48 limit applies to UTF-16 length. An empty id passes, so this check does not
        // require a song id to be present.
        if (m.SongId != null && m.SongId.Length > 48) { return new ContractViolation("SetSongRotation", "SongId", "max_length"); }
        return null;
    }
}
