namespace ZENDADOR.PCSteward.Core.Models;

/// <summary>
/// One action the app took or tried. Succeeded is set only when the change was read back;
/// Elevated tells whether Windows' approval prompt was accepted for it.
/// </summary>
public sealed record ActionJournalEntry(Guid Id, DateTimeOffset StartedAt, DateTimeOffset CompletedAt, string ActionId,
    string Target, bool Succeeded, bool Elevated, string Result, string? Error, IReadOnlyDictionary<string, string> Details);
