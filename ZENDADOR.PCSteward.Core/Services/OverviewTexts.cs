/*
 * Turns report data into the fixed sentences shown on the Overview and Reliability pages. Explain
 * maps a finding's severity and confidence to one sentence each and adds a scope note naming its
 * category. ScanStatusText.Format builds the status line from the scan and monitor flags.
 * ReliabilityDisplayState.From picks one of four title and message pairs from the snapshot and the
 * scan's warnings.
 */
using ZENDADOR.PCSteward.Core.Models;

namespace ZENDADOR.PCSteward.Core.Services;

public sealed record FindingExplanation(string SeverityExplanation, string ConfidenceExplanation, string ScopeClarification);

/// <summary>The guidance the Overview shows under each finding.</summary>
public static class FindingExplanationService
{
    public static FindingExplanation Explain(DiagnosticFinding finding) => new(
        finding.Severity switch
        {
            FindingSeverity.Critical => "Critical: this can stop work or lose data soon; act on it first.",
            FindingSeverity.Warning => "Warning: this is likely to slow or disturb work; act on it soon.",
            FindingSeverity.Attention => "Attention: worth a look, but nothing is failing because of it now.",
            _ => "Information: recorded for context; no action is needed."
        },
        finding.Confidence switch
        {
            FindingConfidence.High => "High confidence: read directly from Windows or the device.",
            FindingConfidence.Medium => "Medium confidence: a single sample; it can change from minute to minute.",
            _ => "Low confidence: a short sample that may not represent normal use; confirm with the Active Monitor."
        },
        $"Scope: this covers {finding.Category.ToLowerInvariant()} evidence of this PC at scan time only; it does not rule out other or intermittent issues.");
}

/// <summary>The Overview's status line.</summary>
public static class ScanStatusText
{
    public static string Format(DiagnosticReport? report, bool scanning, bool monitoring, int seconds, bool demonstration)
    {
        // Scanning takes precedence, then a missing report. For example, when not scanning but
        // monitoring every 5 s, a report captured at 2:07:09 in the afternoon gives "Active
        // Monitor every 5s · last sample 2:07:09 PM" in an English culture.
        string text = scanning ? (monitoring ? "Active Monitor measuring…" : "Scanning this PC…")
            : report is null ? "Not scanned yet"
            : monitoring ? $"Active Monitor every {seconds}s · last sample {report.CapturedAt:h:mm:ss tt}"
            : $"Last sample {report.CapturedAt:h:mm:ss tt} · Active Monitor off";
        return demonstration ? "DEMONSTRATION DATA · " + text : text;
    }
}

/// <summary>What the Reliability page says of a sample: none, one with gaps, or a full one.</summary>
public sealed record ReliabilityDisplayState(bool Available, bool Warning, string Title, string Message)
{
    public static ReliabilityDisplayState From(ReliabilitySnapshot? snapshot, IReadOnlyList<string>? warnings)
    {
        // Gaps are the warnings that begin with "Reliability", which is how the Windows scan
        // labels a failed reliability read ("Reliability: …"). A null warnings list, as opposed to
        // an empty one, means no scan has run yet. With no snapshot, the page then asks for a scan
        // instead of calling the records unavailable.
        string[] gaps = (warnings ?? []).Where(warning => warning.StartsWith("Reliability", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (snapshot is null)
            return warnings is null
                ? new(false, false, "Reliability history", "Run a scan to read Windows' reliability records.")
                : new(false, true, "Reliability history unavailable", gaps.Length > 0 ? string.Join(" ", gaps) : "This scan did not collect Windows' reliability records.");
        return gaps.Length > 0
            ? new(true, true, "Reliability history is incomplete", string.Join(" ", gaps))
            : new(true, false, "Reliability history", "Windows' reliability records of the last fourteen days.");
    }
}
