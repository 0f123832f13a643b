/*
 * Message record holding the active tackle links as one array of link entries.
 */
using System;
using System.Runtime.CompilerServices;

#nullable enable

namespace So.Contracts
{
/// <summary>
/// The active tackle links.
/// </summary>
[Message(6663u)]
public sealed record TackleLinks
{
	public TackleLinks() {
		// Starts as an empty array, not null.
		Links = System.Array.Empty<TackleLinkInfo>();
	}

	[Field(1)] public TackleLinkInfo[] Links { get; init; }
}
}
