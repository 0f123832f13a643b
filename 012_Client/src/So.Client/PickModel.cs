/*
 * Immutable records describe pick rows and the groups that hold them; a group carries its own rows
 * plus optional titled folds of further rows.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using So.Catalog;
using So.UI;

namespace So.Client;

internal sealed record PickRow(
    string Id,
    string Label,
    string? Icon = null,
    string? Detail = null,
    (string Text, uint Rgba)? Delta = null,
    string? Action = null,
    bool Enabled = true,
    string? Info = null,
    string? Name = null)
{
    /// <summary>
    /// Tag sits outside the positional parameters, so it is set with an object initializer, yet it
    /// still counts in record equality.
    /// </summary>
    public object? Tag { get; init; }
}

internal sealed record PickGroup(
    string Key,
    string Title,
    IReadOnlyList<PickRow> Rows,
    string? Empty = null)
{
    /// <summary>
    /// Defaults to a shared empty array, so Folds is non-null unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<(string Key, string Title, IReadOnlyList<PickRow> Rows)> Folds { get; init; } =
        Array.Empty<(string, string, IReadOnlyList<PickRow>)>();

    public int Limit { get; init; } = int.MaxValue;
}
