/*
 * Carries a family graph over the wire as nodes and edges, plus a query message with no fields.
 * FamilyGraphView writes each node and edge as a nested message through the matching Write
 * overload. It reads them back through ReadFamilyNode and ReadFamilyEdge, keeping wire order.
 * Edges name their ends by From and To while nodes carry a Handle, and nothing here checks that an
 * edge's ends appear among the nodes. Validate caps the node and edge counts before checking each
 * node's name.
 */
using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Protocol;

public static partial class Wire
{
    public static void Write(ProtoWriter w, FamilyEdge m)
    {
        if (m.From != 0) w.WriteUInt32(1, m.From);
        if (m.To != 0) w.WriteUInt32(2, m.To);
        if (m.Kind != 0) w.WriteInt32(3, (int)m.Kind);
        // Percent is a plain int varint, and no range is enforced on it here or in Validate.
        if (m.Percent != 0) w.WriteInt32(4, m.Percent);
    }

    public static FamilyEdge ReadFamilyEdge(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        uint from = 0;
        uint to = 0;
        FamilyEdgeKind kind = 0;
        int percent = 0;
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Varint) { from = m.ReadUInt32(); continue; }
                    break;
                case 2:
                    if (wt == WireType.Varint) { to = m.ReadUInt32(); continue; }
                    break;
                case 3:
                    if (wt == WireType.Varint) { kind = (FamilyEdgeKind)m.ReadInt32(); continue; }
                    break;
                case 4:
                    if (wt == WireType.Varint) { percent = m.ReadInt32(); continue; }
                    break;
            }
            m.Skip(wt);
        }
        return new FamilyEdge
        {
            From = from,
            To = to,
            Kind = kind,
            Percent = percent,
        };
    }

    /// <summary>
    /// No limits apply to edges, so FamilyGraphView calls this for each edge and it always passes.
    /// </summary>
    public static ContractViolation? Validate(FamilyEdge m)
    {
        return null;
    }

    /// <summary>
    /// The query has no fields, so nothing is written and its encoding is empty.
    /// </summary>
    public static void Write(ProtoWriter w, FamilyGraphQuery m)
    {
    }

    public static FamilyGraphQuery ReadFamilyGraphQuery(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        // Every field is skipped, so any well-formed bytes a sender adds still decode to an empty
        // query.
        while (m.TryReadTag(out _, out WireType wt))
        {
            m.Skip(wt);
        }
        return new FamilyGraphQuery
        {
        };
    }

    public static ContractViolation? Validate(FamilyGraphQuery m)
    {
        return null;
    }

    public static void Write(ProtoWriter w, FamilyGraphView m)
    {
        if (m.Nodes != null)
        {
            foreach (var e in m.Nodes)
            {
                // The lambda resolves to the FamilyNode overload of Write. Each node becomes a
                // separate field 1 entry, which the reader treats as a repeated field.
                w.WriteMessage(1, e, (wr, x) => Write(wr, x));
            }
        }
        if (m.Edges != null)
        {
            foreach (var e in m.Edges)
            {
                // Edges go out the same way under field 2. Each list is kept apart on read, so
                // nodes and edges may interleave on the wire.
                w.WriteMessage(2, e, (wr, x) => Write(wr, x));
            }
        }
        // Truncated is written only when true.
        if (m.Truncated) w.WriteBool(3, m.Truncated);
    }

    public static FamilyGraphView ReadFamilyGraphView(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        List<FamilyNode> nodes = new List<FamilyNode>();
        List<FamilyEdge> edges = new List<FamilyEdge>();
        bool truncated = false;
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    // Each entry's bytes decode as a standalone FamilyNode and are added in
                    // arrival order.
                    if (wt == WireType.Len) { nodes.Add(ReadFamilyNode(m.ReadBytesSpan())); continue; }
                    break;
                case 2:
                    if (wt == WireType.Len) { edges.Add(ReadFamilyEdge(m.ReadBytesSpan())); continue; }
                    break;
                case 3:
                    if (wt == WireType.Varint) { truncated = m.ReadBool(); continue; }
                    break;
            }
            m.Skip(wt);
        }
        return new FamilyGraphView
        {
            Nodes = nodes.ToArray(),
            Edges = edges.ToArray(),
            Truncated = truncated,
        };
    }

    /// <summary>
    /// Counts are checked before contents: up to 96 nodes and 192 edges pass. A view with 97 nodes
    /// fails on Nodes before any name is examined.
    /// </summary>
    public static ContractViolation? Validate(FamilyGraphView m)
    {
        { var s0 = m.Nodes; if (s0 != null) { if (s0.Length > 96) return new ContractViolation("FamilyGraphView", "Nodes", "max_length"); } }
        { var s0 = m.Edges; if (s0 != null) { if (s0.Length > 192) return new ContractViolation("FamilyGraphView", "Edges", "max_length"); } }
        if (m.Nodes != null) { foreach (var item in m.Nodes) { var sub = Validate(item); if (sub != null) return sub; } }
        // Edge validation always returns null, so at this stage only node names can fail.
        if (m.Edges != null) { foreach (var item in m.Edges) { var sub = Validate(item); if (sub != null) return sub; } }
        return null;
    }

    public static void Write(ProtoWriter w, FamilyNode m)
    {
        if (m.Handle != 0) w.WriteUInt32(1, m.Handle);
        if (m.Kind != 0) w.WriteInt32(2, (int)m.Kind);
        // Names longer than 64 characters are still written. Only Validate rejects them.
        if (!string.IsNullOrEmpty(m.Name)) w.WriteString(3, m.Name);
        if (m.Group != 0) w.WriteUInt32(4, m.Group);
        if (m.Depth != 0) w.WriteInt32(5, m.Depth);
    }

    public static FamilyNode ReadFamilyNode(ReadOnlySpan<byte> data)
    {
        var m = new ProtoReader(data);
        uint handle = 0;
        FamilyNodeKind kind = 0;
        string? name = "";
        uint group = 0;
        int depth = 0;
        while (m.TryReadTag(out int field, out WireType wt))
        {
            switch (field)
            {
                case 1:
                    if (wt == WireType.Varint) { handle = m.ReadUInt32(); continue; }
                    break;
                case 2:
                    if (wt == WireType.Varint) { kind = (FamilyNodeKind)m.ReadInt32(); continue; }
                    break;
                case 3:
                    if (wt == WireType.Len) { name = m.ReadString(); continue; }
                    break;
                case 4:
                    if (wt == WireType.Varint) { group = m.ReadUInt32(); continue; }
                    break;
                case 5:
                    if (wt == WireType.Varint) { depth = m.ReadInt32(); continue; }
                    break;
            }
            m.Skip(wt);
        }
        return new FamilyNode
        {
            Handle = handle,
            Kind = kind,
            Name = name,
            Group = group,
            Depth = depth,
        };
    }

    /// <summary>
    /// A 64-character name passes, a 65-character one fails, and null passes.
    /// </summary>
    public static ContractViolation? Validate(FamilyNode m)
    {
        { var s0 = m.Name; if (s0 != null) { if (s0.Length > 64) return new ContractViolation("FamilyNode", "Name", "max_length"); } }
        return null;
    }
}
