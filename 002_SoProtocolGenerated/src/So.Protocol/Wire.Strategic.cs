/*
 * Encodes, decodes and length-checks store, story, strategic-map, study and supply messages in a
 * protobuf-style format of field numbers and wire types, as static overloads on the partial Wire
 * class. For most message types there is a Write, a Read and a Validate. Write sends only
 * non-default fields through a ProtoWriter. Read walks tags from a ProtoReader over a byte span
 * and builds the object once input ends. Validate returns the first ContractViolation or null.
 * Nested messages are framed with WriteMessage, whose callback calls the matching Write, and are
 * read back by passing their length-delimited bytes to the matching Read. Read never calls
 * Validate, so callers must check decoded objects themselves.
 */
using System;using System.Collections.Generic;using So.Contracts;
namespace So.Protocol;
public static partial class Wire{
/// <summary>
/// A field equal to its default is not written: null or empty string, zero number, false, or the
/// zero enum value. The reader then restores that default, so Stock 0 emits nothing while Stock 3
/// emits field 9 as a varint. A null string therefore comes back as string.Empty. Parts writes one
/// field-15 string per element, in order, and a null Parts writes nothing, exactly like an empty
/// array.
/// </summary>
public static void Write(ProtoWriter w,StoreItemInfo m){if(string.IsNullOrEmpty(m.ItemId)){}else{w.WriteString(1,m.ItemId);}if(m.Kind==(SkinKindCode)0){}else{w.WriteInt32(2,(int)m.Kind);}if(string.IsNullOrEmpty(m.HullType)){}else{w.WriteString(3,m.HullType);}if(string.IsNullOrEmpty(m.Name)){}else{w.WriteString(4,m.Name);}if(string.IsNullOrEmpty(m.Description)){}else{w.WriteString(5,m.Description);}if(m.ListCents==0){}else{w.WriteInt64(6,m.ListCents);}if(m.PriceCents==0){}else{w.WriteInt64(7,m.PriceCents);}if(string.IsNullOrEmpty(m.Currency)){}else{w.WriteString(8,m.Currency);}if(m.Stock==0){}else{w.WriteInt32(9,m.Stock);}if(m.Remaining==0){}else{w.WriteInt32(10,m.Remaining);}if(string.IsNullOrEmpty(m.AssetRef)){}else{w.WriteString(11,m.AssetRef);}if(!m.Owned){}else{w.WriteBool(12,m.Owned);}if(m.EndsMs==0){}else{w.WriteInt64(13,m.EndsMs);}if(string.IsNullOrEmpty(m.Slot)){}else{w.WriteString(14,m.Slot);}if(m.Parts is{}v0){foreach(var x in v0){w.WriteString(15,x);}}if(!m.Featured){}else{w.WriteBool(16,m.Featured);}}

/// <summary>
/// Each local starts at the value Write leaves out, so an absent field decodes to the same default
/// it had before writing.
/// </summary>
public static StoreItemInfo ReadStoreItemInfo(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
var f1=string.Empty;var f2=(SkinKindCode)0;var f3=string.Empty;var f4=string.Empty;var f5=string.Empty;var f6=0L;var f7=0L;var f8=string.Empty;var f9=0;var f10=0;var f11=string.Empty;var f12=false;var f13=0L;var f14=string.Empty;var f15=new List<string>();var f16=false;
// Tags are read until the input runs out. A known field whose wire type matches is decoded, and
// continue moves to the next tag. An unknown field number, or a known one with an unexpected wire
// type, leaves the switch and reaches r.Skip, which passes over its payload. A scalar field seen
// twice keeps its last value, while field 15 appends every occurrence.
while(r.TryReadTag(out var f,out var t)){switch(f){
case 1:if(t is WireType.Len){f1=r.ReadString();continue;}break;
// The number is cast to the enum without a range check, so a value with no named member still
// becomes that numeric Kind.
case 2:if(t is WireType.Varint){f2=(SkinKindCode)r.ReadInt32();continue;}break;
case 3:if(t is WireType.Len){f3=r.ReadString();continue;}break;
case 4:if(t is WireType.Len){f4=r.ReadString();continue;}break;
case 5:if(t is WireType.Len){f5=r.ReadString();continue;}break;
case 6:if(t is WireType.Varint){f6=r.ReadInt64();continue;}break;
case 7:if(t is WireType.Varint){f7=r.ReadInt64();continue;}break;
case 8:if(t is WireType.Len){f8=r.ReadString();continue;}break;
case 9:if(t is WireType.Varint){f9=r.ReadInt32();continue;}break;
case 10:if(t is WireType.Varint){f10=r.ReadInt32();continue;}break;
case 11:if(t is WireType.Len){f11=r.ReadString();continue;}break;
case 12:if(t is WireType.Varint){f12=r.ReadBool();continue;}break;
case 13:if(t is WireType.Varint){f13=r.ReadInt64();continue;}break;
case 14:if(t is WireType.Len){f14=r.ReadString();continue;}break;
case 15:if(t is WireType.Len){f15.Add(r.ReadString());continue;}break;
case 16:if(t is WireType.Varint){f16=r.ReadBool();continue;}break;
// Parts is built from the list even when no field 15 arrived, so a decoded item has an empty array
// rather than a null Parts.
default:break;}r.Skip(t);}return new StoreItemInfo{ItemId=f1,Kind=f2,HullType=f3,Name=f4,Description=f5,ListCents=f6,PriceCents=f7,Currency=f8,Stock=f9,Remaining=f10,AssetRef=f11,Owned=f12,EndsMs=f13,Slot=f14,Parts=f15.ToArray(),Featured=f16};}

/// <summary>
/// Limits are checked in a fixed order and only the first breach is returned, so an item whose Name
/// and Slot are both too long reports Name. A null string passes because ?.Length gives null and
/// the lifted comparison is false. Length counts UTF-16 code units, so a 64-unit ItemId passes and
/// a 65-unit one fails with "max_length".
/// </summary>
public static ContractViolation? Validate(StoreItemInfo m){if(m.ItemId?.Length>64)return new ContractViolation(nameof(StoreItemInfo),nameof(StoreItemInfo.ItemId),"max_length");if(m.HullType?.Length>64)return new ContractViolation(nameof(StoreItemInfo),nameof(StoreItemInfo.HullType),"max_length");if(m.Name?.Length>64)return new ContractViolation(nameof(StoreItemInfo),nameof(StoreItemInfo.Name),"max_length");if(m.Description?.Length>256)return new ContractViolation(nameof(StoreItemInfo),nameof(StoreItemInfo.Description),"max_length");if(m.Currency?.Length>3)return new ContractViolation(nameof(StoreItemInfo),nameof(StoreItemInfo.Currency),"max_length");if(m.AssetRef?.Length>64)return new ContractViolation(nameof(StoreItemInfo),nameof(StoreItemInfo.AssetRef),"max_length");if(m.Slot?.Length>16)return new ContractViolation(nameof(StoreItemInfo),nameof(StoreItemInfo.Slot),"max_length");
// Only the number of Parts is limited, to 16; the length of each part string is not checked here.
if(m.Parts?.Length>16)return new ContractViolation(nameof(StoreItemInfo),nameof(StoreItemInfo.Parts),"max_length");
return null;}
/// <summary>
/// A Guid field is omitted when it equals Guid.Empty, which the reader also uses as its default, so
/// an empty CommandId or OrderId round-trips unchanged.
/// </summary>
public static void Write(ProtoWriter w,StoreOrder m){if(m.CommandId==default){}else{w.WriteGuid(1,m.CommandId);}if(m.OrderId==default){}else{w.WriteGuid(2,m.OrderId);}if(string.IsNullOrEmpty(m.ItemId)){}else{w.WriteString(3,m.ItemId);}if(m.Status==(StoreOrderStatus)0){}else{w.WriteInt32(4,(int)m.Status);}if(m.PriceCents==0){}else{w.WriteInt64(5,m.PriceCents);}if(string.IsNullOrEmpty(m.Currency)){}else{w.WriteString(6,m.Currency);}if(m.ExpiresMs==0){}else{w.WriteInt64(7,m.ExpiresMs);}if(string.IsNullOrEmpty(m.Provider)){}else{w.WriteString(8,m.Provider);}if(string.IsNullOrEmpty(m.ProviderRef)){}else{w.WriteString(9,m.ProviderRef);}}

public static StoreOrder ReadStoreOrder(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
var f1=default(Guid);var f2=default(Guid);var f3=string.Empty;var f4=(StoreOrderStatus)0;var f5=0L;var f6=string.Empty;var f7=0L;var f8=string.Empty;var f9=string.Empty;
while(r.TryReadTag(out var f,out var t)){switch(f){
// A Guid is accepted only as a length-delimited field; under any other wire type it is skipped and
// CommandId stays Guid.Empty.
case 1:if(t is WireType.Len){f1=r.ReadGuid();continue;}break;
case 2:if(t is WireType.Len){f2=r.ReadGuid();continue;}break;
case 3:if(t is WireType.Len){f3=r.ReadString();continue;}break;
case 4:if(t is WireType.Varint){f4=(StoreOrderStatus)r.ReadInt32();continue;}break;
case 5:if(t is WireType.Varint){f5=r.ReadInt64();continue;}break;
case 6:if(t is WireType.Len){f6=r.ReadString();continue;}break;
case 7:if(t is WireType.Varint){f7=r.ReadInt64();continue;}break;
case 8:if(t is WireType.Len){f8=r.ReadString();continue;}break;
case 9:if(t is WireType.Len){f9=r.ReadString();continue;}break;
default:break;}r.Skip(t);}return new StoreOrder{CommandId=f1,OrderId=f2,ItemId=f3,Status=f4,PriceCents=f5,Currency=f6,ExpiresMs=f7,Provider=f8,ProviderRef=f9};}

/// <summary>
/// Only the four string fields have limits; the Guids, Status and the numeric fields pass whatever
/// their value.
/// </summary>
public static ContractViolation? Validate(StoreOrder m){if(m.ItemId?.Length>64)return new ContractViolation(nameof(StoreOrder),nameof(StoreOrder.ItemId),"max_length");if(m.Currency?.Length>3)return new ContractViolation(nameof(StoreOrder),nameof(StoreOrder.Currency),"max_length");if(m.Provider?.Length>32)return new ContractViolation(nameof(StoreOrder),nameof(StoreOrder.Provider),"max_length");if(m.ProviderRef?.Length>64)return new ContractViolation(nameof(StoreOrder),nameof(StoreOrder.ProviderRef),"max_length");
return null;}
/// <summary>
/// The only field is HullType, so an empty or null HullType encodes to zero bytes.
/// </summary>
public static void Write(ProtoWriter w,StoreQuery m){if(string.IsNullOrEmpty(m.HullType)){}else{w.WriteString(1,m.HullType);}}

public static StoreQuery ReadStoreQuery(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
var f1=string.Empty;
while(r.TryReadTag(out var f,out var t)){switch(f){
case 1:if(t is WireType.Len){f1=r.ReadString();continue;}break;
default:break;}r.Skip(t);}return new StoreQuery{HullType=f1};}

public static ContractViolation? Validate(StoreQuery m){if(m.HullType?.Length>64)return new ContractViolation(nameof(StoreQuery),nameof(StoreQuery.HullType),"max_length");
return null;}
/// <summary>
/// Each item is written as its own length-delimited field 1 by WriteMessage, whose static callback
/// reuses the StoreItemInfo overload. Items are written before the scalar fields, but the reader
/// accepts fields in any order.
/// </summary>
public static void Write(ProtoWriter w,StoreView m){if(m.Items is{}v1){foreach(var x in v1){w.WriteMessage<StoreItemInfo>(1,x,static(s,x)=>{Write(s,x);});}}if(string.IsNullOrEmpty(m.Provider)){}else{w.WriteString(2,m.Provider);}if(m.HoldMinutes==0){}else{w.WriteInt32(3,m.HoldMinutes);}if(m.ServerTimeMs==0){}else{w.WriteInt64(4,m.ServerTimeMs);}if(m.BalanceCents==0){}else{w.WriteInt64(5,m.BalanceCents);}if(string.IsNullOrEmpty(m.TopUpUrl)){}else{w.WriteString(6,m.TopUpUrl);}}

public static StoreView ReadStoreView(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
var f1=new List<StoreItemInfo>();var f2=string.Empty;var f3=0;var f4=0L;var f5=0L;var f6=string.Empty;
while(r.TryReadTag(out var f,out var t)){switch(f){
// ReadBytesSpan returns just this item's bytes, and ReadStoreItemInfo decodes them with a fresh
// reader, so the item's fields and skips stay inside that slice.
case 1:if(t is WireType.Len){f1.Add(ReadStoreItemInfo(r.ReadBytesSpan()));continue;}break;
case 2:if(t is WireType.Len){f2=r.ReadString();continue;}break;
case 3:if(t is WireType.Varint){f3=r.ReadInt32();continue;}break;
case 4:if(t is WireType.Varint){f4=r.ReadInt64();continue;}break;
case 5:if(t is WireType.Varint){f5=r.ReadInt64();continue;}break;
case 6:if(t is WireType.Len){f6=r.ReadString();continue;}break;
default:break;}r.Skip(t);}return new StoreView{Items=f1.ToArray(),Provider=f2,HoldMinutes=f3,ServerTimeMs=f4,BalanceCents=f5,TopUpUrl=f6};}

/// <summary>
/// The view's own limits are checked first, including at most 512 items, and then each item is
/// validated in order. A failing item's violation is returned unchanged, so it names StoreItemInfo
/// rather than StoreView.
/// </summary>
public static ContractViolation? Validate(StoreView m){if(m.Items?.Length>512)return new ContractViolation(nameof(StoreView),nameof(StoreView.Items),"max_length");if(m.Provider?.Length>32)return new ContractViolation(nameof(StoreView),nameof(StoreView.Provider),"max_length");if(m.TopUpUrl?.Length>128)return new ContractViolation(nameof(StoreView),nameof(StoreView.TopUpUrl),"max_length");
if(m.Items is{}v1){foreach(var el in v1){var e=Validate(el);if(e is not null)return e;}}
return null;}
/// <summary>
/// Main and the set-aside time follow the same default-omission rule, so false and 0 leave no
/// bytes.
/// </summary>
public static void Write(ProtoWriter w,StoryLineInfo m){if(string.IsNullOrEmpty(m.Line)){}else{w.WriteString(1,m.Line);}if(m.Done==0){}else{w.WriteInt32(2,m.Done);}if(m.State==(StoryLineStateCode)0){}else{w.WriteInt32(3,(int)m.State);}if(!m.Main){}else{w.WriteBool(4,m.Main);}if(m.SetAsideUnixSeconds==0){}else{w.WriteInt64(5,m.SetAsideUnixSeconds);}}

public static StoryLineInfo ReadStoryLineInfo(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
var f1=string.Empty;var f2=0;var f3=(StoryLineStateCode)0;var f4=false;var f5=0L;
while(r.TryReadTag(out var f,out var t)){switch(f){
case 1:if(t is WireType.Len){f1=r.ReadString();continue;}break;
case 2:if(t is WireType.Varint){f2=r.ReadInt32();continue;}break;
// The decoded int is narrowed to its low 8 bits before the enum cast, so 257 decodes as state 1
// and 256 as the zero state.
case 3:if(t is WireType.Varint){f3=(StoryLineStateCode)(byte)r.ReadInt32();continue;}break;
case 4:if(t is WireType.Varint){f4=r.ReadBool();continue;}break;
case 5:if(t is WireType.Varint){f5=r.ReadInt64();continue;}break;
default:break;}r.Skip(t);}return new StoryLineInfo{Line=f1,Done=f2,State=f3,Main=f4,SetAsideUnixSeconds=f5};}

public static ContractViolation? Validate(StoryLineInfo m){if(m.Line?.Length>64)return new ContractViolation(nameof(StoryLineInfo),nameof(StoryLineInfo.Line),"max_length");
return null;}
/// <summary>
/// ColourA and ColourB are unsigned varints. AtWarWith writes each id as its own field-11 varint
/// rather than as one packed block, and a null list writes nothing.
/// </summary>
public static void Write(ProtoWriter w,StrategicCivInfo m){if(m.CivId==0){}else{w.WriteInt32(1,m.CivId);}if(string.IsNullOrEmpty(m.Name)){}else{w.WriteString(2,m.Name);}if(string.IsNullOrEmpty(m.Species)){}else{w.WriteString(3,m.Species);}if(string.IsNullOrEmpty(m.Style)){}else{w.WriteString(4,m.Style);}if(m.ParentId==0){}else{w.WriteInt32(5,m.ParentId);}if(m.ColourA==0){}else{w.WriteUInt32(6,m.ColourA);}if(m.ColourB==0){}else{w.WriteUInt32(7,m.ColourB);}if(m.Systems==0){}else{w.WriteInt32(8,m.Systems);}if(!m.Superpower){}else{w.WriteBool(9,m.Superpower);}if(!m.Rebel){}else{w.WriteBool(10,m.Rebel);}if(m.AtWarWith is{}v2){foreach(var x in v2){w.WriteInt32(11,x);}}}

public static StrategicCivInfo ReadStrategicCivInfo(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
var f1=0;var f2=string.Empty;var f3=string.Empty;var f4=string.Empty;var f5=0;var f6=0u;var f7=0u;var f8=0;var f9=false;var f10=false;var f11=new List<int>();
while(r.TryReadTag(out var f,out var t)){switch(f){
case 1:if(t is WireType.Varint){f1=r.ReadInt32();continue;}break;
case 2:if(t is WireType.Len){f2=r.ReadString();continue;}break;
case 3:if(t is WireType.Len){f3=r.ReadString();continue;}break;
case 4:if(t is WireType.Len){f4=r.ReadString();continue;}break;
case 5:if(t is WireType.Varint){f5=r.ReadInt32();continue;}break;
case 6:if(t is WireType.Varint){f6=r.ReadUInt32();continue;}break;
case 7:if(t is WireType.Varint){f7=r.ReadUInt32();continue;}break;
case 8:if(t is WireType.Varint){f8=r.ReadInt32();continue;}break;
case 9:if(t is WireType.Varint){f9=r.ReadBool();continue;}break;
case 10:if(t is WireType.Varint){f10=r.ReadBool();continue;}break;
// Only varint-typed occurrences are added. A length-delimited field 11 falls through to Skip and
// adds no ids.
case 11:if(t is WireType.Varint){f11.Add(r.ReadInt32());continue;}break;
default:break;}r.Skip(t);}return new StrategicCivInfo{CivId=f1,Name=f2,Species=f3,Style=f4,ParentId=f5,ColourA=f6,ColourB=f7,Systems=f8,Superpower=f9,Rebel=f10,AtWarWith=f11.ToArray()};}

/// <summary>
/// The string limits come first, then AtWarWith is limited to 64 entries; the numeric and flag
/// fields are not checked.
/// </summary>
public static ContractViolation? Validate(StrategicCivInfo m){if(m.Name?.Length>64)return new ContractViolation(nameof(StrategicCivInfo),nameof(StrategicCivInfo.Name),"max_length");if(m.Species?.Length>64)return new ContractViolation(nameof(StrategicCivInfo),nameof(StrategicCivInfo.Species),"max_length");if(m.Style?.Length>32)return new ContractViolation(nameof(StrategicCivInfo),nameof(StrategicCivInfo.Style),"max_length");
if(m.AtWarWith?.Length>64)return new ContractViolation(nameof(StrategicCivInfo),nameof(StrategicCivInfo.AtWarWith),"max_length");
return null;}
/// <summary>
/// The query has no fields, so its encoding is zero bytes.
/// </summary>
public static void Write(ProtoWriter w,StrategicMapQuery m){}

public static StrategicMapQuery ReadStrategicMapQuery(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
// Every tag reaches Skip, so any sequence of well-formed fields decodes to an empty query.
while(r.TryReadTag(out var f,out var t)){switch(f){
default:break;}r.Skip(t);}return new StrategicMapQuery();}

public static ContractViolation? Validate(StrategicMapQuery m){return null;}
/// <summary>
/// Civs and Systems are nested messages written one per field occurrence. Gone (unsigned) and
/// CivsGone (signed) write one plain varint per element, and Delta is written only when true.
/// </summary>
public static void Write(ProtoWriter w,StrategicMapView m){if(m.StrategicTick==0){}else{w.WriteInt64(1,m.StrategicTick);}if(m.Civs is{}v3){foreach(var x in v3){w.WriteMessage<StrategicCivInfo>(2,x,static(s,x)=>{Write(s,x);});}}if(m.Systems is{}v4){foreach(var x in v4){w.WriteMessage<StrategicSystemInfo>(3,x,static(s,x)=>{Write(s,x);});}}if(!m.Delta){}else{w.WriteBool(4,m.Delta);}if(m.Gone is{}v5){foreach(var x in v5){w.WriteUInt32(5,x);}}if(m.CivsGone is{}v6){foreach(var x in v6){w.WriteInt32(6,x);}}}

public static StrategicMapView ReadStrategicMapView(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
var f1=0L;var f2=new List<StrategicCivInfo>();var f3=new List<StrategicSystemInfo>();var f4=false;var f5=new List<uint>();var f6=new List<int>();
while(r.TryReadTag(out var f,out var t)){switch(f){
case 1:if(t is WireType.Varint){f1=r.ReadInt64();continue;}break;
case 2:if(t is WireType.Len){f2.Add(ReadStrategicCivInfo(r.ReadBytesSpan()));continue;}break;
case 3:if(t is WireType.Len){f3.Add(ReadStrategicSystemInfo(r.ReadBytesSpan()));continue;}break;
case 4:if(t is WireType.Varint){f4=r.ReadBool();continue;}break;
case 5:if(t is WireType.Varint){f5.Add(r.ReadUInt32());continue;}break;
case 6:if(t is WireType.Varint){f6.Add(r.ReadInt32());continue;}break;
// Every list is turned into an array, so a decoded view has empty arrays, never null ones, for any
// list that was absent.
default:break;}r.Skip(t);}return new StrategicMapView{StrategicTick=f1,Civs=f2.ToArray(),Systems=f3.ToArray(),Delta=f4,Gone=f5.ToArray(),CivsGone=f6.ToArray()};}

/// <summary>
/// Systems and Gone allow up to 100000 entries, and Civs and CivsGone up to 4096. After the counts,
/// civs are validated before systems and the first element violation is returned. Gone and CivsGone
/// get only the count check.
/// </summary>
public static ContractViolation? Validate(StrategicMapView m){if(m.Civs?.Length>4096)return new ContractViolation(nameof(StrategicMapView),nameof(StrategicMapView.Civs),"max_length");if(m.Systems?.Length>100000)return new ContractViolation(nameof(StrategicMapView),nameof(StrategicMapView.Systems),"max_length");if(m.Gone?.Length>100000)return new ContractViolation(nameof(StrategicMapView),nameof(StrategicMapView.Gone),"max_length");if(m.CivsGone?.Length>4096)return new ContractViolation(nameof(StrategicMapView),nameof(StrategicMapView.CivsGone),"max_length");
if(m.Civs is{}v7){foreach(var el in v7){var e=Validate(el);if(e is not null)return e;}}if(m.Systems is{}v8){foreach(var el in v8){var e=Validate(el);if(e is not null)return e;}}
return null;}
/// <summary>
/// Security is compared with 0 before writing. Negative zero compares equal, so it is omitted and
/// reads back as +0.0, while NaN compares unequal and is written.
/// </summary>
public static void Write(ProtoWriter w,StrategicSystemInfo m){if(m.SystemId==0){}else{w.WriteUInt32(1,m.SystemId);}if(m.CivId==0){}else{w.WriteInt32(2,m.CivId);}if(m.Unrest==0){}else{w.WriteInt32(3,m.Unrest);}if(!m.Front){}else{w.WriteBool(4,m.Front);}if(!m.Blockaded){}else{w.WriteBool(5,m.Blockaded);}if(!m.Uprising){}else{w.WriteBool(6,m.Uprising);}if(!m.Protected){}else{w.WriteBool(7,m.Protected);}if(m.Security==0){}else{w.WriteDouble(8,m.Security);}}

public static StrategicSystemInfo ReadStrategicSystemInfo(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
var f1=0u;var f2=0;var f3=0;var f4=false;var f5=false;var f6=false;var f7=false;var f8=0.0;
while(r.TryReadTag(out var f,out var t)){switch(f){
case 1:if(t is WireType.Varint){f1=r.ReadUInt32();continue;}break;
case 2:if(t is WireType.Varint){f2=r.ReadInt32();continue;}break;
case 3:if(t is WireType.Varint){f3=r.ReadInt32();continue;}break;
case 4:if(t is WireType.Varint){f4=r.ReadBool();continue;}break;
case 5:if(t is WireType.Varint){f5=r.ReadBool();continue;}break;
case 6:if(t is WireType.Varint){f6=r.ReadBool();continue;}break;
case 7:if(t is WireType.Varint){f7=r.ReadBool();continue;}break;
// Security is the only fixed-width field in this message; a field 8 with any other wire type is
// skipped and leaves 0.0.
case 8:if(t is WireType.Fixed64){f8=r.ReadDouble();continue;}break;
default:break;}r.Skip(t);}return new StrategicSystemInfo{SystemId=f1,CivId=f2,Unrest=f3,Front=f4,Blockaded=f5,Uprising=f6,Protected=f7,Security=f8};}

/// <summary>
/// No field has a limit, so this returns null for every input; StrategicMapView still calls it for
/// each system.
/// </summary>
public static ContractViolation? Validate(StrategicSystemInfo m){
return null;}
/// <summary>
/// CommandId is omitted when it is Guid.Empty, and TransmissionId is omitted when it is 0.
/// </summary>
public static void Write(ProtoWriter w,StudyText m){if(m.CommandId==default){}else{w.WriteGuid(1,m.CommandId);}if(m.TransmissionId==0){}else{w.WriteUInt32(2,m.TransmissionId);}}

public static StudyText ReadStudyText(ReadOnlySpan<byte> data){var r=new ProtoReader(data);
var f1=default(Guid);var f2=0u;
while(r.TryReadTag(out var f,out var t)){switch(f){
case 1:if(t is WireType.Len){f1=r.ReadGuid();continue;}break;
case 2:if(t is WireType.Varint){f2=r.ReadUInt32();continue;}break;
default:break;}r.Skip(t);}return new StudyText{CommandId=f1,TransmissionId=f2};}

/// <summary>
/// StudyText has no limits, so validation returns null for every message.
/// </summary>
public static ContractViolation? Validate(StudyText m){
return null;}
/// <summary>
/// Target, Stocked and OnTheWay are doubles skipped only when they compare equal to 0. MaxPrice,
/// Allowance and Spent are Int64 varints, SystemId and BodyId are unsigned, Id is skipped when it
/// is Guid.Empty, and Planet is written only when true.
/// </summary>
public static void Write(ProtoWriter w,SupplyOrderInfo m){if(m.Id==default){}else{w.WriteGuid(1,m.Id);}if(string.IsNullOrEmpty(m.Item)){}else{w.WriteString(2,m.Item);}if(m.Target==0){}else{w.WriteDouble(3,m.Target);}if(m.MaxPrice==0){}else{w.WriteInt64(4,m.MaxPrice);}if(m.Allowance==0){}else{w.WriteInt64(5,m.Allowance);}if(m.Spent==0){}else{w.WriteInt64(6,m.Spent);}if(m.SystemId==0){}else{w.WriteUInt32(7,m.SystemId);}if(m.BodyId==0){}else{w.WriteUInt32(8,m.BodyId);}if(m.Stocked==0){}else{w.WriteDouble(9,m.Stocked);}if(m.OnTheWay==0){}else{w.WriteDouble(10,m.OnTheWay);}if(!m.Planet){}else{w.WriteBool(11,m.Planet);}}
}
