/*
 * Encodes, decodes and bounds-checks contract messages in a protobuf-style wire format of field
 * numbers and wire types, with a Write, a Read and a Validate method per message type. Write emits
 * each field under a fixed number only when it differs from its default, with one entry per
 * element for arrays and one nested message per element for message arrays. Each Read walks the
 * tags with a ProtoReader, keeps a field only when its wire type matches, and skips everything
 * else. It decodes nested messages with the element type's own Read on a byte span, and builds the
 * object once the input is used up. Validate returns the first string-length or array-count
 * violation it meets as a ContractViolation, or null, and container types check counts before
 * recursing into elements. Reading never calls Validate, so bounds hold only for objects that a
 * caller validates after decoding.
 */
#pragma warning disable CS8073
#nullable enable
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

/// <summary>Reads, writes and checks the contract messages.</summary>
public static partial class Wire
{
    /// <summary>Decode a LexiconInfo.</summary>
    public static So.Contracts.LexiconInfo ReadLexiconInfo(ReadOnlySpan<byte> data)
    {
        // Each local below starts at its type's default, so a field absent from the input decodes
        // to zero, false or an empty Guid. The string locals start as empty strings rather than
        // null, so a decoded LexiconInfo never carries a null Label, Region or OfficeNew.
        var r = new ProtoReader(data);
        var itemId = default(Guid);
        var label = "";
        var language = 0u;
        var readable = false;
        var entries = 0;
        var topQuality = 0.0;
        var region = "";
        var newEntries = 0;
        var coverageAfter = 0.0;
        var coverageNow = 0.0;
        var officeOffer = 0L;
        var officeNew = "";
        // TryReadTag yields the field number and wire type of each tag until the input runs out. A
        // field that appears twice is simply read again, so for scalar fields the last occurrence
        // wins. For example, field 2 sent as "a" and then as "b" gives Label "b".
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    // Each case accepts its field only under the expected wire type. The same
                    // field number with any other wire type falls through via goto default and is
                    // skipped, and the local keeps its earlier value. The Guid is carried as a
                    // length-delimited field, not as a fixed-width one.
                    if (wire == WireType.Len)
                    {
                        itemId = r.ReadGuid();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Len)
                    {
                        label = r.ReadString();
                        break;
                    }
                    goto default;
                case 3:
                    if (wire == WireType.Varint)
                    {
                        // Language is unsigned, so it is read with ReadUInt32 rather than the
                        // signed reader that the int fields use.
                        language = r.ReadUInt32();
                        break;
                    }
                    goto default;
                case 4:
                    if (wire == WireType.Varint)
                    {
                        readable = r.ReadBool();
                        break;
                    }
                    goto default;
                case 5:
                    if (wire == WireType.Varint)
                    {
                        entries = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 6:
                    // TopQuality, and CoverageAfter and CoverageNow below, are taken only from
                    // Fixed64 entries. A varint sent under field 6, 9 or 10 goes to default and is
                    // skipped, and the value stays 0.0.
                    if (wire == WireType.Fixed64)
                    {
                        topQuality = r.ReadDouble();
                        break;
                    }
                    goto default;
                case 7:
                    if (wire == WireType.Len)
                    {
                        region = r.ReadString();
                        break;
                    }
                    goto default;
                case 8:
                    if (wire == WireType.Varint)
                    {
                        newEntries = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 9:
                    if (wire == WireType.Fixed64)
                    {
                        coverageAfter = r.ReadDouble();
                        break;
                    }
                    goto default;
                case 10:
                    if (wire == WireType.Fixed64)
                    {
                        coverageNow = r.ReadDouble();
                        break;
                    }
                    goto default;
                case 11:
                    if (wire == WireType.Varint)
                    {
                        // OfficeOffer is 64-bit and is read with ReadInt64, so values beyond the
                        // int range come through whole.
                        officeOffer = r.ReadInt64();
                        break;
                    }
                    goto default;
                case 12:
                    if (wire == WireType.Len)
                    {
                        officeNew = r.ReadString();
                        break;
                    }
                    goto default;
                // Unknown field numbers also land here, together with known numbers that arrive
                // under the wrong wire type. Skip consumes the payload that matches the given wire
                // type, so the next TryReadTag starts on a tag and not inside a payload.
                default:
                    r.Skip(wire);
                    break;
            }
        }
        // The object is built only after the whole input has been read. No bound is checked here,
        // so a 200-character Label decodes without complaint and is caught only when the caller
        // runs Validate.
        return new So.Contracts.LexiconInfo
        {
            ItemId = itemId,
            Label = label,
            Language = language,
            Readable = readable,
            Entries = entries,
            TopQuality = topQuality,
            Region = region,
            NewEntries = newEntries,
            CoverageAfter = coverageAfter,
            CoverageNow = coverageNow,
            OfficeOffer = officeOffer,
            OfficeNew = officeNew,
        };
    }

    /// <summary>Check a LexiconInfo against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LexiconInfo m)
    {
        // The checks run in a fixed order and return at the first hit. A message with a
        // 70-character Label and an 80-character Region therefore reports only Label. Length is
        // the string's UTF-16 code-unit count, and the limits are inclusive: 64 passes and 65
        // fails for Label and Region, and 96 passes for OfficeNew. A null string does not match
        // the pattern and passes.
        if (m.Label is { Length: > 64 })
            return new ContractViolation("LexiconInfo", "Label", "max_length");
        if (m.Region is { Length: > 64 })
            return new ContractViolation("LexiconInfo", "Region", "max_length");
        if (m.OfficeNew is { Length: > 96 })
            return new ContractViolation("LexiconInfo", "OfficeNew", "max_length");
        // Null means every bound holds; a caller gets at most one violation per call and must fix
        // it and validate again to find the next one.
        return null;
    }

    /// <summary>Encode a LexiconQuery.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LexiconQuery m)
    {
    }

    /// <summary>Decode a LexiconQuery.</summary>
    public static So.Contracts.LexiconQuery ReadLexiconQuery(ReadOnlySpan<byte> data)
    {
        // LexiconQuery sets no properties, so the loop only steps past whatever tags are present,
        // each through Skip. The result is a new LexiconQuery with default properties, whatever
        // field numbers the input carried.
        var r = new ProtoReader(data);
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LexiconQuery
        {
        };
    }

    /// <summary>Check a LexiconQuery against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LexiconQuery m)
    {
        // LexiconQuery has no bounded field, so this check returns null for every message.
        return null;
    }

    /// <summary>Encode a LexiconResult.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LexiconResult m)
    {
        // Every field is written only when it differs from its default, and the decoder starts
        // each local at that same default, so leaving a field out loses nothing. A result whose
        // fields are all default writes nothing at all.
        if (m.CommandId != default)
        {
            w.WriteGuid(1, m.CommandId);
        }
        if (m.Code != default)
        {
            // The enum goes out as its int value through the same varint path as the other int
            // fields.
            w.WriteInt32(2, (int)m.Code);
        }
        if (m.Entries != default)
        {
            w.WriteInt32(3, m.Entries);
        }
        if (m.Credits != default)
        {
            // Credits and Balance are 64-bit on both sides, written with WriteInt64 and read back
            // with ReadInt64.
            w.WriteInt64(4, m.Credits);
        }
        if (m.Balance != default)
        {
            w.WriteInt64(5, m.Balance);
        }
    }

    /// <summary>Decode a LexiconResult.</summary>
    public static So.Contracts.LexiconResult ReadLexiconResult(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = default(Guid);
        // Code starts at the enum's zero value, which is also the value that Write leaves out.
        var code = default(So.Contracts.LexiconCommandCode);
        var entries = 0;
        var credits = 0L;
        var balance = 0L;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Len)
                    {
                        commandId = r.ReadGuid();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Varint)
                    {
                        // Any int32 read here is cast to LexiconCommandCode without checking that
                        // it names a defined member. A number the enum does not declare is kept as
                        // that raw value and reaches the caller unchanged.
                        code = (So.Contracts.LexiconCommandCode)r.ReadInt32();
                        break;
                    }
                    goto default;
                case 3:
                    if (wire == WireType.Varint)
                    {
                        entries = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 4:
                    if (wire == WireType.Varint)
                    {
                        credits = r.ReadInt64();
                        break;
                    }
                    goto default;
                case 5:
                    if (wire == WireType.Varint)
                    {
                        balance = r.ReadInt64();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LexiconResult
        {
            CommandId = commandId,
            Code = code,
            Entries = entries,
            Credits = credits,
            Balance = balance,
        };
    }

    /// <summary>Check a LexiconResult against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LexiconResult m)
    {
        // None of LexiconResult's fields has a bound, so this check returns null for every
        // message.
        return null;
    }

    /// <summary>Encode a LexiconView.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LexiconView m)
    {
        // Booleans are sent only when true. False is the decoder's starting value, so leaving it
        // out decodes the same.
        if (m.Recording)
        {
            w.WriteBool(1, m.Recording);
        }
        // A null array writes nothing, just as an empty one does. Because the decoder always
        // builds an array, a null Lexicons comes back as an empty array after a round trip.
        if (m.Lexicons is { } _s1)
        {
            foreach (var _item in _s1)
            {
                // Each element is written as its own field-2 nested message. The static lambda
                // captures nothing and calls back into the Write overload that the compiler picks
                // for the element's type, here LexiconInfo. The decoder appends elements in the
                // order their tags appear, so the element order survives the round trip.
                w.WriteMessage(2, _item, static (w, x) => Write(w, x));
            }
        }
        // Texts, Archive, Studies and Devices follow the same pattern under fields 3 to 6. Each
        // uses the Write overload for its own element type.
        if (m.Texts is { } _s2)
        {
            foreach (var _item in _s2)
            {
                w.WriteMessage(3, _item, static (w, x) => Write(w, x));
            }
        }
        if (m.Archive is { } _s3)
        {
            foreach (var _item in _s3)
            {
                w.WriteMessage(4, _item, static (w, x) => Write(w, x));
            }
        }
        if (m.Studies is { } _s4)
        {
            foreach (var _item in _s4)
            {
                w.WriteMessage(5, _item, static (w, x) => Write(w, x));
            }
        }
        if (m.Devices is { } _s5)
        {
            foreach (var _item in _s5)
            {
                w.WriteMessage(6, _item, static (w, x) => Write(w, x));
            }
        }
        if (m.OfficeHere)
        {
            w.WriteBool(7, m.OfficeHere);
        }
        // Backups, RestorableLosses and Cartridges are left out when zero and decode back to zero.
        if (m.Backups != default)
        {
            w.WriteInt32(8, m.Backups);
        }
        if (m.RestorableLosses != default)
        {
            w.WriteInt32(9, m.RestorableLosses);
        }
        if (m.Cartridges != default)
        {
            w.WriteInt32(10, m.Cartridges);
        }
    }

    /// <summary>Decode a LexiconView.</summary>
    public static So.Contracts.LexiconView ReadLexiconView(ReadOnlySpan<byte> data)
    {
        // Each repeated field collects into a list that starts empty. Every array on the result is
        // therefore non-null even when the input has no entries for it.
        var r = new ProtoReader(data);
        var recording = false;
        var lexicons = new List<So.Contracts.LexiconInfo>();
        var texts = new List<So.Contracts.TextItemInfo>();
        var archive = new List<So.Contracts.ArchiveEntryInfo>();
        var studies = new List<So.Contracts.LabStudyInfo>();
        var devices = new List<So.Contracts.TranslatorDeviceInfo>();
        var officeHere = false;
        var backups = 0;
        var restorableLosses = 0;
        var cartridges = 0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Varint)
                    {
                        recording = r.ReadBool();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Len)
                    {
                        // Each field-2 entry adds one element. Its bytes, taken by ReadBytesSpan,
                        // are decoded by ReadLexiconInfo with a separate ProtoReader of its own.
                        // Nothing limits the count while decoding; the limit of 64 is enforced
                        // only by Validate.
                        lexicons.Add(ReadLexiconInfo(r.ReadBytesSpan()));
                        break;
                    }
                    goto default;
                case 3:
                    if (wire == WireType.Len)
                    {
                        // The texts, archive, studies and devices lists are filled the same way,
                        // each through the Read method for its element type.
                        texts.Add(ReadTextItemInfo(r.ReadBytesSpan()));
                        break;
                    }
                    goto default;
                case 4:
                    if (wire == WireType.Len)
                    {
                        archive.Add(ReadArchiveEntryInfo(r.ReadBytesSpan()));
                        break;
                    }
                    goto default;
                case 5:
                    if (wire == WireType.Len)
                    {
                        studies.Add(ReadLabStudyInfo(r.ReadBytesSpan()));
                        break;
                    }
                    goto default;
                case 6:
                    if (wire == WireType.Len)
                    {
                        devices.Add(ReadTranslatorDeviceInfo(r.ReadBytesSpan()));
                        break;
                    }
                    goto default;
                case 7:
                    if (wire == WireType.Varint)
                    {
                        officeHere = r.ReadBool();
                        break;
                    }
                    goto default;
                case 8:
                    if (wire == WireType.Varint)
                    {
                        backups = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 9:
                    if (wire == WireType.Varint)
                    {
                        restorableLosses = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 10:
                    if (wire == WireType.Varint)
                    {
                        cartridges = r.ReadInt32();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        // ToArray turns each list into the array that the contract carries, in the order the
        // entries arrived.
        return new So.Contracts.LexiconView
        {
            Recording = recording,
            Lexicons = lexicons.ToArray(),
            Texts = texts.ToArray(),
            Archive = archive.ToArray(),
            Studies = studies.ToArray(),
            Devices = devices.ToArray(),
            OfficeHere = officeHere,
            Backups = backups,
            RestorableLosses = restorableLosses,
            Cartridges = cartridges,
        };
    }

    /// <summary>Check a LexiconView against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LexiconView m)
    {
        // All count limits are checked before any element, in this order: Lexicons and Texts allow
        // at most 64, Archive and Studies 16, Devices 8. A view with 65 lexicons returns the
        // Lexicons violation without any element being looked at, even if a later list is also too
        // long.
        if (m.Lexicons is { Length: > 64 })
            return new ContractViolation("LexiconView", "Lexicons", "max_length");
        if (m.Texts is { Length: > 64 })
            return new ContractViolation("LexiconView", "Texts", "max_length");
        if (m.Archive is { Length: > 16 })
            return new ContractViolation("LexiconView", "Archive", "max_length");
        if (m.Studies is { Length: > 16 })
            return new ContractViolation("LexiconView", "Studies", "max_length");
        if (m.Devices is { Length: > 8 })
            return new ContractViolation("LexiconView", "Devices", "max_length");
        // Element checks start only after every count check has passed, and they go list by list.
        // The first failing element's violation is returned unchanged, so it names the element's
        // type and field (for example "LexiconInfo", "Label") rather than LexiconView, and it does
        // not say which index failed.
        if (m.Lexicons is { } _s1)
        {
            foreach (var _e in _s1)
            {
                // Overload resolution on the element type picks Validate(LexiconInfo) here.
                if (Validate(_e) is { } _err) return _err;
            }
        }
        if (m.Texts is { } _s2)
        {
            foreach (var _e in _s2)
            {
                // The Texts, Archive, Studies and Devices loops call the Validate overload for
                // their own element type in the same way.
                if (Validate(_e) is { } _err) return _err;
            }
        }
        if (m.Archive is { } _s3)
        {
            foreach (var _e in _s3)
            {
                if (Validate(_e) is { } _err) return _err;
            }
        }
        if (m.Studies is { } _s4)
        {
            foreach (var _e in _s4)
            {
                if (Validate(_e) is { } _err) return _err;
            }
        }
        if (m.Devices is { } _s5)
        {
            foreach (var _e in _s5)
            {
                if (Validate(_e) is { } _err) return _err;
            }
        }
        return null;
    }

    /// <summary>Encode a LightBeam.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LightBeam m)
    {
        // ShipId is unsigned and goes through WriteUInt32, matching ReadUInt32 in the decoder.
        if (m.ShipId != default)
        {
            w.WriteUInt32(1, m.ShipId);
        }
        if (m.On)
        {
            w.WriteBool(2, m.On);
        }
        if (m.Aim != default)
        {
            w.WriteInt32(3, m.Aim);
        }
        if (m.RangeM != default)
        {
            w.WriteInt32(4, m.RangeM);
        }
        if (m.ConeDeg != default)
        {
            w.WriteInt32(5, m.ConeDeg);
        }
        if (m.People != default)
        {
            // People goes out as its int value. The decoder casts it back without checking that
            // the enum defines it.
            w.WriteInt32(6, (int)m.People);
        }
    }

    /// <summary>Decode a LightBeam.</summary>
    public static So.Contracts.LightBeam ReadLightBeam(ReadOnlySpan<byte> data)
    {
        // Each local starts at the default that Write leaves out, so fields missing from the input
        // decode to zero, false or the enum's zero value.
        var r = new ProtoReader(data);
        var shipId = 0u;
        var on = false;
        var aim = 0;
        var rangeM = 0;
        var coneDeg = 0;
        var people = default(So.Contracts.LightPeopleCode);
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Varint)
                    {
                        shipId = r.ReadUInt32();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Varint)
                    {
                        on = r.ReadBool();
                        break;
                    }
                    goto default;
                case 3:
                    if (wire == WireType.Varint)
                    {
                        aim = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 4:
                    if (wire == WireType.Varint)
                    {
                        rangeM = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 5:
                    if (wire == WireType.Varint)
                    {
                        coneDeg = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 6:
                    if (wire == WireType.Varint)
                    {
                        // Any int32 becomes a LightPeopleCode here, including numbers that the
                        // enum does not name.
                        people = (So.Contracts.LightPeopleCode)r.ReadInt32();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LightBeam
        {
            ShipId = shipId,
            On = on,
            Aim = aim,
            RangeM = rangeM,
            ConeDeg = coneDeg,
            People = people,
        };
    }

    /// <summary>Check a LightBeam against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LightBeam m)
    {
        // Aim, RangeM and ConeDeg have no range check, so any int passes, negatives included, and
        // this check returns null for every beam.
        return null;
    }

    /// <summary>Encode a LightBeams.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LightBeams m)
    {
        if (m.Beams is { } _s1)
        {
            foreach (var _item in _s1)
            {
                // Each beam becomes its own field-1 nested message, encoded by Write(LightBeam)
                // through the static callback.
                w.WriteMessage(1, _item, static (w, x) => Write(w, x));
            }
        }
    }

    /// <summary>Decode a LightBeams.</summary>
    public static So.Contracts.LightBeams ReadLightBeams(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var beams = new List<So.Contracts.LightBeam>();
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Len)
                    {
                        // Each field-1 entry decodes its byte span as one LightBeam, appended in
                        // arrival order. The count is not limited here.
                        beams.Add(ReadLightBeam(r.ReadBytesSpan()));
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LightBeams
        {
            Beams = beams.ToArray(),
        };
    }

    /// <summary>Check a LightBeams against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LightBeams m)
    {
        // At most 64 beams are allowed, and the count is checked first. Validate(LightBeam) always
        // returns null, so in practice only the count check can fail this message.
        if (m.Beams is { Length: > 64 })
            return new ContractViolation("LightBeams", "Beams", "max_length");
        if (m.Beams is { } _s1)
        {
            foreach (var _e in _s1)
            {
                if (Validate(_e) is { } _err) return _err;
            }
        }
        return null;
    }

    /// <summary>Encode a LightDroneFire.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LightDroneFire m)
    {
        // Aim and Distance are left out when zero and decode back to zero.
        if (m.Aim != default)
        {
            w.WriteInt32(1, m.Aim);
        }
        if (m.Distance != default)
        {
            w.WriteInt32(2, m.Distance);
        }
    }

    /// <summary>Decode a LightDroneFire.</summary>
    public static So.Contracts.LightDroneFire ReadLightDroneFire(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var aim = 0;
        var distance = 0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Varint)
                    {
                        aim = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Varint)
                    {
                        distance = r.ReadInt32();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LightDroneFire
        {
            Aim = aim,
            Distance = distance,
        };
    }

    /// <summary>Check a LightDroneFire against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LightDroneFire m)
    {
        // Neither Aim nor Distance is bounded, so this check returns null for every message.
        return null;
    }

    /// <summary>Encode a LightDrones.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LightDrones m)
    {
        if (m.Burning is { } _s1)
        {
            foreach (var _item in _s1)
            {
                // Each double is written as a separate field-1 entry, one per element, rather than
                // as a single length-delimited block.
                w.WriteDouble(1, _item);
            }
        }
    }

    /// <summary>Decode a LightDrones.</summary>
    public static So.Contracts.LightDrones ReadLightDrones(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var burning = new List<double>();
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    // Only Fixed64 entries are added. A field 1 that arrives as one
                    // length-delimited block has wire type Len, goes to default and is skipped,
                    // which leaves Burning empty.
                    if (wire == WireType.Fixed64)
                    {
                        burning.Add(r.ReadDouble());
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LightDrones
        {
            Burning = burning.ToArray(),
        };
    }

    /// <summary>Check a LightDrones against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LightDrones m)
    {
        // Up to 128 values pass. The values themselves are not checked.
        if (m.Burning is { Length: > 128 })
            return new ContractViolation("LightDrones", "Burning", "max_length");
        return null;
    }

    /// <summary>Encode a LightSet.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LightSet m)
    {
        // On is sent only when true, and Aim only when non-zero, so an unset light with aim 0
        // encodes to nothing.
        if (m.On)
        {
            w.WriteBool(1, m.On);
        }
        if (m.Aim != default)
        {
            w.WriteInt32(2, m.Aim);
        }
    }

    /// <summary>Decode a LightSet.</summary>
    public static So.Contracts.LightSet ReadLightSet(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var on = false;
        var aim = 0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Varint)
                    {
                        on = r.ReadBool();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Varint)
                    {
                        aim = r.ReadInt32();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LightSet
        {
            On = on,
            Aim = aim,
        };
    }

    /// <summary>Check a LightSet against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LightSet m)
    {
        // LightSet has no bounded field, so this check returns null for every message.
        return null;
    }

    /// <summary>Encode a LivingHullInfo.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LivingHullInfo m)
    {
        if (m.Organic)
        {
            w.WriteBool(1, m.Organic);
        }
        if (m.Minutes != default)
        {
            // The comparison is against 0.0. Because -0.0 equals 0.0 it is not written and decodes
            // as 0.0, while NaN is not equal to zero and is written.
            w.WriteDouble(2, m.Minutes);
        }
        if (m.Maturity != default)
        {
            w.WriteInt32(3, m.Maturity);
        }
        if (m.MaturityShown)
        {
            w.WriteBool(4, m.MaturityShown);
        }
        if (m.Slots != default)
        {
            w.WriteInt32(5, m.Slots);
        }
        if (m.Biohacks is { } _s1)
        {
            foreach (var _item in _s1)
            {
                // List elements are passed to WriteString without the emptiness test that scalar
                // string fields get, and each element is its own field-6 entry, in array order.
                w.WriteString(6, _item);
            }
        }
        if (m.Scars is { } _s2)
        {
            foreach (var _item in _s2)
            {
                // Scars are written the same way under field 7, independently of Biohacks.
                w.WriteString(7, _item);
            }
        }
        if (m.ScarsShown)
        {
            w.WriteBool(8, m.ScarsShown);
        }
        if (m.GraftHere)
        {
            w.WriteBool(9, m.GraftHere);
        }
        if (m.Basin)
        {
            w.WriteBool(10, m.Basin);
        }
    }

    /// <summary>Decode a LivingHullInfo.</summary>
    public static So.Contracts.LivingHullInfo ReadLivingHullInfo(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var organic = false;
        var minutes = 0.0;
        var maturity = 0;
        var maturityShown = false;
        var slots = 0;
        // Both string lists start empty, so Biohacks and Scars on the result are non-null arrays
        // even when the input has no field 6 or 7.
        var biohacks = new List<string>();
        var scars = new List<string>();
        var scarsShown = false;
        var graftHere = false;
        var basin = false;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Varint)
                    {
                        organic = r.ReadBool();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Fixed64)
                    {
                        minutes = r.ReadDouble();
                        break;
                    }
                    goto default;
                case 3:
                    if (wire == WireType.Varint)
                    {
                        maturity = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 4:
                    if (wire == WireType.Varint)
                    {
                        maturityShown = r.ReadBool();
                        break;
                    }
                    goto default;
                case 5:
                    if (wire == WireType.Varint)
                    {
                        slots = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 6:
                    if (wire == WireType.Len)
                    {
                        // Each length-delimited field-6 entry appends one string; a field 6 under
                        // any other wire type is skipped.
                        biohacks.Add(r.ReadString());
                        break;
                    }
                    goto default;
                case 7:
                    if (wire == WireType.Len)
                    {
                        scars.Add(r.ReadString());
                        break;
                    }
                    goto default;
                case 8:
                    if (wire == WireType.Varint)
                    {
                        scarsShown = r.ReadBool();
                        break;
                    }
                    goto default;
                case 9:
                    if (wire == WireType.Varint)
                    {
                        graftHere = r.ReadBool();
                        break;
                    }
                    goto default;
                case 10:
                    if (wire == WireType.Varint)
                    {
                        basin = r.ReadBool();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LivingHullInfo
        {
            Organic = organic,
            Minutes = minutes,
            Maturity = maturity,
            MaturityShown = maturityShown,
            Slots = slots,
            Biohacks = biohacks.ToArray(),
            Scars = scars.ToArray(),
            ScarsShown = scarsShown,
            GraftHere = graftHere,
            Basin = basin,
        };
    }

    /// <summary>Check a LivingHullInfo against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LivingHullInfo m)
    {
        // These are element counts, not string lengths: at most 4 biohacks and 64 scars. The
        // length of each string is not checked, and Biohacks is tested first.
        if (m.Biohacks is { Length: > 4 })
            return new ContractViolation("LivingHullInfo", "Biohacks", "max_length");
        if (m.Scars is { Length: > 64 })
            return new ContractViolation("LivingHullInfo", "Scars", "max_length");
        return null;
    }

    /// <summary>Encode a LoadCraft.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LoadCraft m)
    {
        if (m.CommandId != default)
        {
            w.WriteGuid(1, m.CommandId);
        }
        // CraftId is written only when it is neither null nor empty. The decoder's craftId starts
        // as an empty string, so a decoded LoadCraft never holds null here.
        if (!string.IsNullOrEmpty(m.CraftId))
        {
            w.WriteString(2, m.CraftId);
        }
        if (m.Count != default)
        {
            w.WriteInt32(3, m.Count);
        }
        if (m.Unload)
        {
            // Unload is sent only when true, and Count only when non-zero; both decode back to
            // their defaults when absent.
            w.WriteBool(4, m.Unload);
        }
    }

    /// <summary>Decode a LoadCraft.</summary>
    public static So.Contracts.LoadCraft ReadLoadCraft(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = default(Guid);
        var craftId = "";
        var count = 0;
        var unload = false;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Len)
                    {
                        commandId = r.ReadGuid();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Len)
                    {
                        craftId = r.ReadString();
                        break;
                    }
                    goto default;
                case 3:
                    if (wire == WireType.Varint)
                    {
                        count = r.ReadInt32();
                        break;
                    }
                    goto default;
                case 4:
                    if (wire == WireType.Varint)
                    {
                        unload = r.ReadBool();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LoadCraft
        {
            CommandId = commandId,
            CraftId = craftId,
            Count = count,
            Unload = unload,
        };
    }

    /// <summary>Check a LoadCraft against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LoadCraft m)
    {
        // The limit is inclusive: a 64-character CraftId passes and 65 fails. Count has no bound,
        // so negative counts pass.
        if (m.CraftId is { Length: > 64 })
            return new ContractViolation("LoadCraft", "CraftId", "max_length");
        return null;
    }

    /// <summary>Encode a LoadFromStorage.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LoadFromStorage m)
    {
        if (m.CommandId != default)
        {
            w.WriteGuid(1, m.CommandId);
        }
        // Item follows the same rule as other scalar strings: it is left out when null or empty.
        if (!string.IsNullOrEmpty(m.Item))
        {
            w.WriteString(2, m.Item);
        }
        if (m.Quantity != default)
        {
            // Quantity is a double, so the decoder accepts it only as a Fixed64 entry; 0.0 and
            // -0.0 are both left out.
            w.WriteDouble(3, m.Quantity);
        }
    }

    /// <summary>Decode a LoadFromStorage.</summary>
    public static So.Contracts.LoadFromStorage ReadLoadFromStorage(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = default(Guid);
        var item = "";
        var quantity = 0.0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Len)
                    {
                        commandId = r.ReadGuid();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Len)
                    {
                        item = r.ReadString();
                        break;
                    }
                    goto default;
                case 3:
                    if (wire == WireType.Fixed64)
                    {
                        quantity = r.ReadDouble();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LoadFromStorage
        {
            CommandId = commandId,
            Item = item,
            Quantity = quantity,
        };
    }

    /// <summary>Check a LoadFromStorage against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LoadFromStorage m)
    {
        // Item is limited to 64 UTF-16 code units. Quantity has no bound here, so negative or NaN
        // quantities pass.
        if (m.Item is { Length: > 64 })
            return new ContractViolation("LoadFromStorage", "Item", "max_length");
        return null;
    }

    /// <summary>Encode a LoadLayout.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LoadLayout m)
    {
        if (m.CommandId != default)
        {
            w.WriteGuid(1, m.CommandId);
        }
        if (m.Slot != default)
        {
            // Slot is left out when zero and decodes back to zero.
            w.WriteInt32(2, m.Slot);
        }
    }

    /// <summary>Decode a LoadLayout.</summary>
    public static So.Contracts.LoadLayout ReadLoadLayout(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = default(Guid);
        var slot = 0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Len)
                    {
                        commandId = r.ReadGuid();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Varint)
                    {
                        slot = r.ReadInt32();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LoadLayout
        {
            CommandId = commandId,
            Slot = slot,
        };
    }

    /// <summary>Check a LoadLayout against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LoadLayout m)
    {
        // Slot has no range check, so any int passes and this check returns null for every
        // message.
        return null;
    }

    /// <summary>Encode a LockStatus.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LockStatus m)
    {
        if (m.CommandId != default)
        {
            w.WriteGuid(1, m.CommandId);
        }
        // Ships and ReadyTicks are written as separate repeated fields 2 and 3, one varint entry
        // per element in array order. Their lengths need not match, and neither Write nor Validate
        // compares them.
        if (m.Ships is { } _s1)
        {
            foreach (var _item in _s1)
            {
                w.WriteUInt32(2, _item);
            }
        }
        if (m.ReadyTicks is { } _s2)
        {
            foreach (var _item in _s2)
            {
                w.WriteInt64(3, _item);
            }
        }
        if (m.Allowed != default)
        {
            // Allowed is left out when zero.
            w.WriteInt32(4, m.Allowed);
        }
    }

    /// <summary>Decode a LockStatus.</summary>
    public static So.Contracts.LockStatus ReadLockStatus(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        var commandId = default(Guid);
        var ships = new List<uint>();
        var readyTicks = new List<long>();
        var allowed = 0;
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Len)
                    {
                        commandId = r.ReadGuid();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Varint)
                    {
                        // Each varint field-2 entry appends one ship. A length-delimited field 2
                        // goes to default and is skipped, so Ships stays empty in that case.
                        ships.Add(r.ReadUInt32());
                        break;
                    }
                    goto default;
                case 3:
                    if (wire == WireType.Varint)
                    {
                        // ReadyTicks entries are read as 64-bit values and appended in arrival
                        // order, independently of Ships.
                        readyTicks.Add(r.ReadInt64());
                        break;
                    }
                    goto default;
                case 4:
                    if (wire == WireType.Varint)
                    {
                        allowed = r.ReadInt32();
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LockStatus
        {
            CommandId = commandId,
            Ships = ships.ToArray(),
            ReadyTicks = readyTicks.ToArray(),
            Allowed = allowed,
        };
    }

    /// <summary>Check a LockStatus against its bounds.</summary>
    public static ContractViolation? Validate(So.Contracts.LockStatus m)
    {
        // Each array may hold at most 3 entries, checked separately: Ships is checked first, then
        // ReadyTicks. Two ships paired with three ticks passes.
        if (m.Ships is { Length: > 3 })
            return new ContractViolation("LockStatus", "Ships", "max_length");
        if (m.ReadyTicks is { Length: > 3 })
            return new ContractViolation("LockStatus", "ReadyTicks", "max_length");
        return null;
    }

    /// <summary>Encode a LockTargets.</summary>
    public static void Write(ProtoWriter w, So.Contracts.LockTargets m)
    {
        if (m.CommandId != default)
        {
            w.WriteGuid(1, m.CommandId);
        }
        // Each ship is its own field-2 varint entry. A null Ships array writes nothing, just as an
        // empty one does.
        if (m.Ships is { } _s1)
        {
            foreach (var _item in _s1)
            {
                w.WriteUInt32(2, _item);
            }
        }
    }

    /// <summary>Decode a LockTargets.</summary>
    public static So.Contracts.LockTargets ReadLockTargets(ReadOnlySpan<byte> data)
    {
        // The decoder mirrors Write(LockTargets): CommandId must arrive length-delimited and each
        // ship as a varint, and anything else is skipped.
        var r = new ProtoReader(data);
        var commandId = default(Guid);
        var ships = new List<uint>();
        while (r.TryReadTag(out var field, out var wire))
        {
            switch (field)
            {
                case 1:
                    if (wire == WireType.Len)
                    {
                        commandId = r.ReadGuid();
                        break;
                    }
                    goto default;
                case 2:
                    if (wire == WireType.Varint)
                    {
                        // Each varint field-2 entry appends one ship. Nothing limits how many are
                        // collected while decoding.
                        ships.Add(r.ReadUInt32());
                        break;
                    }
                    goto default;
                default:
                    r.Skip(wire);
                    break;
            }
        }
        return new So.Contracts.LockTargets
        {
            CommandId = commandId,
            Ships = ships.ToArray(),
        };
    }
}
