/*
 * Handles the SessionRenew message, made of an access token string in field 1 and a refusal flag
 * in field 2. Each is written only when non-empty or true, and each reads back as "" or false when
 * absent.
 */
using So.Contracts;
using System;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, SessionRenew m)
    {
        if (!string.IsNullOrEmpty(m.AccessToken)) { w.WriteString(1, m.AccessToken); }
        if (m.RefreshRefused) { w.WriteBool(2, m.RefreshRefused); }
    }

    public static SessionRenew ReadSessionRenew(ReadOnlySpan<byte> data)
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
        return new SessionRenew { AccessToken = f1, RefreshRefused = f2 };
    }

    /// <summary>
    /// The 4096 limit counts UTF-16 chars through string.Length, not encoded UTF-8 bytes, so a
    /// token of 4096 multi-byte characters passes. The reader yields "" and never null, so the null
    /// check matters only for records built in code.
    /// </summary>
    public static ContractViolation? Validate(SessionRenew m)
    {
        if (m.AccessToken != null && m.AccessToken.Length > 4096) { return new ContractViolation("SessionRenew", "AccessToken", "max_length"); }
        return null;
    }
}
