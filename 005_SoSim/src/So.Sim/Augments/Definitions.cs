/*
 * Defines every augment as a static definition and holds the rules for installing them and
 * applying their effects. Each method resolves ids through Find, which searches the All list, so a
 * definition left out of All is invisible everywhere here. Slots and HighRankCostFactor fold over
 * the installed development ids. CanInstall runs its checks in a fixed order and reports the
 * implant an install would displace. Apply merges the effects of implants and development nodes,
 * scales the overdriven install's effects, and writes the result and the cost factor into a
 * SkillSet.
 */
using System.Text.Json;
using So.Catalog;
using System;
using System.Collections.Generic;
using System.Linq;
namespace So.Sim.Augments;

/// <summary>
/// All members are static and the definitions are readonly records, so the class keeps no mutable
/// state of its own.
/// </summary>
public static class AugmentCatalog
{
    /// <summary>
    /// Pilot slots available with no Integration node installed; Slots adds each installed node's
    /// OpensSlots to this.
    /// </summary>
    public const int BaseSlots = 1;
    /// <summary>
    /// Matches the stat string the Intrusion interfaces emit in their Effects, so callers can read
    /// hacking strength by this name.
    /// </summary>
    public const string HackingStrengthStat = "hacking_strength";

    /// <summary>
    /// Tier-one interfaces leave GateRank at its default of 2, so CanInstall needs a live rank of
    /// at least 2 in one of the listed cells.
    /// </summary>
    public static readonly AugmentDef SurveyA1 = new("aug.survey_interface_a1", "Survey Interface A1", AugmentKind.Implant, "survey", 1, ["survey.analysis"], [("scan_speed", 0.11111111111111116)]) { Price = 49_900 };
    public static readonly AugmentDef ExtractionA1 = new("aug.extraction_interface_a1", "Extraction Interface A1", AugmentKind.Implant, "extraction", 1, ["mining.mineral"], [("mining_rate", 0.04)]) { Price = 49_900 };
    public static readonly AugmentDef FabricationA1 = new("aug.fabrication_interface_a1", "Fabrication Interface A1", AugmentKind.Implant, "fabrication", 1, ["manufacturing.hull_assembly", "manufacturing.systems_fab"], [("build_time", -0.04)]) { Price = 49_900 };
    public static readonly AugmentDef TacticalA1 = new("aug.tactical_interface_a1", "Tactical Interface A1", AugmentKind.Implant, "tactical", 1, ["weapons.energy", "weapons.projectile"], [("turret_tracking", 0.04)]) { Price = 49_900 };
    /// <summary>
    /// Fleet interfaces carry two effects; Effects flattens both into the stack, so one install
    /// yields two entries.
    /// </summary>
    public static readonly AugmentDef FleetA1 = new("aug.fleet_interface_a1", "Fleet Interface A1", AugmentKind.Implant, "fleet", 1, ["remote.machine_coordination"], [("usable_cargo", 0.025), ("remote_range_jumps", 1)]) { Price = 49_900 };

    // Interface tiers 2-4.
    public static readonly AugmentDef SurveyA2 = new("aug.survey_interface_a2", "Survey Interface A2", AugmentKind.Implant, "survey", 2, ["survey.analysis"], [("scan_speed", 0.17647058823529416)]) { Price = 181_000 };
    public static readonly AugmentDef SurveyA3 = new("aug.survey_interface_a3", "Survey Interface A3", AugmentKind.Implant, "survey", 3, ["survey.analysis"], [("scan_speed", 0.25)]) { Price = 565_000 };
    public static readonly AugmentDef SurveyA4 = new("aug.survey_interface_a4", "Survey Interface A4", AugmentKind.Implant, "survey", 4, ["survey.analysis"], [("scan_speed", 0.33333333333333326)]) { Price = 1_505_000 };
    public static readonly AugmentDef ExtractionA2 = new("aug.extraction_interface_a2", "Extraction Interface A2", AugmentKind.Implant, "extraction", 2, ["mining.mineral"], [("mining_rate", 0.06)]) { Price = 181_000 };
    public static readonly AugmentDef ExtractionA3 = new("aug.extraction_interface_a3", "Extraction Interface A3", AugmentKind.Implant, "extraction", 3, ["mining.mineral"], [("mining_rate", 0.08)]) { Price = 565_000 };
    public static readonly AugmentDef ExtractionA4 = new("aug.extraction_interface_a4", "Extraction Interface A4", AugmentKind.Implant, "extraction", 4, ["mining.mineral"], [("mining_rate", 0.1)]) { Price = 1_505_000 };
    public static readonly AugmentDef FabricationA2 = new("aug.fabrication_interface_a2", "Fabrication Interface A2", AugmentKind.Implant, "fabrication", 2, ["manufacturing.hull_assembly", "manufacturing.systems_fab"], [("build_time", -0.06)]) { Price = 181_000 };
    public static readonly AugmentDef FabricationA3 = new("aug.fabrication_interface_a3", "Fabrication Interface A3", AugmentKind.Implant, "fabrication", 3, ["manufacturing.hull_assembly", "manufacturing.systems_fab"], [("build_time", -0.08)]) { Price = 565_000 };
    public static readonly AugmentDef FabricationA4 = new("aug.fabrication_interface_a4", "Fabrication Interface A4", AugmentKind.Implant, "fabrication", 4, ["manufacturing.hull_assembly", "manufacturing.systems_fab"], [("build_time", -0.1)]) { Price = 1_505_000 };
    public static readonly AugmentDef TacticalA2 = new("aug.tactical_interface_a2", "Tactical Interface A2", AugmentKind.Implant, "tactical", 2, ["weapons.energy", "weapons.projectile"], [("turret_tracking", 0.06)]) { Price = 181_000 };
    public static readonly AugmentDef TacticalA3 = new("aug.tactical_interface_a3", "Tactical Interface A3", AugmentKind.Implant, "tactical", 3, ["weapons.energy", "weapons.projectile"], [("turret_tracking", 0.08)]) { Price = 565_000 };
    public static readonly AugmentDef TacticalA4 = new("aug.tactical_interface_a4", "Tactical Interface A4", AugmentKind.Implant, "tactical", 4, ["weapons.energy", "weapons.projectile"], [("turret_tracking", 0.1)]) { Price = 1_505_000 };
    public static readonly AugmentDef FleetA2 = new("aug.fleet_interface_a2", "Fleet Interface A2", AugmentKind.Implant, "fleet", 2, ["remote.machine_coordination"], [("usable_cargo", 0.05), ("remote_range_jumps", 1)]) { Price = 181_000 };
    public static readonly AugmentDef FleetA3 = new("aug.fleet_interface_a3", "Fleet Interface A3", AugmentKind.Implant, "fleet", 3, ["remote.machine_coordination"], [("usable_cargo", 0.075), ("remote_range_jumps", 1)]) { Price = 565_000 };
    public static readonly AugmentDef FleetA4 = new("aug.fleet_interface_a4", "Fleet Interface A4", AugmentKind.Implant, "fleet", 4, ["remote.machine_coordination"], [("usable_cargo", 0.1), ("remote_range_jumps", 1)]) { Price = 1_505_000 };
    public static readonly AugmentDef IntrusionA1 = new("aug.intrusion_interface_a1", "Intrusion Interface A1", AugmentKind.Implant, "intrusion", 1, ["survey.counter_surveillance"], [("hacking_strength", 0.05)]) { Price = 49_900 };
    public static readonly AugmentDef IntrusionA2 = new("aug.intrusion_interface_a2", "Intrusion Interface A2", AugmentKind.Implant, "intrusion", 2, ["survey.counter_surveillance"], [("hacking_strength", 0.1)]) { Price = 181_000 };
    public static readonly AugmentDef IntrusionA3 = new("aug.intrusion_interface_a3", "Intrusion Interface A3", AugmentKind.Implant, "intrusion", 3, ["survey.counter_surveillance"], [("hacking_strength", 0.15)]) { Price = 565_000 };
    public static readonly AugmentDef IntrusionA4 = new("aug.intrusion_interface_a4", "Intrusion Interface A4", AugmentKind.Implant, "intrusion", 4, ["survey.counter_surveillance"], [("hacking_strength", 0.2)]) { Price = 1_505_000 };

    // The lattice (devlog #64). Integration opens a slot;
    // Deep Recall discounts high-rank costs.
    public static readonly AugmentDef Integration1 = new("dev.integration_1", "Neural Lattice: Integration I", AugmentKind.Development, "integration_1", 2, [], []) { OpensSlots = 1 };
    /// <summary>
    /// Development nodes keep the default empty GateCells and Effects. CanInstall returns for them
    /// before any skill, origin or slot check, so only duplicate installs are refused.
    /// </summary>
    public static readonly AugmentDef Integration2 = new("dev.integration_2", "Neural Lattice: Integration II", AugmentKind.Development, "integration_2", 4, [], []) { OpensSlots = 1 };
    public static readonly AugmentDef DeepRecall1 = new("dev.deep_recall_1", "Neural Lattice: Deep Recall I", AugmentKind.Development, "deep_recall_1", 4, [], []) { HighRankCostFactor = 0.85 };
    public static readonly AugmentDef DeepRecall2 = new("dev.deep_recall_2", "Neural Lattice: Deep Recall II", AugmentKind.Development, "deep_recall_2", 5, [], []) { HighRankCostFactor = 0.7 };

    // The three forms: an agentic Pilot slot, a hull-systems module
    // (devlog #96 Owner rule), or a symbiont within the Span.
    public static readonly AugmentDef TranslatorImplant = new("aug.translator_implant_a1", "Neural Translator Implant", AugmentKind.Implant, "translator", 1, ["survey.xenolinguistics", "survey.computers"], []) { Price = 49_900, TranslatorForm = Languages.TranslatorForm.NeuralImplant };
    public static readonly AugmentDef ProtocolCoProcessor = new("aug.protocol_coprocessor_a1", "Protocol Co-processor", AugmentKind.Implant, "translator", 1, ["survey.xenolinguistics", "survey.computers"], []) { Price = 49_900, TranslatorForm = Languages.TranslatorForm.CoProcessor };
    public static readonly AugmentDef SymbiontInterpreter = new("aug.symbiont_interpreter_a1", "Symbiont Interpreter", AugmentKind.Implant, "translator", 1, ["survey.xenolinguistics", "survey.computers"], []) { Price = 49_900, TranslatorForm = Languages.TranslatorForm.Symbiont };

    /// <summary>
    /// Find scans this list in order, so if two definitions ever shared an id, the earlier one
    /// would win.
    /// </summary>
    public static IReadOnlyList<AugmentDef> All { get; } =
    [
        SurveyA1, ExtractionA1, FabricationA1, TacticalA1, FleetA1,
        Integration1, Integration2, DeepRecall1, DeepRecall2,
        // The linguistics family (devlog #96): three paths to the same accrual.
        TranslatorImplant, ProtocolCoProcessor, SymbiontInterpreter,
        IntrusionA1, IntrusionA2, IntrusionA3, IntrusionA4,
        SurveyA2, SurveyA3, SurveyA4,
        ExtractionA2, ExtractionA3, ExtractionA4,
        FabricationA2, FabricationA3, FabricationA4,
        TacticalA2, TacticalA3, TacticalA4,
        FleetA2, FleetA3, FleetA4,
    ];

    /// <summary>
    /// Linear search; an id missing from All yields null, which the callers below treat as
    /// contributing nothing.
    /// </summary>
    public static AugmentDef? Find(string id) => All.FirstOrDefault(a => a.Id == id);

    /// <summary>Agentic Pilot slots: base plus every installed Integration
    /// node (architect decision #64 — an implant does not open slots).</summary>
    public static int Slots(IEnumerable<string> development) =>
        BaseSlots + development.Select(Find).Sum(d => d?.OpensSlots ?? 0);

    /// <summary>Why <paramref name="item"/> cannot be installed, or None.
    /// <paramref name="replaces"/> names the implant the install swaps out:
    /// the family incumbent, or <paramref name="replace"/> at a full stack.</summary>
    public static AugmentRefusal CanInstall(string item, Skills.SkillSet skills, IReadOnlyCollection<string> implants,
        IReadOnlyCollection<string> development, string? replace, out string? replaces,
        // Body-origin gating (devlog #96 §§C–D): a translator form must be native to the body
        // or inside its Map Standing's allowance, unless this host's strict gate is off.
        string bodyOrigin = "sol", Func<string, bool>? foreignAllowed = null)
    {
        // The out parameter must be assigned on every path; clearing it first means every refusal
        // reports no displaced implant.
        replaces = null;
        var a = Find(item);
        // Unknown ids are refused before any other check, so later steps can rely on a non-null
        // definition.
        if (a is null) return AugmentRefusal.Unknown;
        // Development nodes are not slot-bound and have no family, so the only refusal they can
        // get is AlreadyInstalled.
        if (a.Kind == AugmentKind.Development)
            return development.Contains(a.Id) ? AugmentRefusal.AlreadyInstalled : AugmentRefusal.None;
        // An implant already in the stack is refused before the family check, which would
        // otherwise name it as its own replacement.
        if (implants.Contains(a.Id)) return AugmentRefusal.AlreadyInstalled;
        if (a.TranslatorForm != Languages.TranslatorForm.None)
        {
            // A translator form passes if its origin equals the body's, or if the foreignAllowed
            // callback accepts it. With no callback, any form whose origin differs from bodyOrigin
            // is refused as Foreign.
            var form_origin = Social.OriginAccess.FormOrigin(a.TranslatorForm);
            if (form_origin != bodyOrigin && !(foreignAllowed?.Invoke(form_origin) ?? false))
                return AugmentRefusal.Foreign;
        }
        // One qualifying cell is enough. For example, a Fabrication interface passes with
        // hull_assembly at rank 2 even if systems_fab is 0. An empty GateCells list skips the gate
        // entirely.
        if (a.GateCells.Count > 0 && !a.GateCells.Any(c => skills.LiveRank(c) >= a.GateRank))
            return AugmentRefusal.NeedsSkill;
        // The incumbent is the first installed implant of the same family; installed ids that Find
        // cannot resolve have no family and never match. Because this runs before the slot count,
        // an upgrade within a family succeeds even with every slot full. For example, with
        // SurveyA1 installed, SurveyA2 returns None and replaces is SurveyA1's id.
        replaces = implants.FirstOrDefault(i => Find(i)?.Family == a.Family);
        if (replaces is not null) return AugmentRefusal.None;
        // The count includes every installed implant id, resolvable or not. With both Integration
        // nodes installed, Slots gives 1 + 1 + 1 = 3, so a fourth implant of a new family falls
        // through to the replace check.
        if (implants.Count < Slots(development)) return AugmentRefusal.None;
        // An explicit replacement is honoured only if it is actually installed; otherwise a full
        // stack ends in SlotsFull.
        if (replace is not null && implants.Contains(replace)) { replaces = replace; return AugmentRefusal.None; }
        return AugmentRefusal.SlotsFull;
    }

    /// <summary>Effect sources of an installed stack.</summary>
    public static IEnumerable<(string Stat, double Value)> Effects(IEnumerable<string> installed) =>
        installed.Select(Find).Where(a => a is not null).SelectMany(a => a!.Effects);

    // The strictest high-rank cost factor installed.
    public static double HighRankCostFactor(IEnumerable<string> development) =>
        development.Select(Find).Where(a => a is not null).Select(a => a!.HighRankCostFactor).DefaultIfEmpty(1).Min();

    /// Push the installed gear into the skill set: the effects of every
    /// install, the overdriven one's scaled by the overdrive factor.
    public static void Apply(Skills.SkillSet skills, IEnumerable<string> implants, IEnumerable<string> development,
        string? overdrive = null, double overdriveFactor = 1)
    {
        // The development sequence is materialised once because it is read twice, by the effect
        // merge and by HighRankCostFactor, and a lazy source could otherwise be enumerated twice.
        var dev = development.ToArray();
        // With no overdrive this is the plain Effects merge. Otherwise each effect of the
        // definition whose Id equals overdrive is multiplied by overdriveFactor, and all others
        // pass through unchanged. For example, overdriving ExtractionA2 by 1.5 turns mining_rate
        // 0.06 into 0.09. An overdrive id that matches nothing leaves every value unscaled.
        skills.SetGear(overdrive is null
            ? Effects(implants.Concat(dev))
            : implants.Concat(dev).Select(Find).Where(a => a is not null)
                .SelectMany(a => a!.Effects.Select(e => a.Id == overdrive ? (e.Stat, e.Value * overdriveFactor) : e)));
        // The factor is derived only from development ids, since implants keep the default of 1
        // and could never lower the minimum.
        skills.HighRankCostFactor = HighRankCostFactor(dev);
    }

}
