using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using So.Sim.Social;

namespace So.Sim.Strategy;

/// <summary>The versioned migration pipeline for saved Strategic states: each schema
/// change writes one STEP of straight-line code, the loader applies them IN ORDER to
/// bring ANY older state forward to the current version, and a state with no step to
/// carry it refuses with the named break.
///
/// Steps run over the parsed JSON BEFORE deserialization: that is what lets a new
/// required field arrive with a correct value computed from what the state already
/// carries (the 3->4 step derives each civ's identity from its kind, parent and
/// species - the same functions the board reads).</summary>
public static class StrategicMigrations
{
    // The per-step migrations, keyed by the version each one upgrades from.
    private static readonly Dictionary<int, Func<JsonObject, JsonObject>> Steps = new()
    {
        [2] = AlignLeague,
        [3] = Identity,
        [4] = Economy,
        [5] = Minds,
        [6] = Orders,
        [7] = Offshoots,
        [8] = Makers,
        [9] = RaiderDens,
    };

    /// <summary>Versions that cannot be carried forward, with the reason the loader's
    /// refusal names.</summary>
    private static readonly Dictionary<int, string> NoStep = new()
    {
        [1] = "version 1 predates the Calcine and Ossari regions (slice 28): the map " +
              "itself grew, so the old state cannot be carried over",
    };

    /// <summary>Bring parsed state JSON from <paramref name="version"/> to the
    /// current version, or refuse with the break. Every version a state can wear
    /// has a step, or a NoStep reason saying why not.</summary>
    public static (StrategicState? State, string? Problem, int Steps)
        Upgrade(int version, string json)
    {
        // A newer state is refused before it is parsed. No steps have run, so the reported count
        // is 0.
        if (version > StrategicState.CurrentVersion)
            return (null, $"the saved strategic state is version {version}, newer than this "
                + $"build's {StrategicState.CurrentVersion} (a downgrade)", 0);
        int applied = 0;
        try
        {
            // A state already at the current version skips the JSON pass and goes straight to
            // deserialization.
            if (version < StrategicState.CurrentVersion)
            {
                var node = JsonNode.Parse(json) as JsonObject
                    ?? throw new InvalidDataException("not a JSON object");
                // Steps run one version at a time, and each is keyed by the version it upgrades
                // from. A version-5 state runs steps 5 through 9.
                for (int v = version; v < StrategicState.CurrentVersion; v++)
                {
                    // A gap stops the ladder and reports its NoStep reason, or a generic one,
                    // together with the count already applied. Version 1 always stops here.
                    if (!Steps.TryGetValue(v, out var step))
                        return (null, NoStep.TryGetValue(v, out var why)
                            ? why : $"no migration from strategic state version {v} to {v + 1}",
                            applied);
                    node = step(node);
                    // The version is stamped after every step, so a completed ladder leaves the
                    // node at CurrentVersion for the check below.
                    node["Version"] = v + 1;
                    applied++;
                }
                json = node.ToJsonString();
            }
            var state = StrategicState.FromJson(json);
            // The version is checked again after deserialization, so a state whose Version does
            // not end at the current value is refused rather than returned.
            return state.Version == StrategicState.CurrentVersion
                ? (state, null, applied)
                : (null, $"the state says version {state.Version} after migrating", applied);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException
            or InvalidOperationException or FormatException)
        {
            return (null, $"the saved strategic state could not be read ({ex.Message})",
                applied);
        }
    }

    /// <summary>Test seam: shim a step at its real version number and run the batch, so a
    /// test reaches any state of the ladder through the SAME path a player's file takes,
    /// without growing StrategicState.CurrentVersion. All mutation is in-call and
    /// exception-safe; the restore puts back both the step and any NoStep reason.</summary>
    public static (StrategicState? State, string? Problem, int Steps)
        UpgradeWith(int from, Func<JsonObject, JsonObject> step, int version, string json)
    {
        // Locking on Steps serializes concurrent shims, so one call's restore cannot clobber
        // another call's step.
        lock (Steps)
        {
            bool hadStep = Steps.TryGetValue(from, out var oldStep);
            // Any NoStep reason at this version is held aside for the call and put back in the
            // finally block.
            bool hadNoStep = NoStep.Remove(from, out var oldNoStep);
            Steps[from] = step;
            try { return Upgrade(version, json); }
            finally
            {
                // The restore leaves the table exactly as it was before, whether or not a step
                // existed at that version.
                if (hadStep) Steps[from] = oldStep!; else Steps.Remove(from);
                if (hadNoStep) NoStep[from] = oldNoStep!;
            }
        }
    }

    // -------------------------------------------------------------------- 2 -> 3

    /// <summary>A league that is not a rebel aligns with civ 0.</summary>
    private static JsonObject AlignLeague(JsonObject node)
    {
        // A missing Rebel flag counts as not rebel, because only an explicit true is excluded.
        if (node["Civs"] is JsonArray civsArr)
            foreach (var c in civsArr.OfType<JsonObject>())
                if ((string?)c["Style"] == "league"
                    && c["Rebel"]?.GetValue<bool>() != true)
                    c["AlignedWith"] = 0;
        return node;
    }

    // -------------------------------------------------------------------- 3 -> 4

    /// <summary>Every civ's identity is DERIVED from what the state already carries -
    /// kind, parent, style and species: its book and stage come from the same functions
    /// the board reads, and its stage progress starts fresh.</summary>
    private static JsonObject Identity(JsonObject node)
    {
        if (node["Civs"] is not JsonArray civsArr) return node;
        // The civs and typed lists share index order, and the write-back loop depends on that.
        var civs = civsArr.OfType<JsonObject>().ToList();
        var typed = civs.Select(c => new Civ
        {
            Id = c["Id"]?.GetValue<int>() ?? 0,
            Kind = (CivKind)(byte)(c["Kind"]?.GetValue<int>() ?? 0),
            Style = (string?)c["Style"] ?? "",
            Rebel = c["Rebel"]?.GetValue<bool>() ?? false,
            Parent = c["Parent"]?.GetValue<int>() ?? -1,
            SpeciesId = c["SpeciesId"]?.GetValue<int>() ?? 0,
            Species = (string?)c["Species"] ?? "",
        }).ToList();
        // Every stage is set before any book is read, so each BookOf call is given a list whose
        // stages are all filled in.
        foreach (var c in typed)
            c.Stage = CivIdentity.StageWithoutHistory(c, typed);
        for (int i = 0; i < civs.Count; i++)
        {
            civs[i]["Faction"] = CivIdentity.BookOf(typed[i], typed);
            civs[i]["Stage"] = typed[i].Stage;
            civs[i]["StageProgress"] = 0.0;
            // -1 marks a stage that has not yet become ready.
            civs[i]["StageReadySince"] = -1L;
        }
        return node;
    }

    // -------------------------------------------------------------------- 4 -> 5

    /// <summary>The economy foundation: the old wealth fields go, every civ's treasury
    /// starts at zero, each owned system gets its works (4 at a living civ's capital,
    /// 2 elsewhere), and the money book is a fresh ledger.</summary>
    private static JsonObject Economy(JsonObject node)
    {
        var centers = new HashSet<int>();
        if (node["Civs"] is JsonArray civsArr)
            foreach (var c in civsArr.OfType<JsonObject>())
            {
                c.Remove("Wealth");
                c.Remove("CapacityBonus");
                c["Treasury"] = 0L;
                // A civ with no Alive field counts as living.
                if (c["Alive"]?.GetValue<bool>() ?? true)
                {
                    var cap = c["Capital"]?.GetValue<int>();
                    // A missing or negative capital adds no center.
                    if (cap is >= 0) centers.Add(cap.Value);
                }
            }
        if (node["Systems"] is JsonArray sysArr)
            for (int s = 0; s < sysArr.Count; s++)
                if (sysArr[s] is JsonObject sys)
                {
                    // The array position is the system index. Unowned systems get no Works field,
                    // and a living civ's capital gets 4.
                    if ((sys["Owner"]?.GetValue<int>() ?? -1) >= 0)
                        sys["Works"] = centers.Contains(s) ? 4 : 2;
                }
        // Any existing Money object is replaced by a fresh ledger.
        node["Money"] = new JsonObject();
        return node;
    }

    // -------------------------------------------------------------------- 5 -> 6

    /// <summary>Each civ's share tolerance goes, and the pact and threat ledgers
    /// start empty.</summary>
    private static JsonObject Minds(JsonObject node)
    {
        if (node["Civs"] is JsonArray civsArr)
            foreach (var c in civsArr.OfType<JsonObject>())
                c.Remove("ShareTolerance");
        node["Pacts"] = new JsonArray();
        node["Threats"] = new JsonArray();
        return node;
    }

    // -------------------------------------------------------------------- 6 -> 7

    /// <summary>The open command channel: an old board has requested nothing (empty
    /// lists) and its player's escrow does not exist yet (0).</summary>
    private static JsonObject Orders(JsonObject node)
    {
        node["Orders"] = new JsonArray();
        node["PlayerPacts"] = new JsonArray();
        node["PlayerWars"] = new JsonArray();
        if (node["Money"] is JsonObject money)
            money["Escrowed"] = 0L;
        return node;
    }

    // -------------------------------------------------------------------- 7 -> 8

    /// <summary>A pirate whose Style names a pirate power is flagged as that power and
    /// marked as an offshoot of the nation of the power's origin species.</summary>
    private static JsonObject Offshoots(JsonObject node)
    {
        if (node["Civs"] is not JsonArray civsArr) return node;
        // A power's origin names its nation's species; Sol's origin is the
        // Species token "human".
        var list = civsArr.OfType<JsonObject>().ToList();
        int MajorOf(string origin)
        {
            string species = origin == "sol" ? "human" : origin;
            foreach (var c in list)
                if ((c["Kind"]?.GetValue<int>() ?? -1) == (int)CivKind.Major
                    && (string?)c["Species"] == species)
                    return c["Id"]?.GetValue<int>() ?? -1;
            return -1;
        }
        foreach (var node2 in list)
        {
            // A pirate's Style names its power.
            if ((node2["Kind"]?.GetValue<int>() ?? -1) != (int)CivKind.Pirate) continue;
            string style = (string?)node2["Style"] ?? "";
            // "tither" names the Tithers power directly. Any other style is matched against a
            // power's HullFamily.
            var power = style == "tither" ? PiratePowers.Tithers
                : PiratePowers.All.FirstOrDefault(q => q.HullFamily == style);
            // A pirate whose style names no power is left unchanged.
            if (power is null) continue;
            node2["PiratePower"] = true;
            node2["OffshootOf"] = MajorOf(power.Origin);
        }
        return node;
    }

    // -------------------------------------------------------------------- 8 -> 9

    /// <summary>Mining: each civ's maker cap and its rare and exotic clocks and stocks
    /// start from zero.</summary>
    private static JsonObject Makers(JsonObject node)
    {
        if (node["Civs"] is JsonArray civsArr)
            foreach (var c in civsArr.OfType<JsonObject>())
            {
                c["MakerCap"] = 0;
                c["RareDays"] = 0;
                c["ExoticDays"] = 0;
                c["RareIn"] = 0.0;
                c["ExoticIn"] = 0.0;
                c["Exotic"] = 0.0;
            }
        return node;
    }

    // -------------------------------------------------------------------- 9 -> 10

    /// <summary>Outpost guards become raider-den guards.</summary>
    private static JsonObject RaiderDens(JsonObject node)
    {
        // A system's guard is RENAMED in place (OutpostGuard -> RaiderDenGuard):
        // each guard system's count is carried across rather than recomputed.
        if (node["Systems"] is JsonArray systems)
            foreach (var s in systems.OfType<JsonObject>())
                if (s.TryGetPropertyValue("OutpostGuard", out var guard))
                {
                    // A JsonNode can have only one parent, so the guard must be detached before it
                    // is reattached under its new name.
                    s.Remove("OutpostGuard");
                    s["RaiderDenGuard"] = guard;
                }
        return node;
    }
}
