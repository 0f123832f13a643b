using System;

namespace So.Contracts;

/// <summary>
/// One language the captain has heard, in one captain's sheet. Carries the whole priority
/// chain `So.Core.LanguageService.Hearing.cs` computes:
///
///   learned (study) ⊔ researched (read *The Tongue* and the dictionaries) → gear-derived floor →
///   national device cap → derived → effective (what the comms and translator consume) →
///   comprehension band.
///
/// The five quantities are reported separately rather than collapsed, because the *cause* of the
/// current comprehension is itself what a captain needs to read: a translator that isn't fitted
/// and a class-1 captain will both *show* an English line of a Kesh text, but the former fixes
/// itself by being plugged in and the latter by `language study`.
///
/// `glyph_count` + `script_system` + `script_seed_u64` are what the client's *noita glyph
/// system* (the ⧗ crank — **no guessing, no substitution**) renders a line's glyphs from, as a
/// *reference* — the client folds the seed to a 32-bit snarl root and picks parameters the way
/// the tool's prototype does. The captain's *own* hand-writing of the language is
/// `HandwritingSheet`, a different gift entirely: the captain's glyphs, not the language's.
/// </summary>
[Message(932u)]
public sealed record LanguageInfo
{
    /// <summary>Language handle (index into the session's language table).</summary>
    [Field(1)] public uint Handle { get; init; }

    /// <summary>Phase 1 set: heard / learning / known.</summary>
    [Field(2)] public LanguageStateCode State { get; init; }

    /// <summary>The invented name, or the captain's label — whatever the language is called
    /// *right now* — and never a name other than Shipspeak in Shipspeak's own script. Carried
    /// here, not as a static catalog, because there are 4 in a fresh session and potentially
    /// millions: the client's display catalog is for *what the captain typed*, and identity
    /// lives in the numeric handles.</summary>
    [Field(3, MaxLength = 64)] public string Name { get; init; } = "";

    /// <summary>The noita-port seed for the glyph system, as a `u64` — the tool's sheet type, which
    /// draws a name's glyph-word by folding this 64-bit value to its low 32 bits as the *snarl
    /// root* and drawing several chained snarls from a deterministic ChaCha20 stream (the noita
    /// ⧗ crank's *Hand* tab). Meaningless for an unnamed spots language (Shipspeak), which sends 0.
    /// The client folds to u32 only when it crosses into the *Language 101* tool (which takes a
    /// `u32`, since its sources used 32-bit roots — 0x0000C1D3 for Shipspeak, 0x20200001 for
    /// noita), so the canonical noita ⧗ root passes through losslessly and other names'
    /// terrain-derived seeds are widened, not truncated.</summary>
    [Field(4)] public ulong ScriptSeed { get; init; }

    /// <summary>
    /// The drawn family the client reanimates this language's glyphs with — the captain's
    /// *Prefs 2* pick (`0` noita · `1` scratch · `2` latin · `3` klingon · `4` writer's-hand ·
    /// `5` overlay · `6` vola · `7` dots · `8` spots). Stamped at record/issue time from the
    /// captain's handwriting-script setting (`LanguageService.ResolveHandwritingSystem` — the raw
    /// value *is* the client's `glyph_lang` index); the client renders
    /// `Glyph.lang_for_system(script)` directly and only guards against the unknown bytes the
    /// tools grew after a cached build (see `Packet.LANGUAGE_INFO_DECODE`.)
    /// </summary>
    [Field(5)] public ScriptSystemCode Script { get; init; }

    /// <summary>How many glyphs the script draws from per language — carried so the client does
    /// not have to know about the noita plugin's `glyph_count` (which widens with the contrast
    /// filters the gear layers in).</summary>
    [Field(6)] public uint GlyphCount { get; init; }

    /// <summary>
    /// Whether this language's writing runs *right to left* — the script family's structural
    /// direction, the noita-port `* ⧗ ⊕ :-` atoms' mirror (`langs.rs::Language::rtl`: only
    /// serifs()'s `δ ′ & ‵ ‴` carry it). Round-1: no bundled language sets it (the Shipspeak's
    /// four are left-to-right by construction), so every row is `false` today and the glyph
    /// strip lays out exactly as before; the wire + the catalog column are in place so a
    /// captured RTL language ships by setting the flag in `renderScript`, not by revising this
    /// reply. The client mirrors what it draws (the `'r| `-style reverse run) and, in the
    /// *Shipspeak Language 101* tool (LTR-only by design), reads this as the tour's *does not
    /// apply* flag.
    /// </summary>
    [Field(7)] public bool RightToLeft { get; init; }

    /// <summary>Whether listening and drilling is teaching this language (✨, Phase 3 grain).
    /// Carried so the client can shade the Sentence Constructor's listening bar without a second
    /// round trip (`So.Client`'s `ShipLanguage.isLearning`).</summary>
    [Field(8)] public ModalityCode Modality { get; init; }

    // --- The five-quantity split (0.0–1.0, exact from `ComprehensionOf`).

    /// <summary>Earned, per language, by listening, reading the captain writes with it, and
    /// being spoken to with it.</summary>
    [Field(9)] public double Learned { get; init; }
    /// <summary>The codex's shape, per language — *The Tongue* lifts Shipspeak, the
    /// dictionaries lift their language, and the floor is *shared* across related languages
    /// (`*.kesh` Studies One, `*.scrit` Studies One/Two); the client shows it double-barred
    /// because it is almost never the seated number.
    /// </summary>
    [Field(10)] public double Researched { get; init; }
    /// <summary>The gear floor: the plain translator table for Shipspeak alone, but for a
    /// gear-gated language (`grant = "dialect"`, today's *kesh*) this is the *cracked* dialect
    /// layer — the picture-tool contributions that pour into its own lexicon slot (`30%` in
    /// the shipped data: an honest partial code-key that still teaches *The Tongue*).
    /// </summary>
    [Field(11)] public double Gear { get; init; }
    /// <summary>
    /// The lexicon-derived share for a gear-gated *dialect* (0..1, its own lexicon domain —
    /// e.g. Kesh from `tool.language.kesh_studies_one`): the dialect's seated comprehension is
    /// `max(Gear, Derived)`, and rises as the captain studies the lexicon *or* bootstraps from
    /// `translator.json`'s dialect section — the effective language is *derived*, not switched.
    /// `0` (hidden on the wire) for plain captains and for the Shipspeak row.
    /// </summary>
    [Field(12)] public double Derived { get; init; }
    /// <summary>The comprehension used — `max(learned ⊔ researched, gear floor)`.</summary>
    [Field(13)] public double Effective { get; init; }
    /// <summary>The seated band: informal / formal / trusted — gives the five-quantity numbers a
    /// stable meaning across tool changes (the harness-change invariant).</summary>
    [Field(14)] public ComprehensionBand Band { get; init; }

    // --- Provenance.

    /// <summary>When (planet name / asserted origin) the captain first heard the language.</summary>
    [Field(15, MaxLength = 64)] public string FirstHeardAt { get; init; } = "";

    /// <summary>System-clock millis of the first hearing — used for "this just happened"
    /// ordering in the sheet (0 when unknown; older hearings).</summary>
    [Field(16)] public long FirstHeardMs { get; init; }

    // --- The captain's own writing with this language (its lexicon).

    /// <summary>
    /// What this language unlocks *next* — the ordered forward edges of its chain (the
    /// `unlocks`/`chains_to`/`teaches_toward` data joined through `lexicon.FactionKey`), as a
    /// `·`-joined line for the *Language* rail, or empty at the end of the chain. This is what
    /// makes the rail a view of *the game this captain is playing*: Shipspeak's next hop is
    /// `kesh`; a captain under a foreign faction lord sees `qswart` here instead, because the
    /// data says so. Deliberately free text (the same parameter-line contract the targets use),
    /// not a list — the client renders it verbatim, so a faction-added edge needs no code and
    /// no revision of this record.
    /// </summary>
    [Field(17, MaxLength = 128)] public string NextUnlock { get; init; } = "";

    /// <summary>How many decoded texts the captain is *holding* in this language — a source and
    /// a records shelf, or both — even without study. The engine's per-language lens on the
    /// *texts are walls taking books* cycle (*Lexicon in the Service*): the rail shows a
    /// language that's only been *decoded* before, and the chain line counts what's in the hold
    /// — Studies are the *work* of reading what's already held, so the count leads the rail.</summary>
    [Field(18)] public int TextsHeld { get; init; }
    [Field(19)] public int TextsStudied { get; init; }

    /// <summary>`·`-joined peoples who speak it (empty when unknown) — hearings, else the
    /// decodes.</summary>
    [Field(20, MaxLength = 64)] public string Speakers { get; init; } = "";

    // --- The translator's honesty (the harness-change numbers that travel with the sheet).

    /// <summary>A class-2 fit is aboard — it lends a band-2 captain 3.</summary>
    [Field(21)] public bool TranslatorFitted { get; init; }
    /// <summary>`translator.json`'s `effect_per_band` for this language's band — white propping
    /// black, the atlas's measured power law — not the captain's numbers.</summary>
    [Field(22)] public double LexiconSupport { get; init; }
    /// <summary>`tool.translator_class.<C>_targets_recorded` — how many times a real translator
    /// of the class had this language (or a dialect of it) as a target.</summary>
    [Field(23)] public int Recorded { get; init; }

    // --- The device that plugs in (003-device-families).

    /// <summary>`translator.json`'s `devices.<id>.display_name` (the projector's currently plugged-in device).</summary>
    [Field(24, MaxLength = 64)] public string Device { get; init; } = "";
    /// <summary>The national device cap on comprehension for this language.</summary>
    [Field(25)] public double DeviceCap { get; init; }
    /// <summary>The national cap is walking a *different family* over — empty when none.</summary>
    [Field(26, MaxLength = 96)] public string Family { get; init; } = "";
    /// <summary>`devices.<id>.effect_when_offline` (a flagship's `0.18` against rung-1's plain `0`).</summary>
    [Field(27)] public bool TranslatorOffline { get; init; }
    /// <summary>The family-exists notice's *centre* — the fresh projector's first-object page
    /// (`languages_101`) flashes it the frame the captain's database learns the family exists,
    /// *the page*, not the old Tools page (`languages_101.rs::FAMILIES::sync`).</summary>
    [Field(28)] public uint FamilyGroup { get; init; }
    /// <summary>A faction dialect, not a root language
    /// (`language_families.json`'s `dialect_of`).</summary>
    [Field(29)] public bool IsDialect { get; init; }
    [Field(30)] public uint DialectOf { get; init; }
    /// <summary>Registers of this language the devices sheet knows — the second
    /// code-key screen's middle row, the way the family count is the first's.</summary>
    [Field(31)] public int Registers { get; init; }

    /// <summary>Code-key inspector mode: unix-ms end of open inspection, or 0 when seated/stopped.
    /// The *Language* rail's Prefs-2 `︴ ▸` knob writes this seat (expire-on-read shadow code,
    /// `client_state.lua::c9-code-key`); the tool samples it.</summary>
    [Field(32)] public long CodeKeyUntilMs { get; init; }
    /// <summary>One full sample happened *after* the window (the table's expire-on-read rule) —
    /// the captured open panel's *The code key expired.* line.</summary>
    [Field(33)] public bool CodeKeyExpired { get; init; }

    /// <summary>How many things are in *The Captain's Remember* — the crown's count.</summary>
    [Field(34)] public int CaptainsRemember { get; init; }

    // --- The ship budget (003): the readout the tool reads instead of probing `cargo.json`.

    /// <summary>This in-tick hour, remaining (tick-clock estimate between harness reads) — `-1`
    /// until the first `cargo house_budget`.</summary>
    [Field(35)] public double BudgetHourLeft { get; init; }
    [Field(36)] public double BudgetHourMax { get; init; }
    [Field(37)] public double BudgetDayLeft { get; init; }

    /// <summary>How researched this language is in its dictionaries (0..1) — one number per
    /// language, whatever its entries, like `Learned`; what the coverage ring counts toward.</summary>
    [Field(38)] public double LexiconCoverage { get; init; }

    /// <summary>
    /// Where this language's research page lives: `<pdaId> <pageNumber>` — never empty for a
    /// language whose dictionaries the captain *holds from one itinerary*
    /// (`support.recorded_kesh_dictionaries` → `issue.<id>.texts`); empty for the pre-database
    /// rows — Shipspeak and the `eremic*` game-only / faction layers — which simply have no
    /// research page, so the client leaves TO STUDY empty rather than inventing a page.
    /// </summary>
    [Field(39, MaxLength = 48)] public string ResearchLink { get; init; } = "";

    /// <summary>How many of the dictionaries' pages the captain hasn't studied yet — the gap the
    /// issue's own numbered pages are waiting at (*kesh1/2/3*, working from the right).
    /// `LexiconCoverage` times the database's page count *is* the studied count; what's left is
    /// the author's reading order, so this counts down through it across the range.</summary>
    [Field(40)] public int TextsToStudy { get; init; }
}

/// <summary>One sheet of languages — heard-but-not-studied through seated.</summary>
[Message(933u)]
public sealed record LanguageSheet
{
    /// <summary>Everything heard — strongest comprehension first (ties: Shipspeak first, then
    /// most recently heard).</summary>
    [Field(1, MaxLength = 256)] public LanguageInfo[] Languages { get; init; } = Array.Empty<LanguageInfo>();

    /// <summary>Server clock — the client's 1-second interpolation refresh
    /// compares against this to advance its cached numbers.</summary>
    [Field(2)] public long ServerTimeMs { get; init; }
}
