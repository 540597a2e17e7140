/*
 * Runs cleanup plans through a CleanupEngine and records each completed run in the action journal,
 * timing it with one shared TimeProvider. CleanupAutomation holds a single rule and an interval
 * but has no timer of its own: a caller must invoke TickAsync repeatedly. Once the due time has
 * passed, TickAsync previews the rule afresh and passes that plan to the controller's
 * ExecuteAsync, so automatic runs are journalled the same way as manual ones. After each attempt,
 * successful or not, the next run is scheduled one interval later.
 */
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Services;

/// <summary>Runs cleanups and journals each as an action summary; Automation runs a rule on its schedule while the app is open.</summary>
public sealed class CleanupController
{
    private readonly TimeProvider _time;

    /// <summary>
    /// The same clock goes to an engine built here and to the automation, so journal timestamps and
    /// due times agree.
    /// </summary>
    public CleanupController(CleanupEngine? engine = null, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        Engine = engine ?? new CleanupEngine(time: _time);
        Automation = new CleanupAutomation(this, _time);
    }

    public CleanupEngine Engine { get; }
    public CleanupAutomation Automation { get; }

    public async Task<CleanupResult> ExecuteAsync(CleanupPlan plan, CancellationToken cancellationToken)
    {
        DateTimeOffset started = _time.GetLocalNow();
        CleanupResult result = await Engine.ExecuteAsync(plan, cancellationToken);
        // The entry is written only after the engine returns, so a thrown exception records
        // nothing. Succeeded is the inverse of Canceled, and Elevated is always false. For
        // example, 3145728 removed bytes / 1048576 shows as 3.0 MiB.
        await ActionJournal.AppendAsync(new ActionJournalEntry(Guid.NewGuid(), started, _time.GetLocalNow(), "cleanup",
            string.Join(", ", plan.Rule.Categories.Select(CleanupEngine.DisplayName)), !result.Canceled, false,
            $"Removed {result.RemovedFiles} files ({result.RemovedBytes / 1048576.0:N1} MiB); skipped {result.SkippedFiles}.{(result.Canceled ? " Stopped before the end." : "")}",
            null, new Dictionary<string, string> { ["plannedFiles"] = plan.Files.Count.ToString(), ["minimumAgeDays"] = plan.Rule.MinimumAgeDays.ToString() }));
        return result;
    }
}

public sealed class CleanupAutomation(CleanupController controller, TimeProvider time)
{
    private CleanupRule? _rule;
    private TimeSpan _interval;
    private DateTimeOffset _due;
    private CancellationTokenSource? _run;

    public bool Enabled => _rule is not null;
    public bool Running => _run is not null;
    /// <summary>
    /// Clamped to zero once the due time has passed; null while disabled.
    /// </summary>
    public TimeSpan? Remaining => Enabled ? (_due - time.GetUtcNow() is { Ticks: > 0 } left ? left : TimeSpan.Zero) : null;
    public string? LastError { get; private set; }
    public CleanupResult? LastResult { get; private set; }

    public void Enable(CleanupRule rule, TimeSpan interval)
    {
        // An exception from Validate leaves the previous rule and schedule untouched. The first
        // run falls due one interval after enabling, not at once.
        rule.Validate();
        (_rule, _interval, _due, LastError) = (rule, interval, time.GetUtcNow() + interval, null);
    }

    public void Disable()
    {
        // Clearing the rule stops new ticks, and a run in progress is cancelled through its token.
        // LastResult and LastError are kept.
        _rule = null;
        _run?.Cancel();
    }

    /// <summary>Runs the rule when it is due: a fresh preview, then its removal.</summary>
    public async Task TickAsync()
    {
        // Returns without work when disabled, when a run is already in progress, or before the due
        // time.
        if (_rule is not { } rule || Running || time.GetUtcNow() < _due) return;
        // Holding the source in _run makes Running true for the run's duration and lets Disable
        // cancel it. using disposes the source when the tick ends.
        using var run = _run = new CancellationTokenSource();
        try
        {
            CleanupPlan plan = await controller.Engine.PreviewAsync(rule, run.Token);
            LastResult = await controller.ExecuteAsync(plan, run.Token);
            LastError = null;
        }
        catch (Exception exception) { LastError = $"Last automatic run failed: {exception.Message}"; }
        finally
        {
            // The interval counts from the end of the run. For example, with 6 hours and a run
            // ending at 14:00 UTC, the next run is due at 20:00.
            _run = null;
            _due = time.GetUtcNow() + _interval;
        }
    }
}
