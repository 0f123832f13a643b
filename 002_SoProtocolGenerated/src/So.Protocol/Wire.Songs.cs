/*
 * Encodes, decodes and checks a set of message types in a protobuf-style wire format, with a
 * Write, Read and Validate method per type that all sit in the static Wire class. Each Write emits
 * fields in ascending field-number order and leaves out any field holding its default value, so a
 * message whose fields are all at their defaults encodes to zero bytes. Each Read walks the tags
 * from a ProtoReader and keeps a field only when both its number and its wire type match what
 * Write produces; anything else is skipped. Nested messages are written through WriteMessage with
 * the Write overload for the item type, and read back by slicing their bytes and passing the slice
 * to the matching Read method. Validate returns the first length or count limit that is exceeded
 * as a ContractViolation, or null when none is.
 */
using System;
using So.Contracts;

namespace So.Protocol
{
    public static partial class Wire
    {
        /// <summary>
        /// Decodes a SkimCommand, whose only known field is 1, the mode as a varint. An empty
        /// buffer yields the default mode. If field 1 appears more than once, the last value wins
        /// because each match overwrites mo.
        /// </summary>
        public static SkimCommand ReadSkimCommand(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var mo = default(SkimModeCode);
            // TryReadTag returns false once the buffer runs out, which ends the loop. Each pass
            // reads one tag, then either consumes the value in the matching case or falls through
            // to Skip; the same pattern drives every Read method below.
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Varint)
            {
                            // The int is cast straight to the enum with no range check, so a
                            // number with no named member is kept as it is and not rejected.
                            mo = (SkimModeCode)r.ReadInt32();
                            // continue jumps past the Skip below. The value has already been
                            // consumed, and skipping again would consume bytes that belong to the
                            // next tag.
                            continue;
                        }
                        // Reached when field 1 arrives with a wire type other than Varint. break
                        // leaves the switch so that Skip discards the value instead of decoding it
                        // with the wrong layout.
                        break;
                }

                // Consumes the payload of any unmatched field according to its wire type. Unknown
                // field numbers, and known numbers with an unexpected wire type, are passed over
                // without failing the decode.
                r.Skip(__type);
            }

            return new SkimCommand { Mode = mo };
        }

        /// <summary>
        /// SkimCommand has no limits, so every decoded value is reported as valid, including a mode
        /// number with no named member.
        /// </summary>
        public static ContractViolation Validate(SkimCommand m)
        {
            return null;
        }
        /// <summary>
        /// Enums are written as their int value and left out when equal to the enum's default,
        /// which is zero. Doubles are left out when they compare equal to 0, and -0.0 compares
        /// equal, so it also goes unwritten and decodes back as 0.
        /// </summary>
        public static void Write(ProtoWriter w, SkimStatus m)
        {
            // Example: a status with Code set, Factor 0.5 and every other field at its default
            // writes only fields 1 and 4. Reading those bytes gives back Code and Factor 0.5, with
            // Source, Mode, Rate, Taken and Helium3 all at their defaults.
            if (m.Code != default) w.WriteInt32(1, (int)m.Code);
            if (m.Source != default) w.WriteInt32(2, (int)m.Source);
            if (m.Mode != default) w.WriteInt32(3, (int)m.Mode);
            if (m.Factor != default) w.WriteDouble(4, m.Factor);
            if (m.Rate != default) w.WriteDouble(5, m.Rate);
            if (m.Taken != default) w.WriteDouble(6, m.Taken);
            if (m.Helium3 != default) w.WriteDouble(7, m.Helium3);
        }

        /// <summary>
        /// Fields 1 to 3 are varint enums and fields 4 to 7 are Fixed64 doubles. A double that
        /// arrives tagged as a varint fails its type check and is skipped, so that property stays
        /// 0.
        /// </summary>
        public static SkimStatus ReadSkimStatus(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var co = default(SkimStatusCode);
            var so = default(SkimSourceCode);
            var mo = default(SkimModeCode);
            // Each local starts at the same default the writer leaves out, so a field missing from
            // the buffer reads back as exactly the value that caused it to be omitted.
            var fa = 0d;
            var ra = 0d;
            var ta = 0d;
            var he = 0d;
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Varint)
            {
                            co = (SkimStatusCode)r.ReadInt32();
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Varint)
            {
                            so = (SkimSourceCode)r.ReadInt32();
                            continue;
                        }
                        break;
                    case 3:
                        if (__type == WireType.Varint)
            {
                            mo = (SkimModeCode)r.ReadInt32();
                            continue;
                        }
                        break;
                    case 4:
                        if (__type == WireType.Fixed64)
            {
                            fa = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 5:
                        if (__type == WireType.Fixed64)
            {
                            ra = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 6:
                        if (__type == WireType.Fixed64)
            {
                            ta = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 7:
                        if (__type == WireType.Fixed64)
            {
                            he = r.ReadDouble();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            // The result is built once, after the loop, so it holds the last occurrence of each
            // field in the buffer.
            return new SkimStatus { Code = co, Source = so, Mode = mo, Factor = fa, Rate = ra, Taken = ta, Helium3 = he };
        }

        /// <summary>
        /// SkimStatus has no limits, so any decoded status passes.
        /// </summary>
        public static ContractViolation Validate(SkimStatus m)
        {
            return null;
        }
        /// <summary>
        /// A string is written only when it is neither null nor empty, so null and "" both produce
        /// no field.
        /// </summary>
        public static void Write(ProtoWriter w, SkinChoice m)
        {
            if (!string.IsNullOrEmpty(m.HullType)) w.WriteString(1, m.HullType);
            if (!string.IsNullOrEmpty(m.ItemId)) w.WriteString(2, m.ItemId);
            if (!string.IsNullOrEmpty(m.AssetRef)) w.WriteString(3, m.AssetRef);
            if (!string.IsNullOrEmpty(m.Slot)) w.WriteString(4, m.Slot);
        }

        /// <summary>
        /// The string locals start as "" and not null, so a decoded SkinChoice never holds null
        /// strings. A field that was null or empty when written comes back as "".
        /// </summary>
        public static SkinChoice ReadSkinChoice(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var hu = "";
            var it = "";
            var ar = "";
            var sl = "";
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        // Strings travel as length-delimited (Len) values, and ReadString consumes
                        // the length prefix together with the payload that follows it.
                        if (__type == WireType.Len)
            {
                            hu = r.ReadString();
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Len)
            {
                            it = r.ReadString();
                            continue;
                        }
                        break;
                    case 3:
                        if (__type == WireType.Len)
            {
                            ar = r.ReadString();
                            continue;
                        }
                        break;
                    case 4:
                        if (__type == WireType.Len)
            {
                            sl = r.ReadString();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SkinChoice { HullType = hu, ItemId = it, AssetRef = ar, Slot = sl };
        }

        /// <summary>
        /// The checks run in field order and return at the first failure, so a message that breaks
        /// both HullType and Slot reports only HullType. The limits count string.Length, which is
        /// UTF-16 code units and not encoded bytes.
        /// </summary>
        public static ContractViolation Validate(SkinChoice m)
        {
            if (m.HullType is not null && m.HullType.Length > 64) return new ContractViolation(nameof(SkinChoice), nameof(SkinChoice.HullType), "max_length");
            if (m.ItemId is not null && m.ItemId.Length > 64) return new ContractViolation(nameof(SkinChoice), nameof(SkinChoice.ItemId), "max_length");
            if (m.AssetRef is not null && m.AssetRef.Length > 64) return new ContractViolation(nameof(SkinChoice), nameof(SkinChoice.AssetRef), "max_length");
            // Slot has a tighter cap than the other three fields. A 16-character slot passes,
            // while 17 characters returns a violation naming SkinChoice, Slot and "max_length".
            if (m.Slot is not null && m.Slot.Length > 16) return new ContractViolation(nameof(SkinChoice), nameof(SkinChoice.Slot), "max_length");
            return null;
        }
        /// <summary>
        /// CommandId is left out when it equals Guid.Empty, and Flag is written only when true
        /// because false is its default. Kind goes out as the enum's int value.
        /// </summary>
        public static void Write(ProtoWriter w, SocialCommand m)
        {
            if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
            if (m.Kind != default) w.WriteInt32(2, (int)m.Kind);
            if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
            if (m.Flag) w.WriteBool(4, m.Flag);
        }

        public static SocialCommand ReadSocialCommand(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var id = default(Guid);
            var ki = default(SocialCommandCode);
            var na = "";
            var fl = false;
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Len)
            {
                            // The Guid is read from a length-delimited field, the wire type that
                            // pairs with WriteGuid in Write. A Guid sent with any other wire type
                            // is skipped, leaving CommandId as Guid.Empty.
                            id = r.ReadGuid();
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Varint)
            {
                            ki = (SocialCommandCode)r.ReadInt32();
                            continue;
                        }
                        break;
                    case 3:
                        if (__type == WireType.Len)
            {
                            na = r.ReadString();
                            continue;
                        }
                        break;
                    case 4:
                        if (__type == WireType.Varint)
            {
                            // ReadBool decodes a varint. Since Write never emits field 4 for
                            // false, the field is normally present only when the flag was true.
                            fl = r.ReadBool();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SocialCommand { CommandId = id, Kind = ki, Name = na, Flag = fl };
        }

        /// <summary>
        /// Only Name is constrained, to 32 characters. Kind and CommandId are accepted whatever
        /// their values.
        /// </summary>
        public static ContractViolation Validate(SocialCommand m)
        {
            if (m.Name is not null && m.Name.Length > 32) return new ContractViolation(nameof(SocialCommand), nameof(SocialCommand.Name), "max_length");
            return null;
        }
        public static void Write(ProtoWriter w, SocialView m)
        {
            // Each friend is written as its own field-1 entry. WriteMessage is handed a static
            // lambda that captures nothing and calls back into the Write overload for the item's
            // type to encode the nested bytes.
            if (m.Friends is not null) foreach (var item in m.Friends) w.WriteMessage(1, item, static (s, x) => Write(s, x));
            // Each ignored name becomes its own field-2 string. This loop has no empty-string
            // filter like the one on single string fields, so an empty entry still produces a
            // field and survives the round trip.
            if (m.Ignored is not null) foreach (var item in m.Ignored) w.WriteString(2, item);
            if (m.Hidden) w.WriteBool(3, m.Hidden);
            if (m.NewsAnonymous) w.WriteBool(4, m.NewsAnonymous);
        }

        /// <summary>
        /// Repeated fields collect in lists, and each occurrence appends, so the order on the wire
        /// becomes the order in the arrays. A buffer with no entries yields empty arrays, not null.
        /// </summary>
        public static SocialView ReadSocialView(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var fr = new System.Collections.Generic.List<FriendInfo>();
            var ig = new System.Collections.Generic.List<string>();
            var hi = default(bool);
            var na = default(bool);
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Len)
            {
                            // ReadBytesSpan returns the nested message's bytes, and ReadFriendInfo
                            // decodes that slice on its own. The continue that follows relies on
                            // those bytes having been consumed from the outer reader.
                            fr.Add(ReadFriendInfo(r.ReadBytesSpan()));
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Len)
            {
                            ig.Add(r.ReadString());
                            continue;
                        }
                        break;
                    case 3:
                        if (__type == WireType.Varint)
            {
                            hi = r.ReadBool();
                            continue;
                        }
                        break;
                    case 4:
                        if (__type == WireType.Varint)
            {
                            na = r.ReadBool();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SocialView { Friends = fr.ToArray(), Ignored = ig.ToArray(), Hidden = hi, NewsAnonymous = na };
        }

        /// <summary>
        /// Both count limits are checked before any single friend is, so 201 friends reports
        /// Friends max_length even when one friend is also invalid. Ignored is limited by count
        /// only.
        /// </summary>
        public static ContractViolation Validate(SocialView m)
        {
            if (m.Friends is not null && m.Friends.Length > 200) return new ContractViolation(nameof(SocialView), nameof(SocialView.Friends), "max_length");
            if (m.Ignored is not null && m.Ignored.Length > 200) return new ContractViolation(nameof(SocialView), nameof(SocialView.Ignored), "max_length");
            // Calls the FriendInfo Validate overload on each friend in array order and returns the
            // first violation it finds.
            if (m.Friends is not null) foreach (var item in m.Friends) { var v = Validate(item); if (v is not null) return v; }
            return null;
        }
        /// <summary>
        /// Each song becomes a separate field-1 nested message encoded by the SongOwned Write
        /// overload. A null or empty Songs array writes nothing.
        /// </summary>
        public static void Write(ProtoWriter w, SongCollection m)
        {
            if (m.Songs is not null) foreach (var item in m.Songs) w.WriteMessage(1, item, static (s, x) => Write(s, x));
        }

        public static SongCollection ReadSongCollection(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var so = new System.Collections.Generic.List<SongOwned>();
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Len)
            {
                            // Each field-1 slice is decoded by ReadSongOwned and appended, so
                            // duplicate songs on the wire become duplicate array entries.
                            so.Add(ReadSongOwned(r.ReadBytesSpan()));
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SongCollection { Songs = so.ToArray() };
        }

        /// <summary>
        /// Example: 513 songs fail the 512 count limit at once. With 512 songs, the per-song checks
        /// run in order and return the first SongOwned whose SongId exceeds 48 characters or whose
        /// Where exceeds 64.
        /// </summary>
        public static ContractViolation Validate(SongCollection m)
        {
            if (m.Songs is not null && m.Songs.Length > 512) return new ContractViolation(nameof(SongCollection), nameof(SongCollection.Songs), "max_length");
            if (m.Songs is not null) foreach (var item in m.Songs) { var v = Validate(item); if (v is not null) return v; }
            return null;
        }
        /// <summary>
        /// SongHeard has a single string field. A null or empty SongId encodes to zero bytes, and
        /// reading zero bytes gives SongId "".
        /// </summary>
        public static void Write(ProtoWriter w, SongHeard m)
        {
            if (!string.IsNullOrEmpty(m.SongId)) w.WriteString(1, m.SongId);
        }

        public static SongHeard ReadSongHeard(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var si = "";
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Len)
            {
                            si = r.ReadString();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SongHeard { SongId = si };
        }

        public static ContractViolation Validate(SongHeard m)
        {
            // SongId uses the same 48-character cap as SongOwned and SongUnlocked.
            if (m.SongId is not null && m.SongId.Length > 48) return new ContractViolation(nameof(SongHeard), nameof(SongHeard.SongId), "max_length");
            return null;
        }
        public static void Write(ProtoWriter w, SongOwned m)
        {
            if (!string.IsNullOrEmpty(m.SongId)) w.WriteString(1, m.SongId);
            if (!string.IsNullOrEmpty(m.Where)) w.WriteString(2, m.Where);
            // InRotation is written only when true, so when the field is absent it decodes as
            // false.
            if (m.InRotation) w.WriteBool(3, m.InRotation);
        }

        /// <summary>
        /// Example: SongId "x", Where null and InRotation true writes fields 1 and 3. Decoding
        /// those bytes returns SongId "x", Where "" and InRotation true.
        /// </summary>
        public static SongOwned ReadSongOwned(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var si = "";
            var wh = "";
            var ro = false;
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Len)
            {
                            si = r.ReadString();
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Len)
            {
                            wh = r.ReadString();
                            continue;
                        }
                        break;
                    case 3:
                        if (__type == WireType.Varint)
            {
                            ro = r.ReadBool();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SongOwned { SongId = si, Where = wh, InRotation = ro };
        }

        public static ContractViolation Validate(SongOwned m)
        {
            if (m.SongId is not null && m.SongId.Length > 48) return new ContractViolation(nameof(SongOwned), nameof(SongOwned.SongId), "max_length");
            if (m.Where is not null && m.Where.Length > 64) return new ContractViolation(nameof(SongOwned), nameof(SongOwned.Where), "max_length");
            return null;
        }
        /// <summary>
        /// Fields 1 and 2 match SongOwned in number and type, so bytes written here decode as a
        /// SongOwned with InRotation false. Going the other way, ReadSongUnlocked would skip
        /// SongOwned's field 3.
        /// </summary>
        public static void Write(ProtoWriter w, SongUnlocked m)
        {
            if (!string.IsNullOrEmpty(m.SongId)) w.WriteString(1, m.SongId);
            if (!string.IsNullOrEmpty(m.Where)) w.WriteString(2, m.Where);
        }

        public static SongUnlocked ReadSongUnlocked(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var si = "";
            var wh = "";
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Len)
            {
                            si = r.ReadString();
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Len)
            {
                            wh = r.ReadString();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SongUnlocked { SongId = si, Where = wh };
        }

        public static ContractViolation Validate(SongUnlocked m)
        {
            // Same per-field caps as SongOwned, 48 for SongId and 64 for Where, and the first
            // breach wins.
            if (m.SongId is not null && m.SongId.Length > 48) return new ContractViolation(nameof(SongUnlocked), nameof(SongUnlocked.SongId), "max_length");
            if (m.Where is not null && m.Where.Length > 64) return new ContractViolation(nameof(SongUnlocked), nameof(SongUnlocked.Where), "max_length");
            return null;
        }
        /// <summary>
        /// SystemId is an unsigned varint. Deaths and Escapes are signed Int32 values written only
        /// when non-zero, and Warned is written only when true.
        /// </summary>
        public static void Write(ProtoWriter w, SovereignChart m)
        {
            if (m.SystemId != default) w.WriteUInt32(1, m.SystemId);
            if (m.Warned) w.WriteBool(2, m.Warned);
            if (m.Deaths != default) w.WriteInt32(3, m.Deaths);
            if (m.Escapes != default) w.WriteInt32(4, m.Escapes);
        }

        /// <summary>
        /// Every field arrives as a varint. Field 1 is read with ReadUInt32 and fields 3 and 4 with
        /// ReadInt32, matching the calls in Write.
        /// </summary>
        public static SovereignChart ReadSovereignChart(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var sy = 0u;
            var wa = false;
            var de = 0;
            var es = 0;
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Varint)
            {
                            sy = r.ReadUInt32();
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Varint)
            {
                            wa = r.ReadBool();
                            continue;
                        }
                        break;
                    case 3:
                        if (__type == WireType.Varint)
            {
                            de = r.ReadInt32();
                            continue;
                        }
                        break;
                    case 4:
                        if (__type == WireType.Varint)
            {
                            es = r.ReadInt32();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SovereignChart { SystemId = sy, Warned = wa, Deaths = de, Escapes = es };
        }

        /// <summary>
        /// SovereignChart has no limits, so any decoded chart passes.
        /// </summary>
        public static ContractViolation Validate(SovereignChart m)
        {
            return null;
        }
        public static void Write(ProtoWriter w, SovereignHail m)
        {
            if (m.SystemId != default) w.WriteUInt32(1, m.SystemId);
            if (m.Line != default) w.WriteInt32(2, m.Line);
        }

        public static SovereignHail ReadSovereignHail(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var sy = 0u;
            var li = 0;
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Varint)
            {
                            sy = r.ReadUInt32();
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Varint)
            {
                            li = r.ReadInt32();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SovereignHail { SystemId = sy, Line = li };
        }

        public static ContractViolation Validate(SovereignHail m)
        {
            return null;
        }
        /// <summary>
        /// Code is an enum sent as its int value, Seconds is a Fixed64 double, and Pilot follows
        /// the usual null-or-empty rule for strings.
        /// </summary>
        public static void Write(ProtoWriter w, SovereignNotice m)
        {
            if (m.Code != default) w.WriteInt32(1, (int)m.Code);
            if (!string.IsNullOrEmpty(m.Pilot)) w.WriteString(2, m.Pilot);
            if (m.Seconds != default) w.WriteDouble(3, m.Seconds);
            if (m.Number != default) w.WriteInt32(4, m.Number);
        }

        /// <summary>
        /// Uses all three wire types: varint for Code and Number, Len for Pilot and Fixed64 for
        /// Seconds. Each case checks its own type before it reads.
        /// </summary>
        public static SovereignNotice ReadSovereignNotice(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var co = default(SovereignNoticeCode);
            var pi = "";
            var se = 0d;
            var nu = 0;
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Varint)
            {
                            co = (SovereignNoticeCode)r.ReadInt32();
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Len)
            {
                            pi = r.ReadString();
                            continue;
                        }
                        break;
                    case 3:
                        if (__type == WireType.Fixed64)
            {
                            se = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 4:
                        if (__type == WireType.Varint)
            {
                            nu = r.ReadInt32();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SovereignNotice { Code = co, Pilot = pi, Seconds = se, Number = nu };
        }

        public static ContractViolation Validate(SovereignNotice m)
        {
            // Only Pilot is constrained, to 64 characters. Code, Seconds and Number are accepted
            // whatever their values.
            if (m.Pilot is not null && m.Pilot.Length > 64) return new ContractViolation(nameof(SovereignNotice), nameof(SovereignNotice.Pilot), "max_length");
            return null;
        }
        /// <summary>
        /// Writes up to 21 fields in field-number order. The tick fields are 64-bit varints,
        /// SystemId and Target are unsigned varints, and Stage and Chapter are signed ints. The
        /// booleans appear only when true, and every coordinate, radius and time is a Fixed64
        /// double left out when it equals 0. A station or vault at coordinate 0 therefore looks the
        /// same on the wire as an unset one, and both decode to 0.
        /// </summary>
        public static void Write(ProtoWriter w, SovereignView m)
        {
            if (m.SystemId != default) w.WriteUInt32(1, m.SystemId);
            if (m.ServerTick != default) w.WriteInt64(2, m.ServerTick);
            if (m.SecondsLeft != default) w.WriteDouble(3, m.SecondsLeft);
            if (m.Seconds != default) w.WriteDouble(4, m.Seconds);
            if (m.Rate != default) w.WriteDouble(5, m.Rate);
            if (m.Stage != default) w.WriteInt32(6, m.Stage);
            if (m.Target != default) w.WriteUInt32(7, m.Target);
            if (m.StationX != default) w.WriteDouble(8, m.StationX);
            if (m.StationY != default) w.WriteDouble(9, m.StationY);
            if (m.StationRadius != default) w.WriteDouble(10, m.StationRadius);
            if (m.VaultX != default) w.WriteDouble(11, m.VaultX);
            if (m.VaultY != default) w.WriteDouble(12, m.VaultY);
            if (m.VaultOpen) w.WriteBool(13, m.VaultOpen);
            if (m.Carrying) w.WriteBool(14, m.Carrying);
            if (m.GraceLeft != default) w.WriteDouble(15, m.GraceLeft);
            if (m.ShotTick != default) w.WriteInt64(16, m.ShotTick);
            if (m.ShotFromX != default) w.WriteDouble(17, m.ShotFromX);
            if (m.ShotFromY != default) w.WriteDouble(18, m.ShotFromY);
            if (m.ShotToX != default) w.WriteDouble(19, m.ShotToX);
            if (m.ShotToY != default) w.WriteDouble(20, m.ShotToY);
            if (m.Chapter != default) w.WriteInt32(21, m.Chapter);
        }

        /// <summary>
        /// Each local holds the default that Write leaves out, and each case pairs a field number
        /// with the wire type Write uses for it. A field added or renumbered in one of the two
        /// methods has to be changed in the other as well.
        /// </summary>
        public static SovereignView ReadSovereignView(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var systemId = 0u;
            var serverTick = 0L;
            var secondsLeft = 0d;
            var seconds = 0d;
            var rate = 0d;
            var stage = 0;
            var target = 0u;
            var stationX = 0d;
            var stationY = 0d;
            var stationRadius = 0d;
            var vaultX = 0d;
            var vaultY = 0d;
            var vaultOpen = false;
            var carrying = false;
            var graceLeft = 0d;
            var shotTick = 0L;
            var shotFromX = 0d;
            var shotFromY = 0d;
            var shotToX = 0d;
            var shotToY = 0d;
            var chapter = 0;
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Varint)
            {
                            systemId = r.ReadUInt32();
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Varint)
            {
                            // ServerTick is read with ReadInt64, matching WriteInt64, so tick
                            // values keep their full 64-bit range.
                            serverTick = r.ReadInt64();
                            continue;
                        }
                        break;
                    case 3:
                        if (__type == WireType.Fixed64)
            {
                            secondsLeft = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 4:
                        if (__type == WireType.Fixed64)
            {
                            seconds = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 5:
                        if (__type == WireType.Fixed64)
            {
                            rate = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 6:
                        if (__type == WireType.Varint)
            {
                            stage = r.ReadInt32();
                            continue;
                        }
                        break;
                    case 7:
                        if (__type == WireType.Varint)
            {
                            target = r.ReadUInt32();
                            continue;
                        }
                        break;
                    case 8:
                        if (__type == WireType.Fixed64)
            {
                            stationX = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 9:
                        if (__type == WireType.Fixed64)
            {
                            stationY = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 10:
                        if (__type == WireType.Fixed64)
            {
                            stationRadius = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 11:
                        if (__type == WireType.Fixed64)
            {
                            vaultX = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 12:
                        if (__type == WireType.Fixed64)
            {
                            vaultY = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 13:
                        if (__type == WireType.Varint)
            {
                            vaultOpen = r.ReadBool();
                            continue;
                        }
                        break;
                    case 14:
                        if (__type == WireType.Varint)
            {
                            carrying = r.ReadBool();
                            continue;
                        }
                        break;
                    case 15:
                        if (__type == WireType.Fixed64)
            {
                            graceLeft = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 16:
                        if (__type == WireType.Varint)
            {
                            // ShotTick is also 64-bit. Its shot coordinates in fields 17 to 20 are
                            // independent doubles, and any of them may be absent and read as 0.
                            shotTick = r.ReadInt64();
                            continue;
                        }
                        break;
                    case 17:
                        if (__type == WireType.Fixed64)
            {
                            shotFromX = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 18:
                        if (__type == WireType.Fixed64)
            {
                            shotFromY = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 19:
                        if (__type == WireType.Fixed64)
            {
                            shotToX = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 20:
                        if (__type == WireType.Fixed64)
            {
                            shotToY = r.ReadDouble();
                            continue;
                        }
                        break;
                    case 21:
                        if (__type == WireType.Varint)
            {
                            chapter = r.ReadInt32();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new SovereignView
            {
                SystemId = systemId,
                ServerTick = serverTick,
                SecondsLeft = secondsLeft,
                Seconds = seconds,
                Rate = rate,
                Stage = stage,
                Target = target,
                StationX = stationX,
                StationY = stationY,
                StationRadius = stationRadius,
                VaultX = vaultX,
                VaultY = vaultY,
                VaultOpen = vaultOpen,
                Carrying = carrying,
                GraceLeft = graceLeft,
                ShotTick = shotTick,
                ShotFromX = shotFromX,
                ShotFromY = shotFromY,
                ShotToX = shotToX,
                ShotToY = shotToY,
                Chapter = chapter
            };
        }

        /// <summary>
        /// SovereignView has no limits, so any decoded view passes.
        /// </summary>
        public static ContractViolation Validate(SovereignView m)
        {
            return null;
        }
        public static void Write(ProtoWriter w, StandingQuery m)
        {
            // StandingQuery carries only a CommandId, which is left out when it is Guid.Empty.
            if (m.CommandId != default) w.WriteGuid(1, m.CommandId);
        }

        /// <summary>
        /// A buffer without field 1, including an empty buffer, yields CommandId Guid.Empty.
        /// </summary>
        public static StandingQuery ReadStandingQuery(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var id = default(Guid);
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Len)
            {
                            id = r.ReadGuid();
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            return new StandingQuery { CommandId = id };
        }

        public static ContractViolation Validate(StandingQuery m)
        {
            return null;
        }
        public static void Write(ProtoWriter w, StandingView m)
        {
            // Four repeated nested-message fields (1, 4, 5 and 6) each go through WriteMessage
            // with the Write overload for their own item type. CivWars entries are written one
            // string per field-7 entry with no empty-string filter. Primary and
            // PrimaryFreeUnixSeconds are single values left out at their defaults.
            if (m.Factions is not null) foreach (var item in m.Factions) w.WriteMessage(1, item, static (s, x) => Write(s, x));
            if (!string.IsNullOrEmpty(m.Primary)) w.WriteString(2, m.Primary);
            if (m.PrimaryFreeUnixSeconds != default) w.WriteInt64(3, m.PrimaryFreeUnixSeconds);
            if (m.Wanted is not null) foreach (var item in m.Wanted) w.WriteMessage(4, item, static (s, x) => Write(s, x));
            if (m.Protection is not null) foreach (var item in m.Protection) w.WriteMessage(5, item, static (s, x) => Write(s, x));
            if (m.Peoples is not null) foreach (var item in m.Peoples) w.WriteMessage(6, item, static (s, x) => Write(s, x));
            if (m.CivWars is not null) foreach (var item in m.CivWars) w.WriteString(7, item);
        }

        /// <summary>
        /// Entries of different repeated fields may interleave on the wire. Each entry is appended
        /// to the list for its field number, so order within a field is kept, while order across
        /// fields is not recorded.
        /// </summary>
        public static StandingView ReadStandingView(ReadOnlySpan<byte> data)
        {
            var r = new ProtoReader(data);
            var fa = new System.Collections.Generic.List<FactionStandingInfo>();
            var pr = "";
            // pr2 holds field 3, read as a 64-bit varint into PrimaryFreeUnixSeconds, and pr3
            // collects the field-5 entries that become Protection.
            var pr2 = default(long);
            var wa = new System.Collections.Generic.List<WantedInfo>();
            var pr3 = new System.Collections.Generic.List<ProtectionInfo>();
            var pe = new System.Collections.Generic.List<PeopleSpaceInfo>();
            var ci = new System.Collections.Generic.List<string>();
            while (r.TryReadTag(out var __field, out var __type))
            {
                switch (__field)
                {
                    case 1:
                        if (__type == WireType.Len)
            {
                            // ReadFactionStandingInfo decodes only the slice that ReadBytesSpan
                            // returns. Fields 4, 5 and 6 follow the same pattern, each with its
                            // own Read method.
                            fa.Add(ReadFactionStandingInfo(r.ReadBytesSpan()));
                            continue;
                        }
                        break;
                    case 2:
                        if (__type == WireType.Len)
            {
                            pr = r.ReadString();
                            continue;
                        }
                        break;
                    case 3:
                        if (__type == WireType.Varint)
            {
                            pr2 = r.ReadInt64();
                            continue;
                        }
                        break;
                    case 4:
                        if (__type == WireType.Len)
            {
                            wa.Add(ReadWantedInfo(r.ReadBytesSpan()));
                            continue;
                        }
                        break;
                    case 5:
                        if (__type == WireType.Len)
            {
                            pr3.Add(ReadProtectionInfo(r.ReadBytesSpan()));
                            continue;
                        }
                        break;
                    case 6:
                        if (__type == WireType.Len)
            {
                            pe.Add(ReadPeopleSpaceInfo(r.ReadBytesSpan()));
                            continue;
                        }
                        break;
                    case 7:
                        if (__type == WireType.Len)
            {
                            // Each field-7 string is appended as it is, so empty or repeated names
                            // are kept just as they appear on the wire.
                            ci.Add(r.ReadString());
                            continue;
                        }
                        break;
                }

                r.Skip(__type);
            }

            // The lists are copied into arrays, so every repeated property of the result is
            // non-null and empty when its field never appeared. Primary is "" when field 2 was
            // absent.
            return new StandingView
            {
                Factions = fa.ToArray(),
                Primary = pr,
                PrimaryFreeUnixSeconds = pr2,
                Wanted = wa.ToArray(),
                Protection = pr3.ToArray(),
                Peoples = pe.ToArray(),
                CivWars = ci.ToArray()
            };
        }
    }
}
