/*
 * Writes a diagnostic report either as indented JSON or as a zip bundle in an Exports subfolder of
 * the app's data folder, naming each file by the report's capture time. Both go through Serialize.
 * When identifiers are excluded, Serialize rewrites the JSON text to replace the user-profile
 * path, each session's user name, the current user name and the machine name. The bundle adds a
 * notice stating which choice applied and a manifest of SHA-256 hashes over the bytes of the other
 * two entries.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ZENDADOR.PCSteward.Core.Models;

namespace EvleVex.Services;

/// <summary>
/// Saves the private report and the support bundle in the app's folder of the user's. Without
/// identifiers, the computer's name, user names and user-profile paths are replaced.
/// </summary>
public static class ReportFileService
{
    /// <summary>
    /// Enums are written by name rather than number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static async Task<string> SaveAsync(DiagnosticReport report, bool includeIdentifiers)
    {
        // Names resolve only to the second. A save for a report captured in the same second
        // overwrites the earlier file.
        string path = Path.Combine(ExportFolder(), $"diagnostic-report-{report.CapturedAt:yyyyMMdd-HHmmss}.json");
        await File.WriteAllTextAsync(path, Serialize(report, includeIdentifiers));
        return path;
    }

    /// <summary>A zip of only the current report, an inclusion notice and an integrity manifest (SHA-256 of each other entry).</summary>
    public static async Task<string> SaveSupportBundleAsync(DiagnosticReport report, bool includeIdentifiers)
    {
        string path = Path.Combine(ExportFolder(), $"support-bundle-{report.CapturedAt:yyyyMMdd-HHmmss}.zip");
        var entries = new Dictionary<string, byte[]>
        {
            ["diagnostic-report.json"] = Encoding.UTF8.GetBytes(Serialize(report, includeIdentifiers)),
            ["inclusion-notice.txt"] = Encoding.UTF8.GetBytes(
                $"This bundle holds only the diagnostic report captured {report.CapturedAt:u}, this notice and an integrity manifest.\n" +
                (includeIdentifiers ? "Identifiers are included: the computer's name, user names and user-profile paths appear as collected.\n"
                                    : "Identifiers are not included: the computer's name, user names and user-profile paths were replaced.\n"))
        };
        // The manifest is built before it joins the dictionary, so it hashes only the report and
        // the notice. Each line is lowercase hex, two spaces, then the entry name, the layout
        // sha256sum reads.
        entries["integrity-manifest.txt"] = Encoding.UTF8.GetBytes(string.Concat(entries.Select(entry => $"{Convert.ToHexString(SHA256.HashData(entry.Value)).ToLowerInvariant()}  {entry.Key}\n")));
        await using (var file = File.Create(path))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            foreach (var (name, bytes) in entries)
            {
                await using Stream stream = zip.CreateEntry(name).Open();
                await stream.WriteAsync(bytes);
            }
        return path;
    }

    /// <summary>
    /// Creating an existing folder succeeds, so this also just returns the full path.
    /// </summary>
    private static string ExportFolder() => Directory.CreateDirectory(Path.Combine(AppRuntime.DataFolder, "Exports")).FullName;

    private static string Serialize(DiagnosticReport report, bool includeIdentifiers)
    {
        string json = JsonSerializer.Serialize(report, Options);
        if (includeIdentifiers) return json;
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The path is matched in its JSON-escaped form, because backslashes are doubled in the
        // JSON text and the raw path would not match. Matching ignores case. It runs before the
        // name pass so the whole profile path becomes a single placeholder.
        if (profile.Length > 0) json = json.Replace(JsonEncodedText.Encode(profile).ToString(), "<user profile>", StringComparison.OrdinalIgnoreCase);
        // The machine name comes first, then the session users and the current user. Empty names
        // are dropped and duplicate pairs are removed. The lookarounds forbid a letter or digit on
        // either side, so a name is replaced only as a whole word and never inside a longer one.
        foreach (var (name, replacement) in report.Sessions.Select(session => (session.UserName, "<user>")).Append((Environment.UserName, "<user>"))
                     .Prepend((Environment.MachineName, "<computer>")).Where(item => item.Item1.Length > 0).Distinct())
            json = Regex.Replace(json, $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(JsonEncodedText.Encode(name).ToString())}(?![\p{{L}}\p{{N}}])", replacement, RegexOptions.IgnoreCase);
        return json;
    }
}
