/*
 * Exercises cleanup preview, removal, automation, rule validation and storage review. It uses two
 * temporary folders standing for Windows temporary files and user crash dumps. A ManualClock sets
 * file ages and plan staleness by moving time instead of waiting. xUnit builds a new instance per
 * test, so each test gets fresh folders, and Dispose deletes them.
 */
using EvleVex.Services;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Tests;

public sealed class CleanupTests : IDisposable
{
    private readonly ManualClock _clock = new(DateTimeOffset.UtcNow);
    private readonly string _temp = Directory.CreateTempSubdirectory("cleanup-temp-").FullName;
    private readonly string _dumps = Directory.CreateTempSubdirectory("cleanup-dumps-").FullName;

    public void Dispose()
    {
        foreach (string folder in new[] { _temp, _dumps }.Where(Directory.Exists)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// Folder resolver handed to CleanupEngine and StorageReviewService: WindowsTemporaryFiles maps
    /// to _temp and every other category to _dumps.
    /// </summary>
    private string Folder(CleanupCategory category) => category == CleanupCategory.WindowsTemporaryFiles ? _temp : _dumps;

    /// <summary>
    /// Creates parent folders for nested names and writes the given number of zero bytes. It dates
    /// the file ageDays before the manual clock, so age is measured against that clock.
    /// </summary>
    private string File(string folder, string name, int bytes, int ageDays)
    {
        string path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
        System.IO.File.SetLastWriteTimeUtc(path, _clock.Now.UtcDateTime.AddDays(-ageDays));
        return path;
    }

    private CleanupController Controller() => new(new CleanupEngine(Folder, _clock), _clock);

    /// <summary>
    /// Both categories, minimum age 7 days, and by default 500 files and 1 &lt;&lt; 20 = 1,048,576
    /// bytes; the Validate rows show 500 files is the largest count accepted.
    /// </summary>
    private static CleanupRule Rule(int maxFiles = 500, long maxBytes = 1 << 20) => new([CleanupCategory.WindowsTemporaryFiles, CleanupCategory.UserCrashDumps], 7, maxFiles, maxBytes);

    [Fact]
    public async Task APreviewTakesOnlyOldFilesWithinTheLimits()
    {
        File(_temp, "old-1.tmp", 10, 10);
        File(_temp, "nested/old-2.tmp", 20, 30);
        File(_temp, "new.tmp", 5, 1);
        File(_dumps, "app.dmp", 40, 8);

        CleanupPlan all = await Controller().Engine.PreviewAsync(Rule(), default);
        // new.tmp, at 1 day, is under the 7-day age; the nested old-2.tmp is found, so folders are
        // searched recursively. Total 10 + 20 + 40 = 70 bytes.
        Assert.Equal(["app.dmp", "old-1.tmp", "old-2.tmp"], all.Files.Select(file => Path.GetFileName(file.Path)).Order());
        Assert.Equal((70L, false), (all.Bytes, all.Partial));

        // Hitting either cap trims the plan and marks it Partial: one file with maxFiles 1, and at
        // most 35 bytes with maxBytes 35.
        CleanupPlan capped = await Controller().Engine.PreviewAsync(Rule(maxFiles: 1), default);
        Assert.Equal((1, true), (capped.Files.Count, capped.Partial));
        CleanupPlan small = await Controller().Engine.PreviewAsync(Rule(maxBytes: 35), default);
        Assert.True(small.Bytes <= 35 && small.Partial);
    }

    [Fact]
    public async Task ARemovalSkipsChangedFilesRefusesOldPlansAndStopsOnCancellation()
    {
        string kept = File(_temp, "changed.tmp", 10, 10), gone = File(_temp, "gone.tmp", 10, 10);
        CleanupController controller = Controller();
        CleanupPlan plan = await controller.Engine.PreviewAsync(Rule(), default);
        // Appending after the preview makes the file differ from the plan, so removal skips it: 1
        // file and 10 bytes removed, 1 skipped.
        System.IO.File.AppendAllText(kept, "more");

        CleanupResult result = await controller.ExecuteAsync(plan, default);
        Assert.Equal((1, 10L, 1, false), (result.RemovedFiles, result.RemovedBytes, result.SkippedFiles, result.Canceled));
        Assert.True(System.IO.File.Exists(kept));
        Assert.False(System.IO.File.Exists(gone));
        Assert.Contains(ActionJournal.Read(5), entry => entry.ActionId == "cleanup" && entry.Result.StartsWith("Removed 1 files"));

        File(_temp, "later.tmp", 10, 10);
        CleanupPlan stale = await controller.Engine.PreviewAsync(Rule(), default);
        // A plan 5.1 minutes old is refused with InvalidOperationException rather than run.
        _clock.Now += TimeSpan.FromMinutes(5.1);
        await Assert.ThrowsAsync<InvalidOperationException>(() => controller.ExecuteAsync(stale, default));

        CleanupPlan fresh = await controller.Engine.PreviewAsync(Rule(), default);
        // An already-canceled token removes nothing, reports Canceled and leaves later.tmp in
        // place.
        CleanupResult canceled = await controller.ExecuteAsync(fresh, new CancellationToken(true));
        Assert.Equal((0, true), (canceled.RemovedFiles, canceled.Canceled));
        Assert.True(System.IO.File.Exists(Path.Combine(_temp, "later.tmp")));
    }

    [Fact]
    public async Task AutomationRunsWhenDueAndRecordsItsResultOrError()
    {
        File(_temp, "old.tmp", 10, 10);
        CleanupController controller = Controller();
        controller.Automation.Enable(Rule(), TimeSpan.FromHours(6));
        // A tick straight after Enable does nothing and leaves the full 6-hour interval remaining.
        await controller.Automation.TickAsync();
        Assert.Null(controller.Automation.LastResult);
        Assert.Equal(TimeSpan.FromHours(6), controller.Automation.Remaining);

        // Once the interval has passed, the tick removes old.tmp and restarts the countdown at 6
        // hours.
        _clock.Now += TimeSpan.FromHours(6);
        await controller.Automation.TickAsync();
        Assert.Equal(1, controller.Automation.LastResult!.RemovedFiles);
        Assert.Equal(TimeSpan.FromHours(6), controller.Automation.Remaining);

        // The resolver throws, so the failure must come back as LastError instead of escaping
        // TickAsync; Disable then clears Remaining.
        var failing = new CleanupController(new CleanupEngine(_ => throw new IOException("folder locked"), _clock), _clock);
        failing.Automation.Enable(Rule(), TimeSpan.FromHours(1));
        _clock.Now += TimeSpan.FromHours(1);
        await failing.Automation.TickAsync();
        Assert.Contains("folder locked", failing.Automation.LastError);
        failing.Automation.Disable();
        Assert.Null(failing.Automation.Remaining);
    }

    /// <summary>
    /// Each row breaks one limit: no categories, age 0, 501 files, or 512 MiB + 1 byte.
    /// </summary>
    [Theory]
    [InlineData(new CleanupCategory[0], 7, 500, 1024L)]
    [InlineData(new[] { CleanupCategory.UserCrashDumps }, 0, 500, 1024L)]
    [InlineData(new[] { CleanupCategory.UserCrashDumps }, 7, 501, 1024L)]
    [InlineData(new[] { CleanupCategory.UserCrashDumps }, 7, 500, 512L * 1024 * 1024 + 1)]
    public void ValidateRefusesRulesOutsideTheLimits(CleanupCategory[] categories, int age, int files, long bytes) =>
        Assert.Throws<ArgumentException>(new CleanupRule(categories, age, files, bytes).Validate);

    [Fact]
    public async Task TheReviewTotalsEachLocation()
    {
        File(_temp, "a.tmp", 100, 0);
        File(_temp, "sub/b.tmp", 28, 0);
        // Deleting the dumps folder checks that a missing location totals zero with no error.
        Directory.Delete(_dumps);
        var candidates = await new StorageReviewService(Folder).CaptureDefaultAsync();
        // 100 + 28 = 128 bytes in 2 files, counting the one in the subfolder.
        Assert.Equal(("Windows temporary files", 128L, 2, (string?)null), (candidates[0].Category, candidates[0].SizeBytes, candidates[0].FileCount, candidates[0].Error));
        Assert.Equal((0L, 0, (string?)null), (candidates[1].SizeBytes, candidates[1].FileCount, candidates[1].Error));
    }
}
