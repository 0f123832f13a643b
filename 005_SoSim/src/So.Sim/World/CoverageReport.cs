/*
 * Formats the outcome of a coverage run as a fixed-layout text report and decides its pass/fail
 * gate. Pass looks at every line with a Fail result, whatever its status, plus any manifest
 * problem. Text splits lines into required and pending by status, writes a summary and all
 * failures first, then the full checklists.
 */
using System.Text;

namespace So.Sim.World;

/// <summary>Report of one <c>CoverageRunner.Run</c>: coverage lines and manifest problems.</summary>
public sealed record CoverageReport(IReadOnlyList<CoverageLine> Lines, IReadOnlyList<string> Problems, bool Generation)
{
    /// <summary>Lines whose result is a failure.</summary>
    public IEnumerable<CoverageLine> Failed =>
        Lines.Where(l => l.Result == CoverageResult.Fail);

    /// <summary>Gate: no failed lines and no manifest problems.</summary>
    public bool Pass => Problems.Count == 0 && !Failed.Any();

    /// <summary>Golden coverage.txt layout: header line, totals line, manifest problems,
    /// failed required lines, pending lines when generating, required checklist,
    /// pending checklist.</summary>
    public string Text(string label)
    {
        StringBuilder b = new StringBuilder();
        List<CoverageLine> required = Lines.Where(l => l.Status == CoverageStatus.Required).ToList();
        List<CoverageLine> pending = Lines.Where(l => l.Status == CoverageStatus.Pending).ToList();

        // Generation only changes this wording and whether pending lines are echoed as FAIL below;
        // the PASS/FAIL verdict comes from Pass alone.
        b.AppendLine($"Galaxy coverage ({label}{(Generation ? ", --generation: pending entries fail" : "")}): {(Pass ? "PASS" : "FAIL")}");
        // For example, 3 required lines with 2 Ok, and pending slices b (1) and a (2), give
        // "Required 2/3 ok; pending 3 (a 2, b 1)"; ordinal ordering keeps the text stable.
        b.AppendLine($"Required {required.Count(l => l.Result == CoverageResult.Ok)}/{required.Count} ok; pending {pending.Count} ({string.Join(", ", pending.GroupBy(l => l.Slice).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => $"{g.Key} {g.Count()}"))}); manifest problems {Problems.Count}.");
        foreach (string p in Problems)
            b.AppendLine($"FAIL [coverage] manifest: {p}");
        foreach (CoverageLine l in required.Where(l => l.Result == CoverageResult.Fail))
            b.AppendLine($"FAIL [coverage] {l.Group}/{l.Id}: {l.Text}");
        if (Generation)
            foreach (CoverageLine l in pending)
                b.AppendLine($"FAIL [coverage] {l.Group}/{l.Id}: {l.Text}");
        b.AppendLine();
        b.AppendLine("-- REQUIRED");
        // GroupBy keeps groups in order of first appearance, so lines of one group print together.
        foreach (IGrouping<string, CoverageLine> g in required.GroupBy(l => l.Group))
        {
            foreach (CoverageLine l in g)
                b.AppendLine($"{(l.Result == CoverageResult.Ok ? "ok  " : "FAIL")}  {l.Group}/{l.Id}: {l.Text}");
        }
        b.AppendLine();
        b.AppendLine("-- PENDING (by slice)");
        foreach (IGrouping<string, CoverageLine> g in pending.GroupBy(l => l.Slice).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            b.AppendLine($"[{g.Key}]");
            foreach (CoverageLine l in g)
                b.AppendLine($"  {l.Group}/{l.Id}{(l.Count > 0 ? $" (appears {l.Count} today)" : "")}: {l.Text}");
        }
        return b.ToString();
    }
}
