/*
 * Encodes, decodes and checks a set of messages in a tagged, protobuf-style wire format. For each
 * message type, a Write overload emits the fields that are not at their default under fixed field
 * numbers, a Read method rebuilds the message from a byte span, and a Validate overload enforces
 * length limits. Write and Read must agree on each field's number and wire type, because Read
 * accepts a field only when both match and passes anything else to Skip. Defaults are omitted on
 * write and restored by Read's initial locals, so they survive a round trip without being sent.
 * Read never calls Validate, so callers must run it on decoded messages themselves.
 */
using So.Contracts;
using System.Collections.Generic;

namespace So.Protocol
{
	public static partial class Wire
	{
		/// <summary>
		/// Emits fields 1 to 5 in number order, skipping any that hold their default, so a message
		/// where every field is default produces no bytes. Confirm is written only when true, which
		/// means false is sent as an absent field.
		/// </summary>
		public static void Write(ProtoWriter w, RelocateShip m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			if (m.FleetId != 0u)
			{
				w.WriteUInt32(2, m.FleetId);
			}
			if (m.ToSystem != 0u)
			{
				w.WriteUInt32(3, m.ToSystem);
			}
			if (m.ToBody != 0u)
			{
				w.WriteUInt32(4, m.ToBody);
			}
			if (m.Confirm)
			{
				w.WriteBool(5, m.Confirm);
			}
		}

		/// <summary>
		/// Loops over tags until TryReadTag reports no more data. Each local starts at the same
		/// default that Write omits, so a missing field comes back as Guid.Empty, zero or false. If
		/// a field number appears twice, the later value overwrites the earlier one.
		/// </summary>
		public static RelocateShip ReadRelocateShip(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_FleetId = (uint)0;
			var arr_ToSystem = (uint)0;
			var arr_ToBody = (uint)0;
			var arr_Confirm = false;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					// The GUID is accepted only as a length-delimited field. A field 1 carrying
					// any other wire type falls through to Skip, and CommandId stays Guid.Empty.
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						// continue moves straight to the next tag and bypasses the Skip below,
						// because ReadGuid has already consumed the value.
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_FleetId = r.ReadUInt32();
						continue;
					}
					break;
				case 3:
					if (type == WireType.Varint)
					{
						arr_ToSystem = r.ReadUInt32();
						continue;
					}
					break;
				case 4:
					if (type == WireType.Varint)
					{
						arr_ToBody = r.ReadUInt32();
						continue;
					}
					break;
				case 5:
					if (type == WireType.Varint)
					{
						arr_Confirm = r.ReadBool();
						continue;
					}
					break;
				}
				// Reached for unknown field numbers and for known numbers with an unexpected wire
				// type. Skipping the value keeps the reader aligned on the next tag, so
				// unrecognised fields are ignored rather than treated as errors.
				r.Skip(type);
			}
			return new RelocateShip { CommandId = arr_CommandId, FleetId = arr_FleetId, ToSystem = arr_ToSystem, ToBody = arr_ToBody, Confirm = arr_Confirm };
		}
		/// <summary>
		/// This message has no constraints, so the method returns null, the no-violation result,
		/// for every input. That includes a null m, since m is never dereferenced.
		/// </summary>
		public static ContractViolation Validate(RelocateShip m)
		{
			return null;
		}
		/// <summary>
		/// CommandId is field 7 here but field 1 in the command messages. Field numbers are
		/// assigned per message type, so they cannot be assumed shared across overloads.
		/// </summary>
		public static void Write(ProtoWriter w, RelocationInfo m)
		{
			if (m.FleetId != 0u)
			{
				w.WriteUInt32(1, m.FleetId);
			}
			if (m.ToSystem != 0u)
			{
				w.WriteUInt32(2, m.ToSystem);
			}
			if (m.ToBody != 0u)
			{
				w.WriteUInt32(3, m.ToBody);
			}
			if (m.Fee != 0L)
			{
				w.WriteInt64(4, m.Fee);
			}
			// ArrivesUnix is compared with an int literal that widens to long, so only exactly
			// zero is omitted. Negative values are still written.
			if (m.ArrivesUnix != 0)
			{
				w.WriteInt64(5, m.ArrivesUnix);
			}
			if (m.Quote)
			{
				w.WriteBool(6, m.Quote);
			}
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(7, m.CommandId);
			}
		}

		/// <summary>
		/// Decodes seven optional fields with the same tag loop. CommandId is expected last in
		/// number order, but tags may arrive in any order because each one is matched
		/// independently.
		/// </summary>
		public static RelocationInfo ReadRelocationInfo(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_FleetId = (uint)0;
			var arr_ToSystem = (uint)0;
			var arr_ToBody = (uint)0;
			var arr_Fee = 0L;
			var arr_ArrivesUnix = 0L;
			var arr_Quote = false;
			var arr_CommandId = System.Guid.Empty;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Varint)
					{
						arr_FleetId = r.ReadUInt32();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_ToSystem = r.ReadUInt32();
						continue;
					}
					break;
				case 3:
					if (type == WireType.Varint)
					{
						arr_ToBody = r.ReadUInt32();
						continue;
					}
					break;
				case 4:
					if (type == WireType.Varint)
					{
						// Fee is written with WriteInt64 and read back as a varint with ReadInt64.
						// Both sides must keep this same signed 64-bit pairing for the field.
						arr_Fee = r.ReadInt64();
						continue;
					}
					break;
				case 5:
					if (type == WireType.Varint)
					{
						arr_ArrivesUnix = r.ReadInt64();
						continue;
					}
					break;
				case 6:
					if (type == WireType.Varint)
					{
						arr_Quote = r.ReadBool();
						continue;
					}
					break;
				case 7:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new RelocationInfo { FleetId = arr_FleetId, ToSystem = arr_ToSystem, ToBody = arr_ToBody, Fee = arr_Fee, ArrivesUnix = arr_ArrivesUnix, Quote = arr_Quote, CommandId = arr_CommandId };
		}
		public static ContractViolation Validate(RelocationInfo m)
		{
			return null;
		}
		public static void Write(ProtoWriter w, RemoveAugment m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			// Null and empty Item are both omitted, and ReadRemoveAugment starts Item at the empty
			// string. A null Item therefore comes back as an empty string after a round trip.
			if (!string.IsNullOrEmpty(m.Item))
			{
				w.WriteString(2, m.Item);
			}
		}

		/// <summary>
		/// Reads CommandId and Item. Both are length-delimited fields, so a varint arriving under
		/// either number is skipped.
		/// </summary>
		public static RemoveAugment ReadRemoveAugment(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_Item = "";
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Len)
					{
						arr_Item = r.ReadString();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new RemoveAugment { CommandId = arr_CommandId, Item = arr_Item };
		}
		/// <summary>
		/// Returns a violation naming the message, the field and the max_length rule when Item
		/// exceeds 64 UTF-16 code units; for example, a 65-character Item fails and a 64-character
		/// one passes. A null Item passes, but m itself must not be null because m.Item is read
		/// without a check.
		/// </summary>
		public static ContractViolation Validate(RemoveAugment m)
		{
			var item = m.Item;
			if (item != null && item.Length > 64)
			{
				return new ContractViolation("RemoveAugment", "Item", "max_length");
			}
			return null;
		}
		public static void Write(ProtoWriter w, RemoveModule m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			if (!string.IsNullOrEmpty(m.Socket))
			{
				w.WriteString(2, m.Socket);
			}
			if (m.ToHold)
			{
				w.WriteBool(3, m.ToHold);
			}
		}

		/// <summary>
		/// Socket is read as a string and ToHold as a varint boolean. An absent ToHold decodes as
		/// false, matching Write's omission of false.
		/// </summary>
		public static RemoveModule ReadRemoveModule(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_Socket = "";
			var arr_ToHold = false;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Len)
					{
						arr_Socket = r.ReadString();
						continue;
					}
					break;
				case 3:
					if (type == WireType.Varint)
					{
						arr_ToHold = r.ReadBool();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new RemoveModule { CommandId = arr_CommandId, Socket = arr_Socket, ToHold = arr_ToHold };
		}
		/// <summary>
		/// Uses the same 64-code-unit limit on Socket as the other single-string checks, and
		/// returns null when Socket is null or within the limit.
		/// </summary>
		public static ContractViolation Validate(RemoveModule m)
		{
			var socket = m.Socket;
			if (socket != null && socket.Length > 64)
			{
				return new ContractViolation("RemoveModule", "Socket", "max_length");
			}
			return null;
		}
		public static void Write(ProtoWriter w, RenameLayout m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			// Slot is a signed int. Zero is omitted and reads back as zero, while negative values
			// are written through WriteInt32.
			if (m.Slot != 0)
			{
				w.WriteInt32(2, m.Slot);
			}
			if (!string.IsNullOrEmpty(m.Name))
			{
				w.WriteString(3, m.Name);
			}
		}

		/// <summary>
		/// Reads Slot as a varint Int32 and Name as a string. An absent Name decodes as the empty
		/// string rather than null.
		/// </summary>
		public static RenameLayout ReadRenameLayout(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_Slot = 0;
			var arr_Name = "";
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_Slot = r.ReadInt32();
						continue;
					}
					break;
				case 3:
					if (type == WireType.Len)
					{
						arr_Name = r.ReadString();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new RenameLayout { CommandId = arr_CommandId, Slot = arr_Slot, Name = arr_Name };
		}
		/// <summary>
		/// Rejects a Name longer than 64 code units. An empty or null Name passes, so the check
		/// does not require a name to be present.
		/// </summary>
		public static ContractViolation Validate(RenameLayout m)
		{
			var name = m.Name;
			if (name != null && name.Length > 64)
			{
				return new ContractViolation("RenameLayout", "Name", "max_length");
			}
			return null;
		}
		public static void Write(ProtoWriter w, RepairOrder m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			if (m.UseScrap)
			{
				w.WriteBool(2, m.UseScrap);
			}
		}

		/// <summary>
		/// Two-field decoder. An absent UseScrap decodes as false, which Write also sends as
		/// absence.
		/// </summary>
		public static RepairOrder ReadRepairOrder(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_UseScrap = false;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_UseScrap = r.ReadBool();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new RepairOrder { CommandId = arr_CommandId, UseScrap = arr_UseScrap };
		}
		public static ContractViolation Validate(RepairOrder m)
		{
			return null;
		}
		public static void Write(ProtoWriter w, RepairResult m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			if (m.Credits != 0L)
			{
				w.WriteInt64(2, m.Credits);
			}
			// ScrapUsed is a double, so negative zero compares equal to 0, is omitted, and reads
			// back as positive zero. NaN compares unequal to 0, so it is written.
			if (m.ScrapUsed != 0)
			{
				w.WriteDouble(3, m.ScrapUsed);
			}
			if (m.Balance != 0L)
			{
				w.WriteInt64(4, m.Balance);
			}
		}

		/// <summary>
		/// Doubles are accepted only as 64-bit fixed fields and integers only as varints. A double
		/// sent as a varint would be skipped and left at 0.
		/// </summary>
		public static RepairResult ReadRepairResult(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_Credits = 0L;
			var arr_ScrapUsed = 0d;
			var arr_Balance = 0L;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_Credits = r.ReadInt64();
						continue;
					}
					break;
				case 3:
					// A field 3 with any wire type other than Fixed64 falls to Skip, so ScrapUsed
					// keeps its 0 default.
					if (type == WireType.Fixed64)
					{
						arr_ScrapUsed = r.ReadDouble();
						continue;
					}
					break;
				case 4:
					if (type == WireType.Varint)
					{
						arr_Balance = r.ReadInt64();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new RepairResult { CommandId = arr_CommandId, Credits = arr_Credits, ScrapUsed = arr_ScrapUsed, Balance = arr_Balance };
		}
		public static ContractViolation Validate(RepairResult m)
		{
			return null;
		}
		public static void Write(ProtoWriter w, ReplaceShip m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			if (m.FleetId != 0u)
			{
				w.WriteUInt32(2, m.FleetId);
			}
		}

		/// <summary>
		/// Decodes CommandId and FleetId. FleetId is read as an unsigned 32-bit varint to match
		/// WriteUInt32.
		/// </summary>
		public static ReplaceShip ReadReplaceShip(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_FleetId = (uint)0;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_FleetId = r.ReadUInt32();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new ReplaceShip { CommandId = arr_CommandId, FleetId = arr_FleetId };
		}
		public static ContractViolation Validate(ReplaceShip m)
		{
			return null;
		}
		/// <summary>
		/// Rounds and Tonnes are doubles compared with 0, so the negative-zero and NaN rules from
		/// RepairResult apply to them too.
		/// </summary>
		public static void Write(ProtoWriter w, RestockResult m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			if (m.Rounds != 0)
			{
				w.WriteDouble(2, m.Rounds);
			}
			if (m.Tonnes != 0)
			{
				w.WriteDouble(3, m.Tonnes);
			}
			if (m.Credits != 0L)
			{
				w.WriteInt64(4, m.Credits);
			}
			if (m.Balance != 0L)
			{
				w.WriteInt64(5, m.Balance);
			}
			if (m.Short)
			{
				w.WriteBool(6, m.Short);
			}
		}

		/// <summary>
		/// Six-field decoder mixing fixed 64-bit doubles, varint longs and a varint boolean. Each
		/// field keeps its default when absent or sent with the wrong wire type.
		/// </summary>
		public static RestockResult ReadRestockResult(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_Rounds = 0d;
			var arr_Tonnes = 0d;
			var arr_Credits = 0L;
			var arr_Balance = 0L;
			var arr_Short = false;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Fixed64)
					{
						arr_Rounds = r.ReadDouble();
						continue;
					}
					break;
				case 3:
					if (type == WireType.Fixed64)
					{
						arr_Tonnes = r.ReadDouble();
						continue;
					}
					break;
				case 4:
					if (type == WireType.Varint)
					{
						arr_Credits = r.ReadInt64();
						continue;
					}
					break;
				case 5:
					if (type == WireType.Varint)
					{
						arr_Balance = r.ReadInt64();
						continue;
					}
					break;
				case 6:
					if (type == WireType.Varint)
					{
						arr_Short = r.ReadBool();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new RestockResult { CommandId = arr_CommandId, Rounds = arr_Rounds, Tonnes = arr_Tonnes, Credits = arr_Credits, Balance = arr_Balance, Short = arr_Short };
		}
		public static ContractViolation Validate(RestockResult m)
		{
			return null;
		}
		/// <summary>
		/// Carries only CommandId, so an empty GUID produces an empty payload.
		/// </summary>
		public static void Write(ProtoWriter w, RestockRounds m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
		}

		public static RestockRounds ReadRestockRounds(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			while (r.TryReadTag(out var num, out var type))
			{
				// With a single field, the switch collapses into one condition. Any other tag, or
				// field 1 with a non-Len wire type, goes to Skip.
				if (num == 1 && type == WireType.Len)
				{
					arr_CommandId = r.ReadGuid();
					continue;
				}
				r.Skip(type);
			}
			return new RestockRounds { CommandId = arr_CommandId };
		}
		public static ContractViolation Validate(RestockRounds m)
		{
			return null;
		}
		public static void Write(ProtoWriter w, ResumeAll m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
		}

		public static ResumeAll ReadResumeAll(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			while (r.TryReadTag(out var num, out var type))
			{
				if (num == 1 && type == WireType.Len)
				{
					arr_CommandId = r.ReadGuid();
					continue;
				}
				r.Skip(type);
			}
			return new ResumeAll { CommandId = arr_CommandId };
		}
		public static ContractViolation Validate(ResumeAll m)
		{
			return null;
		}
		/// <summary>
		/// Stamp is written as a signed 64-bit varint when non-zero.
		/// </summary>
		public static void Write(ProtoWriter w, ReturnHomeConfirm m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			if (m.Stamp != 0L)
			{
				w.WriteInt64(2, m.Stamp);
			}
		}

		public static ReturnHomeConfirm ReadReturnHomeConfirm(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_Stamp = 0L;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_Stamp = r.ReadInt64();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new ReturnHomeConfirm { CommandId = arr_CommandId, Stamp = arr_Stamp };
		}
		public static ContractViolation Validate(ReturnHomeConfirm m)
		{
			return null;
		}
		/// <summary>
		/// Writes up to 23 fields in number order. The two string arrays are repeated fields: each
		/// element is written as its own field 7 or field 20 entry, so a null or empty array writes
		/// nothing for that field.
		/// </summary>
		public static void Write(ProtoWriter w, ReturnHomeManifest m)
		{
			if (m.BankLossShare != 0)
			{
				w.WriteDouble(1, m.BankLossShare);
			}
			if (m.BankLoss != 0L)
			{
				w.WriteInt64(2, m.BankLoss);
			}
			if (m.BankKept != 0L)
			{
				w.WriteInt64(3, m.BankKept);
			}
			if (m.ModulesLost != 0)
			{
				w.WriteInt32(4, m.ModulesLost);
			}
			if (m.CargoTonnesLost != 0)
			{
				w.WriteDouble(5, m.CargoTonnesLost);
			}
			if (m.JobsFailed != 0)
			{
				w.WriteInt32(6, m.JobsFailed);
			}
			if (m.Memberships != null)
			{
				// Elements go onto the wire in array order, and the reader appends them in arrival
				// order, so the decoded array keeps the same sequence.
				foreach (var v in m.Memberships)
				{
					w.WriteString(7, v);
				}
			}
			if (!string.IsNullOrEmpty(m.Alliance))
			{
				w.WriteString(8, m.Alliance);
			}
			if (m.ShipsKept != 0)
			{
				w.WriteInt32(9, m.ShipsKept);
			}
			if (m.ShipsUnreachable != 0)
			{
				w.WriteInt32(10, m.ShipsUnreachable);
			}
			if (m.OriginPointsBefore != 0)
			{
				w.WriteDouble(11, m.OriginPointsBefore);
			}
			if (m.CarriedLost != 0L)
			{
				w.WriteInt64(12, m.CarriedLost);
			}
			if (m.LexiconsLost != 0)
			{
				w.WriteInt32(13, m.LexiconsLost);
			}
			if (m.TextsLost != 0)
			{
				w.WriteInt32(14, m.TextsLost);
			}
			if (m.TranslatorsLost != 0)
			{
				w.WriteInt32(15, m.TranslatorsLost);
			}
			if (m.Stamp != 0L)
			{
				w.WriteInt64(16, m.Stamp);
			}
			if (!string.IsNullOrEmpty(m.HomePort))
			{
				w.WriteString(17, m.HomePort);
			}
			if (m.ProtectionLost != 0)
			{
				w.WriteInt32(18, m.ProtectionLost);
			}
			if (m.PartyLeft)
			{
				w.WriteBool(19, m.PartyLeft);
			}
			if (m.ShipsKeptNames != null)
			{
				foreach (var v2 in m.ShipsKeptNames)
				{
					w.WriteString(20, v2);
				}
			}
			if (m.StandingsReset != 0)
			{
				w.WriteInt32(21, m.StandingsReset);
			}
			if (m.WantedCleared != 0)
			{
				w.WriteInt32(22, m.WantedCleared);
			}
			if (m.ReturnedDays != 0)
			{
				w.WriteInt32(23, m.ReturnedDays);
			}
		}

		/// <summary>
		/// Repeated fields are gathered into lists and converted to arrays at the end. As a result,
		/// the decoded Memberships and ShipsKeptNames are never null, only empty when no entries
		/// arrived.
		/// </summary>
		public static ReturnHomeManifest ReadReturnHomeManifest(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_BankLossShare = 0d;
			var arr_BankLoss = 0L;
			var arr_BankKept = 0L;
			var arr_ModulesLost = 0;
			var arr_CargoTonnesLost = 0d;
			var arr_JobsFailed = 0;
			var arr_Memberships = new List<string>();
			var arr_Alliance = "";
			var arr_ShipsKept = 0;
			var arr_ShipsUnreachable = 0;
			var arr_OriginPointsBefore = 0d;
			var arr_CarriedLost = 0L;
			var arr_LexiconsLost = 0;
			var arr_TextsLost = 0;
			var arr_TranslatorsLost = 0;
			var arr_Stamp = 0L;
			var arr_HomePort = "";
			var arr_ProtectionLost = 0;
			var arr_PartyLeft = false;
			var arr_ShipsKeptNames = new List<string>();
			var arr_StandingsReset = 0;
			var arr_WantedCleared = 0;
			var arr_ReturnedDays = 0;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Fixed64)
					{
						arr_BankLossShare = r.ReadDouble();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_BankLoss = r.ReadInt64();
						continue;
					}
					break;
				case 3:
					if (type == WireType.Varint)
					{
						arr_BankKept = r.ReadInt64();
						continue;
					}
					break;
				case 4:
					if (type == WireType.Varint)
					{
						arr_ModulesLost = r.ReadInt32();
						continue;
					}
					break;
				case 5:
					if (type == WireType.Fixed64)
					{
						arr_CargoTonnesLost = r.ReadDouble();
						continue;
					}
					break;
				case 6:
					if (type == WireType.Varint)
					{
						arr_JobsFailed = r.ReadInt32();
						continue;
					}
					break;
				case 7:
					if (type == WireType.Len)
					{
						// Each occurrence of field 7 appends rather than overwrites, unlike the
						// scalar fields. No count limit applies here, so a decoded list may exceed
						// what Validate allows.
						arr_Memberships.Add(r.ReadString());
						continue;
					}
					break;
				case 8:
					if (type == WireType.Len)
					{
						arr_Alliance = r.ReadString();
						continue;
					}
					break;
				case 9:
					if (type == WireType.Varint)
					{
						arr_ShipsKept = r.ReadInt32();
						continue;
					}
					break;
				case 10:
					if (type == WireType.Varint)
					{
						arr_ShipsUnreachable = r.ReadInt32();
						continue;
					}
					break;
				case 11:
					if (type == WireType.Fixed64)
					{
						arr_OriginPointsBefore = r.ReadDouble();
						continue;
					}
					break;
				case 12:
					if (type == WireType.Varint)
					{
						arr_CarriedLost = r.ReadInt64();
						continue;
					}
					break;
				case 13:
					if (type == WireType.Varint)
					{
						arr_LexiconsLost = r.ReadInt32();
						continue;
					}
					break;
				case 14:
					if (type == WireType.Varint)
					{
						arr_TextsLost = r.ReadInt32();
						continue;
					}
					break;
				case 15:
					if (type == WireType.Varint)
					{
						arr_TranslatorsLost = r.ReadInt32();
						continue;
					}
					break;
				case 16:
					if (type == WireType.Varint)
					{
						arr_Stamp = r.ReadInt64();
						continue;
					}
					break;
				case 17:
					if (type == WireType.Len)
					{
						arr_HomePort = r.ReadString();
						continue;
					}
					break;
				case 18:
					if (type == WireType.Varint)
					{
						arr_ProtectionLost = r.ReadInt32();
						continue;
					}
					break;
				case 19:
					if (type == WireType.Varint)
					{
						arr_PartyLeft = r.ReadBool();
						continue;
					}
					break;
				case 20:
					if (type == WireType.Len)
					{
						// Field 20 accumulates the same way as field 7, with each length-delimited
						// entry adding one name.
						arr_ShipsKeptNames.Add(r.ReadString());
						continue;
					}
					break;
				case 21:
					if (type == WireType.Varint)
					{
						arr_StandingsReset = r.ReadInt32();
						continue;
					}
					break;
				case 22:
					if (type == WireType.Varint)
					{
						arr_WantedCleared = r.ReadInt32();
						continue;
					}
					break;
				case 23:
					if (type == WireType.Varint)
					{
						arr_ReturnedDays = r.ReadInt32();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			// ToArray copies each list into the array the message property takes, so the lists
			// used while decoding are not exposed.
			return new ReturnHomeManifest { BankLossShare = arr_BankLossShare, BankLoss = arr_BankLoss, BankKept = arr_BankKept, ModulesLost = arr_ModulesLost, CargoTonnesLost = arr_CargoTonnesLost, JobsFailed = arr_JobsFailed, Memberships = arr_Memberships.ToArray(), Alliance = arr_Alliance, ShipsKept = arr_ShipsKept, ShipsUnreachable = arr_ShipsUnreachable, OriginPointsBefore = arr_OriginPointsBefore, CarriedLost = arr_CarriedLost, LexiconsLost = arr_LexiconsLost, TextsLost = arr_TextsLost, TranslatorsLost = arr_TranslatorsLost, Stamp = arr_Stamp, HomePort = arr_HomePort, ProtectionLost = arr_ProtectionLost, PartyLeft = arr_PartyLeft, ShipsKeptNames = arr_ShipsKeptNames.ToArray(), StandingsReset = arr_StandingsReset, WantedCleared = arr_WantedCleared, ReturnedDays = arr_ReturnedDays };
		}
		/// <summary>
		/// Checks run in a fixed order and the first failure is returned. A message breaking
		/// several limits therefore reports only the earliest one, Memberships first. Array limits
		/// count elements (16 each), and string limits count UTF-16 code units (32 for Alliance, 64
		/// for HomePort).
		/// </summary>
		public static ContractViolation Validate(ReturnHomeManifest m)
		{
			var memberships = m.Memberships;
			// For example, 17 memberships fail and 16 pass. The strings inside the array are not
			// length-checked.
			if (memberships != null && memberships.Length > 16)
			{
				return new ContractViolation("ReturnHomeManifest", "Memberships", "max_length");
			}
			var alliance = m.Alliance;
			if (alliance != null && alliance.Length > 32)
			{
				return new ContractViolation("ReturnHomeManifest", "Alliance", "max_length");
			}
			var homePort = m.HomePort;
			if (homePort != null && homePort.Length > 64)
			{
				return new ContractViolation("ReturnHomeManifest", "HomePort", "max_length");
			}
			var shipsKeptNames = m.ShipsKeptNames;
			if (shipsKeptNames != null && shipsKeptNames.Length > 16)
			{
				return new ContractViolation("ReturnHomeManifest", "ShipsKeptNames", "max_length");
			}
			return null;
		}
		public static void Write(ProtoWriter w, ReturnHomeQuery m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
		}

		/// <summary>
		/// Same single-field pattern as RestockRounds: only field 1 under the Len wire type is
		/// kept.
		/// </summary>
		public static ReturnHomeQuery ReadReturnHomeQuery(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			while (r.TryReadTag(out var num, out var type))
			{
				if (num == 1 && type == WireType.Len)
				{
					arr_CommandId = r.ReadGuid();
					continue;
				}
				r.Skip(type);
			}
			return new ReturnHomeQuery { CommandId = arr_CommandId };
		}
		public static ContractViolation Validate(ReturnHomeQuery m)
		{
			return null;
		}
		public static void Write(ProtoWriter w, RigHeat m)
		{
			if (m.CommandId != System.Guid.Empty)
			{
				w.WriteGuid(1, m.CommandId);
			}
			// Team is a signed int written as a varint. Zero is omitted and decodes back as zero.
			if (m.Team != 0)
			{
				w.WriteInt32(2, m.Team);
			}
		}

		public static RigHeat ReadRigHeat(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_CommandId = System.Guid.Empty;
			var arr_Team = 0;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Len)
					{
						arr_CommandId = r.ReadGuid();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_Team = r.ReadInt32();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new RigHeat { CommandId = arr_CommandId, Team = arr_Team };
		}
		public static ContractViolation Validate(RigHeat m)
		{
			return null;
		}
		/// <summary>
		/// Has no CommandId. All seven fields are optional on the wire, and the four doubles follow
		/// the compare-with-zero rule, so negative zero is dropped.
		/// </summary>
		public static void Write(ProtoWriter w, RigInfo m)
		{
			if (m.Claim != 0)
			{
				w.WriteInt32(1, m.Claim);
			}
			if (m.Tier != 0)
			{
				w.WriteInt32(2, m.Tier);
			}
			if (m.Structure != 0)
			{
				w.WriteDouble(3, m.Structure);
			}
			// Stopped is omitted when null or empty and reads back as the empty string. Readers
			// therefore cannot tell a null Stopped from an empty one.
			if (!string.IsNullOrEmpty(m.Stopped))
			{
				w.WriteString(4, m.Stopped);
			}
			if (m.Stored != 0)
			{
				w.WriteDouble(5, m.Stored);
			}
			if (m.StoreCap != 0)
			{
				w.WriteDouble(6, m.StoreCap);
			}
			if (m.PartsPerDay != 0)
			{
				w.WriteDouble(7, m.PartsPerDay);
			}
		}

		public static RigInfo ReadRigInfo(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_Claim = 0;
			var arr_Tier = 0;
			var arr_Structure = 0d;
			var arr_Stopped = "";
			var arr_Stored = 0d;
			var arr_StoreCap = 0d;
			var arr_PartsPerDay = 0d;
			while (r.TryReadTag(out var num, out var type))
			{
				switch (num)
				{
				case 1:
					if (type == WireType.Varint)
					{
						arr_Claim = r.ReadInt32();
						continue;
					}
					break;
				case 2:
					if (type == WireType.Varint)
					{
						arr_Tier = r.ReadInt32();
						continue;
					}
					break;
				case 3:
					if (type == WireType.Fixed64)
					{
						arr_Structure = r.ReadDouble();
						continue;
					}
					break;
				case 4:
					if (type == WireType.Len)
					{
						arr_Stopped = r.ReadString();
						continue;
					}
					break;
				case 5:
					if (type == WireType.Fixed64)
					{
						arr_Stored = r.ReadDouble();
						continue;
					}
					break;
				case 6:
					if (type == WireType.Fixed64)
					{
						arr_StoreCap = r.ReadDouble();
						continue;
					}
					break;
				case 7:
					if (type == WireType.Fixed64)
					{
						arr_PartsPerDay = r.ReadDouble();
						continue;
					}
					break;
				}
				r.Skip(type);
			}
			return new RigInfo { Claim = arr_Claim, Tier = arr_Tier, Structure = arr_Structure, Stopped = arr_Stopped, Stored = arr_Stored, StoreCap = arr_StoreCap, PartsPerDay = arr_PartsPerDay };
		}
		/// <summary>
		/// Limits Stopped to 16 code units, a tighter limit than the 64 used for the names and
		/// sockets above.
		/// </summary>
		public static ContractViolation Validate(RigInfo m)
		{
			var stopped = m.Stopped;
			if (stopped != null && stopped.Length > 16)
			{
				return new ContractViolation("RigInfo", "Stopped", "max_length");
			}
			return null;
		}
		/// <summary>
		/// Each pilot is written as its own field 1 entry containing a nested message. A null
		/// Pilots array writes nothing and decodes as an empty array.
		/// </summary>
		public static void Write(ProtoWriter w, Roster m)
		{
			if (m.Pilots != null)
			{
				foreach (var v in m.Pilots)
				{
					// WriteMessage receives a delegate that calls the RosterEntry overload of
					// Write to produce the nested bytes, with overload resolution fixed at compile
					// time by the parameter type x.
					w.WriteMessage(1, v, delegate(ProtoWriter ww, RosterEntry x)
					{
						Write(ww, x);
					});
				}
			}
		}

		public static Roster ReadRoster(System.ReadOnlySpan<byte> data)
		{
			var r = new ProtoReader(data);
			var arr_Pilots = new List<RosterEntry>();
			while (r.TryReadTag(out var num, out var type))
			{
				// Each field 1 entry carries one nested RosterEntry. Its bytes are taken with
				// ReadBytesSpan, decoded by ReadRosterEntry and appended, so entries keep wire
				// order.
				if (num == 1 && type == WireType.Len)
				{
					arr_Pilots.Add(ReadRosterEntry(r.ReadBytesSpan()));
				}
				else
				{
					r.Skip(type);
				}
			}
			return new Roster { Pilots = arr_Pilots.ToArray() };
		}
		/// <summary>
		/// Rejects more than 1000 pilots before looking at any entry, so a 1001-entry roster fails
		/// without any entry being checked. A null Pilots array passes.
		/// </summary>
		public static ContractViolation Validate(Roster m)
		{
			var pilots = m.Pilots;
			if (pilots != null && pilots.Length > 1000)
			{
				return new ContractViolation("Roster", "Pilots", "max_length");
			}
			if (m.Pilots != null)
			{
				foreach (var item in m.Pilots)
				{
					// Validates each entry with the RosterEntry overload and returns the first
					// non-null result unchanged. Entries after the first failure are not checked.
					var contractViolation = Validate(item);
					if (contractViolation != null)
					{
						return contractViolation;
					}
				}
			}
			return null;
		}
	}
}
