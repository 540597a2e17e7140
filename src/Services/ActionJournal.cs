using System.Text.Json;
using ZENDADOR.PCSteward.Core.Models;

namespace EvleVex.Services;

/// <summary>
/// The local record of the actions the app took, one JSON line an entry. A later entry with the same
/// id stands for the earlier one (a pending command, then its outcome).
/// </summary>
public static class ActionJournal
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static string FilePath => Path.Combine(AppRuntime.DataFolder, "action-journal.jsonl");

    public static async Task AppendAsync(ActionJournalEntry entry)
    {
        await Gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(AppRuntime.DataFolder);
            await File.AppendAllTextAsync(FilePath, JsonSerializer.Serialize(entry) + "\n");
        }
        finally { Gate.Release(); }
    }

    /// <summary>Newest first, at most max entries; a line that cannot be read is passed over.</summary>
    public static IReadOnlyList<ActionJournalEntry> Read(int max)
    {
        if (!File.Exists(FilePath)) return [];
        return Enumerable.Reverse(File.ReadAllLines(FilePath))
            .Select(line => { try { return JsonSerializer.Deserialize<ActionJournalEntry>(line); } catch (JsonException) { return null; } })
            .OfType<ActionJournalEntry>().DistinctBy(entry => entry.Id).Take(max).ToArray();
    }
}
