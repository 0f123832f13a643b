using System.Text.RegularExpressions;
using So.Contracts;

namespace So.Assistant.Skills;

/// <summary>
/// Pattern-routed "fit <module>" / "install <X> in <slot>" skill. Resolves the module
/// and socket by text, mutates the bundle (compute → mutate → revalidate), and returns
/// a patch + trace summary so the next render reflects the change without re-running
/// deterministic stages.
/// </summary>
public sealed partial class EquipSkill : IAssistantSkill
{
    /// <summary>
    /// The id also goes into ConflictingPlans on success, so changing it changes which plans are
    /// treated as conflicting.
    /// </summary>
    public string Id => "equip";
    public string Description => "Equip a module onto a ship: 'fit MBG'.";
    public SkillInvocationKind Kind => SkillInvocationKind.WritePatch;

    /// <summary>
    /// CanHandle and the regex must agree. A phrase added here but not to the regex still routes
    /// here, but the whole text then becomes the module query.
    /// </summary>
    private static readonly string[] EquipPhrases =
    {
        "fit", "install", "mount", "equip", "put on",
    };

    public bool CanHandle(AssistantIntent intent)
    {
        if (intent.RawText is null) return false;
        // Only leading whitespace is trimmed, so "  fit MBG" matches. The trailing text stays for
        // the word-boundary check.
        var text = intent.RawText.TrimStart();
        foreach (var phrase in EquipPhrases)
        {
            // The phrase must be the whole text or be followed by whitespace. "fit" and "fit MBG"
            // match; "fitness" and "fit," do not.
            if (text.StartsWith(phrase, StringComparison.OrdinalIgnoreCase)
                && (text.Length == phrase.Length || char.IsWhiteSpace(text[phrase.Length])))
                return true;
        }
        return false;
    }

    // Anchor at the start so "target me with X" can't accidentally route to this
    // skill via a later " fit <token>" match.
    [GeneratedRegex(@"^(?:fit|install|mount|equip|put on)\s+(?:a\s+|an\s+|the\s+|my\s+)?(?<mod>.+?)(?:\s+(?:in|on|to|into|onto|at)\s+(?:the\s+|my\s+)?(?<sock>.+?)(?:\s+(?:socket|slot|mount))?)?$", RegexOptions.IgnoreCase)]
    private static partial Regex FitCommandRegex();

    /// <summary>
    /// Steps run in this order: parse text, find the ship, the module, then the socket, then mutate
    /// and revalidate. Every early exit returns no patch and hands back the current trace
    /// unchanged.
    /// </summary>
    public SkillResult Invoke(SkillContext ctx)
    {
        if (ctx.Intent.RawText is null)
        {
            return new SkillResult(
                Skill: Id,
                Response: "Tell me what to fit, e.g. \"fit MBG\".",
                BundlePatch: null,
                Trace: ctx.CurrentTrace);
        }

        var raw = ctx.Intent.RawText.Trim();
        var match = FitCommandRegex().Match(raw);
        // If the regex fails (for example a bare "fit", which has no module after it), the whole
        // trimmed text is used as the module query.
        var modQuery = match.Success ? match.Groups["mod"].Value.Trim() : raw;
        // A socket named in the text wins over the intent's Placement. With neither, sockQuery is
        // null and the resolver gets no hint.
        var sockQuery = match.Success && match.Groups["sock"].Success
            ? match.Groups["sock"].Value.Trim()
            : (ctx.Intent.Placement?.Trim() ?? null);

        // The ship is resolved first, so a missing ship is reported before any catalog lookup.
        var ship = ResolveActorShip(ctx);
        if (ship is null)
        {
            return new SkillResult(
                Skill: Id,
                Response: "I need a target ship to fit you onto — pick one first.",
                BundlePatch: null,
                Trace: ctx.CurrentTrace);
        }

        var moduleResolution = ModuleResolver.Resolve(ctx.Mineral, modQuery);
        if (moduleResolution.Module is null)
        {
            // The resolver either found nothing or found several candidates; each case gets its
            // own message.
            var response = moduleResolution.Ambiguous
                ? $"\"{modQuery}\" is ambiguous — try a more specific name."
                : $"I don't recognize a module called \"{modQuery}\" in this catalog.";
            // Hand the no-op back to the LLM so the final ResponseGeneration can
            // surface the suggested alternatives as prose. The canned ack stays as
            // the fallback when no LLM is wired.
            return new SkillResult(
                Skill: Id,
                Response: response,
                BundlePatch: null,
                Trace: ctx.CurrentTrace,
                Diagnostics: ctx.Diagnostics with
                {
                    NeedsInterpretation = true,
                    AdditionalContext = new Dictionary<string, object?>
                    {
                        ["reason"] = "equip.no-module-match",
                        ["suggestedAlternatives"] = moduleResolution.SuggestedAlternatives,
                        ["ambiguous"] = moduleResolution.Ambiguous,
                    },
                });
        }

        var socketResolution = SocketResolver.Resolve(ContractsEquipSlotResolver.Shared, ship, sockQuery);
        if (socketResolution.Socket is null)
        {
            // A null query reads as "a suitable socket" in the message.
            return new SkillResult(
                Skill: Id,
                Response: $"I can't find a {sockQuery ?? "suitable socket"} on {ship.Name}.",
                BundlePatch: null,
                Trace: ctx.CurrentTrace,
                Diagnostics: ctx.Diagnostics with
                {
                    NeedsInterpretation = true,
                    AdditionalContext = new Dictionary<string, object?>
                    {
                        ["reason"] = "equip.socket-resolve-failed",
                        ["suggestedAlternatives"] = socketResolution.SuggestedAlternatives,
                        ["shipName"] = ship.Name,
                    },
                });
        }

        // This changes the ship in place before validation runs. Revalidation below sees the
        // fitted module.
        ContractsEquipMutator.Apply(
            ship,
            moduleResolution.Module,
            socketResolution.Socket.Value,
            ctx.Catalog,
            ctx.Timestamp,
            out var equipTrace);

        // Revalidate via the SAME assembler path used at load time.
        var rebuild = GraphAssembler.RevalidateBundle(
            ctx.ActorEntityId,
            ctx.SystemEntityId,
            ctx.Mineral,
            ctx.Telemetry,
            ctx.PolicyEvaluator,
            ctx.Catalog,
            ctx.Interpretation,
            ctx.GatedEntityIds,
            ctx.Provenance,
            ctx.LlmAttempts);

        // Only a passing report produces a patch. The failure text lists at most three distinct
        // diagnostic codes, joined by "; ".
        if (!rebuild.ValidationReport.Passed)
        {
            // Validation failed — return a text-only result with the trace so the
            // caller sees the failure. The bundle isn't patched; we don't ship a
            // half-applied state.
            var failures = string.Join("; ",
                rebuild.ValidationReport.Failures.Select(f => f.DiagnosticCode).Distinct().Take(3));

            return new SkillResult(
                Skill: Id,
                Response: $"Couldn't fit {moduleResolution.Module.Name ?? moduleResolution.Module.Id} on {ship.Name} — validation failed ({failures}).",
                BundlePatch: null,
                Trace: ctx.CurrentTrace);
        }

        // Success — emit the patch. The trace summary goes via the deterministic
        // ResponseGeneration in the next pipeline pass, not directly here.

        return new SkillResult(
            Skill: Id,
            Response: $"Fitted {moduleResolution.Module.Name ?? moduleResolution.Module.Id} to {ship.Name}.",
            BundlePatch: new BundlePatch(
                ReplaceBundle: null,
                ReplaceRenderModel: rebuild.RenderModel,
                AppendValidationReport: rebuild.ValidationReport,
                AppendTrace: equipTrace)
            {
                ReplaceCurrentUiState = ctx.CurrentUiState with
                {
                    SelectedNodeId = ship.Loid.ToString(),
                    ActiveTab = "modules",
                    ActiveTrace = equipTrace,
                    ValidationState = "passed",
                    BundleVersion = ctx.CurrentUiState.BundleVersion + 1,
                },
            },
            ConflictingPlans: new[] { Id });
    }

    /// <summary>
    /// Resolve the actor's ship from the bundle. Walks up the actor entity's parent
    /// chain (containment) looking for an entity that has a state node.
    /// </summary>
    private static Loid? ResolveActorShip(SkillContext ctx)
    {
        // Cheap walk-up: the actor's parent UID, then up through containment until we
        // hit an entity with a state node. Bounded depth.
        var current = ctx.Bundle.Entities.GetValueOrDefault(ctx.ActorEntityId.ToString())?.ParentUid;
        // At most eight hops up the parent chain. A deeper or looping chain yields null instead of
        // spinning.
        for (var depth = 0; depth < 8 && current is not null; depth++)
        {
            // A parent id with no entity ends the walk with null; it is not skipped.
            if (!ctx.Bundle.Entities.TryGetValue(current, out var entity))
                return null;

            // A ship is recognised by a state entry keyed "<uid>::state".
            if (ctx.Bundle.State.ContainsKey($"{current}::state"))
                return ctx.ActorEntityId.ToString() == current
                    ? ctx.ActorEntityId
                    : new Loid(Guid.Parse(current));

            // Move one level up the containment chain.
            current = entity.ParentUid;
        }
        return null;
    }
}
