/*
 * One conclusion drawn from a report: its severity, category, display texts, supporting evidence,
 * advice, and how sure the analysis is.
 */
namespace ZENDADOR.PCSteward.Core.Models;

/// <summary>Ordered: a higher value is more severe.</summary>
public enum FindingSeverity { Info, Attention, Warning, Critical }

public enum FindingConfidence { Low, Medium, High }

public sealed record DiagnosticFinding(string Id, FindingSeverity Severity, string Category, string Title, string Summary,
    string Evidence, string Recommendation, FindingConfidence Confidence);
