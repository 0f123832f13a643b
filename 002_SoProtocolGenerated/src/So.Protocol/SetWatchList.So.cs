/*
 * Handles SetWatchList, a single repeated field of nested WatchEntry messages that Validate caps
 * at 16.
 */
using So.Contracts;
using System;
using System.Collections.Generic;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, SetWatchList m)
    {
        if (m.Entries != null) {
            foreach (var item in m.Entries) { w.WriteMessage(1, item, (s, x) => Write(s, x)); }
        }
    }

    public static SetWatchList ReadSetWatchList(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        List<WatchEntry> f1 = new();
        while (r.TryReadTag(out var field, out var wt))
        {
            // Only field 1 with a length-delimited tag is read. Every other tag is skipped,
            // including field 1 under another wire type.
            if (field == 1 && wt == WireType.Len)
            {
                f1.Add(ReadWatchEntry(r.ReadBytesSpan()));
            }
            else
            {
                r.Skip(wt);
            }
        }
        return new SetWatchList { Entries = f1.ToArray() };
    }

    public static ContractViolation? Validate(SetWatchList m)
    {
        // The count is checked before any entry, so 17 entries report Entries max_length without
        // validating the entries. Otherwise the entries are checked in order and the first nested
        // violation is returned.
        if (m.Entries != null && m.Entries.Length > 16) { return new ContractViolation("SetWatchList", "Entries", "max_length"); }
        if (m.Entries != null)
        {
            foreach (var item in m.Entries)
            {
                var nested = Validate(item);
                if (nested != null) { return nested; }
            }
        }
        return null;
    }
}
