/*
 * Exercises the action journal, the system action service and the scheduled-task safety policy.
 * Entries appended to the journal are read back newest first, and a later entry with the same id
 * replaces the earlier one. An action run here returns an unsuccessful entry that is journalled.
 * In demonstration mode, actions return unsuccessful entries that are not journalled.
 */
using EvleVex.Services;
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Tests;

public class ActionTests
{
    /// <summary>
    /// Result and the "outcome" detail carry the same text, so the test can tell which of two
    /// entries with the same id the journal kept.
    /// </summary>
    private static ActionJournalEntry Entry(Guid id, string result) =>
        new(id, DateTimeOffset.Now, DateTimeOffset.Now, "remote-admission-pause", "pc-1", false, false, result, null, new Dictionary<string, string> { ["outcome"] = result });

    [Fact]
    public async Task JournalReadsNewestFirstAndALaterEntryReplacesItsPendingOne()
    {
        Guid pending = Guid.NewGuid(), other = Guid.NewGuid();
        await ActionJournal.AppendAsync(Entry(pending, "pending"));
        await ActionJournal.AppendAsync(Entry(other, "other"));
        await ActionJournal.AppendAsync(Entry(pending, "accepted"));

        // Other tests append to the same static journal, so only the first two positions and the
        // single pending id are checked here; Read(1) shows that the argument caps the count.
        var read = ActionJournal.Read(100);
        Assert.Equal([pending, other], read.Take(2).Select(entry => entry.Id));
        Assert.Equal("accepted", read[0].Result);
        Assert.Equal("accepted", read[0].Details["outcome"]);
        Assert.Single(read, entry => entry.Id == pending);
        Assert.Single(ActionJournal.Read(1));
    }

    [Fact]
    public async Task AnActionHereChangesNothingSaysWhyAndIsJournalled()
    {
        // Passing false asks for the task to be disabled; the test expects this host to refuse
        // with an "only on Windows" reason and still journal the entry.
        ActionJournalEntry entry = await new SystemActionService(new AppRuntime()).SetScheduledTaskEnabledAsync(@"\Vendor\Updater", false);
        Assert.False(entry.Succeeded);
        Assert.Contains("only on Windows", entry.Result);
        Assert.Equal("set-task-enabled", entry.ActionId);
        Assert.Contains(ActionJournal.Read(100), journalled => journalled.Id == entry.Id);
    }

    [Fact]
    public async Task DemonstrationActionsChangeNothingSayWhyAndAreNotJournalled()
    {
        var actions = new SystemActionService(new AppRuntime { IsDemonstration = true });
        ActionJournalEntry[] entries =
        [
            await actions.LogoffSessionAsync(2, "guest (session 2)", "guest"),
            await actions.SetScheduledTaskEnabledAsync(@"\Vendor\Updater", true),
            await actions.SetCoolingAsync(0, "GPU 0", false)
        ];
        Assert.All(entries, entry => Assert.False(entry.Succeeded));
        Assert.All(entries, entry => Assert.StartsWith("Demonstration mode", entry.Result));
        // The wide read of 1000 entries makes sure that none of the three ids was written, even
        // with other tests' entries in the journal.
        Assert.DoesNotContain(ActionJournal.Read(1000), journalled => entries.Any(entry => entry.Id == journalled.Id));
    }

    [Theory]
    [InlineData(@"\Microsoft\Windows\Defrag\ScheduledDefrag", false)]
    [InlineData(@"\ZENDADOR\Broker watchdog", false)]
    [InlineData(@"\Vendor ZENDADOR sync", false)]
    [InlineData("", false)]
    [InlineData(@"\Vendor\Updater", true)]
    public void OnlyThirdPartyTasksMayChange(string path, bool allowed)
    {
        // The expected reason is empty exactly when the path is allowed: Microsoft tasks, ZENDADOR
        // tasks, a path merely containing ZENDADOR, and an empty path are all refused.
        Assert.Equal(allowed, TaskSafetyPolicy.CanChange(path, out string reason));
        Assert.Equal(allowed, reason.Length == 0);
    }
}
