/*
 * Removes old files from two folders in two steps: PreviewAsync walks the folders under a
 * validated rule and builds a capped plan, and ExecuteAsync deletes planned files after rechecking
 * each one. The plan carries its rule and creation time, so execution reapplies the age cutoff and
 * refuses stale plans. StorageReviewService only measures the same default folders.
 */
namespace ZENDADOR.PCSteward.Core.Services;

public enum CleanupCategory { WindowsTemporaryFiles, UserCrashDumps }

/// <summary>What a cleanup may take: files of these categories at least MinimumAgeDays old, within MaxFiles and MaxBytes.</summary>
public sealed record CleanupRule(CleanupCategory[] Categories, int MinimumAgeDays, int MaxFiles, long MaxBytes)
{
    /// <summary>
    /// Hard ceilings: Validate keeps a rule within them, and ExecuteAsync applies them again to any
    /// plan; ByteLimit is 536,870,912 bytes.
    /// </summary>
    public const int FileLimit = 500;
    public const long ByteLimit = 512L * 1024 * 1024;

    /// <summary>
    /// Called by PreviewAsync, so a bad rule faults the returned task with ArgumentException before
    /// any folder is read.
    /// </summary>
    public void Validate()
    {
        if (Categories.Length == 0) throw new ArgumentException("Choose at least one category to clean.");
        if (MinimumAgeDays < 1) throw new ArgumentException("Files must be at least one day old to be cleaned.");
        if (MaxFiles is < 1 or > FileLimit) throw new ArgumentException($"A cleanup takes between 1 and {FileLimit} files.");
        if (MaxBytes is < 1 or > ByteLimit) throw new ArgumentException("A cleanup takes at most 512 MiB.");
    }
}

public sealed record CleanupFile(string Path, long Bytes, CleanupCategory Category, DateTime LastWriteTimeUtc);

/// <summary>
/// Partial is true when the preview stopped early or left out a file that would have passed
/// MaxBytes.
/// </summary>
public sealed record CleanupPlan(CleanupRule Rule, IReadOnlyList<CleanupFile> Files, long Bytes, bool Partial, DateTimeOffset CreatedAt);

public sealed record CleanupResult(int RemovedFiles, long RemovedBytes, int SkippedFiles, bool Canceled);

/// <summary>
/// Previews and removes old temporary files. A removal takes only files that still match the
/// preview and are still old enough, from a plan at most five minutes old.
/// </summary>
public sealed class CleanupEngine(Func<CleanupCategory, string>? folders = null, TimeProvider? time = null)
{
    public static readonly TimeSpan PlanLifetime = TimeSpan.FromMinutes(5);
    /// <summary>How many files a preview inspects before it stops and marks the plan partial.</summary>
    public const int InspectionLimit = 20000;

    private readonly Func<CleanupCategory, string> _folders = folders ?? DefaultFolder;
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public static string DefaultFolder(CleanupCategory category) => category == CleanupCategory.WindowsTemporaryFiles
        ? Path.GetTempPath()
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");

    public static string DisplayName(CleanupCategory category) =>
        category == CleanupCategory.WindowsTemporaryFiles ? "Windows temporary files" : "User crash dumps";

    public Task<CleanupPlan> PreviewAsync(CleanupRule rule, CancellationToken cancellationToken) => Task.Run(() =>
    {
        rule.Validate();
        // A file qualifies only if last written before this cutoff: with MinimumAgeDays 7 it must
        // be more than seven days old, and one written exactly at the cutoff is kept.
        DateTime cutoff = _time.GetUtcNow().UtcDateTime.AddDays(-rule.MinimumAgeDays);
        var files = new List<CleanupFile>();
        long bytes = 0;
        int inspected = 0;
        bool partial = false;
        foreach (CleanupCategory category in rule.Categories.Distinct())
        {
            var folder = new DirectoryInfo(_folders(category));
            if (!folder.Exists) continue;
            foreach (FileInfo file in folder.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The counter covers every file seen, young ones too. The plan turns partial only
                // when another file appears once it is full: with MaxFiles 2, exactly two old
                // files give a complete plan, three a partial one. Break leaves only this folder,
                // but the next category's first file meets the same test.
                if (++inspected > InspectionLimit || files.Count >= rule.MaxFiles) { partial = true; break; }
                if (file.LastWriteTimeUtc >= cutoff) continue;
                // An oversized file is skipped without ending the walk, so smaller files can still
                // fit: with MaxBytes 100 and files of 80, 30 and 15 bytes, the plan takes 80 and
                // 15.
                if (bytes + file.Length > rule.MaxBytes) { partial = true; continue; }
                files.Add(new CleanupFile(file.FullName, file.Length, category, file.LastWriteTimeUtc));
                bytes += file.Length;
            }
        }
        return new CleanupPlan(rule, files, bytes, partial, _time.GetUtcNow());
    }, cancellationToken);

    public Task<CleanupResult> ExecuteAsync(CleanupPlan plan, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // A plan exactly five minutes old still runs; only a larger gap is refused.
        if (_time.GetUtcNow() - plan.CreatedAt > PlanLifetime) throw new InvalidOperationException("The preview is more than five minutes old; preview again before removing files.");
        DateTime cutoff = _time.GetUtcNow().UtcDateTime.AddDays(-plan.Rule.MinimumAgeDays);
        int removed = 0, skipped = 0;
        long removedBytes = 0;
        foreach (CleanupFile planned in plan.Files.Take(CleanupRule.FileLimit))
        {
            // Checked between files; cancellation returns a result marked Canceled instead of
            // throwing, and files already removed stay removed.
            if (cancellationToken.IsCancellationRequested) return new CleanupResult(removed, removedBytes, skipped, true);
            var file = new FileInfo(planned.Path);
            // Length and last write time act as a fingerprint from the preview: a file replaced,
            // resized or touched since is skipped, as is one that would take the total past
            // ByteLimit.
            if (!file.Exists || file.Length != planned.Bytes || file.LastWriteTimeUtc != planned.LastWriteTimeUtc || file.LastWriteTimeUtc >= cutoff
                || removedBytes + file.Length > CleanupRule.ByteLimit) { skipped++; continue; }
            try
            {
                file.Delete();
                removed++;
                removedBytes += planned.Bytes;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { skipped++; }
        }
        return new CleanupResult(removed, removedBytes, skipped, false);
    });
}

public sealed record StorageCandidate(string Category, string Path, long SizeBytes, int FileCount, string? Error);

/// <summary>Measures the cleanup locations: size and file count of each, with the error that cut its total short.</summary>
public sealed class StorageReviewService(Func<CleanupCategory, string>? folders = null)
{
    /// <summary>
    /// One entry per category in enum order. Inaccessible folders are not skipped, so the first
    /// access error stops that walk and the entry keeps the size and count reached so far with the
    /// error text; a missing folder gives zeros and no error.
    /// </summary>
    public Task<IReadOnlyList<StorageCandidate>> CaptureDefaultAsync() => Task.Run<IReadOnlyList<StorageCandidate>>(() =>
        Enum.GetValues<CleanupCategory>().Select(category =>
        {
            string path = (folders ?? CleanupEngine.DefaultFolder)(category);
            long size = 0;
            int count = 0;
            try
            {
                if (Directory.Exists(path))
                    foreach (FileInfo file in new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = false }))
                    {
                        size += file.Length;
                        count++;
                    }
                return new StorageCandidate(CleanupEngine.DisplayName(category), path, size, count, null);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new StorageCandidate(CleanupEngine.DisplayName(category), path, size, count, exception.Message);
            }
        }).ToArray());
}
