namespace So.Sim.Languages;

/// <summary>
/// A translation device in use — the character an item is WORN from, a consumable is
/// operated under, the set (character + gestalt, and every node it places), or permanent
/// equipment. The "activity that bootstraps communication" the founding module built:
/// outside the gestalt's bandwidth you communicate by MacGuffin. Every active device is a
/// quiet outlet for its form's language: the body's mic, a node's, an array's, worn
/// eartips', a sign's ink — tier acts as the form's modifier, and an unqualified body's
/// worn pair is spoken, not used. Over the gestalt (§3.7.2) the carrier reports points by
/// SPEECH RATE (§17.3) — a character at Set modifier; object forms report bare points. A
/// device that was not READ to the tower is not there: presence comes from observation
/// alone and never from the lines the LLM offers.
/// </summary>
/// <param name="Key">The language key (exact names for Words, Vocab_*, FacetOps_* for the rest).</param>
/// <param name="Name">The in-world name a Cite of this key carries — "headband", not an opaque token; the body shows up as "its natural mic" in prompts.</param>
/// <param name="Form">The device form — the name part is The Voice.NamePart(Form).</param>
/// <param name="TierCap">The highest-point modality; the form derates it once per tier of adjustment.</param>
/// <param name="Qualified">For a body: its mic (Character mode) — an unqualified one is worn as a headband instead. Always true for non-bodies.</param>
/// <param name="Output">Emitter strength ×Output on every capacity (110%), before the multi-device sum. 1.0 for personal gear and makeshift forms.</param>
public readonly record struct TranslatorDevice(string Key, string Name, TranslatorForm Form, double TierCap, bool Qualified, double Output = 1.0)
{
    /// <summary>True when the form speaks as a character — the mic the comms naming must credit (no body character, no vesselName).</summary>
    public bool Character => Translators.IsCharacterForm(Form);

    /// <summary>Broadcast capacity in one modality, Output-scaled.</summary>
    public double CapFor(Modality m) => Qualified ? Translators.CapFor(Form, TierCap, m) * Output : 0.0;
}
