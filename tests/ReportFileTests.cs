/*
 * Checks what ReportFileService writes to disk. A saved report always carries its figures, but
 * this PC's name, this user's name and profile paths appear only when the second argument is true.
 * A support bundle is a zip holding the report, a notice and a manifest of SHA-256 hashes that
 * match the other entries.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using EvleVex.Services;
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Tests;

public class ReportFileTests
{
    private static readonly string Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>A report holding this PC's name, this user's name and a path in this user's profile.</summary>
    private static DiagnosticReport WithIdentifiers()
    {
        // Starts from the analysed demonstration report, then swaps in a session user, a process
        // path and a drive label taken from this machine, so the redaction checks have real
        // identifiers to look for.
        DiagnosticReport report = ReportAnalyzer.Analyze(DemonstrationData.Report());
        return report with
        {
            Sessions = [new(7, Environment.UserName, "Console", "Active", true, false, 3, 120)],
            Processes = [report.Processes[0] with { ExecutablePath = Path.Combine(Profile, "tools", "agent.exe") }],
            System = report.System with { Drives = [report.System.Drives[0] with { VolumeLabel = Environment.MachineName }] }
        };
    }

    /// <summary>
    /// These are the three strings that must be absent from a file saved with false. Comparisons
    /// against them ignore case.
    /// </summary>
    private static string[] Identifiers => [Environment.MachineName, Environment.UserName, Profile];

    [Fact]
    public async Task ASavedReportHoldsTheFiguresAndIdentifiersOnlyWhenAsked()
    {
        DiagnosticReport report = WithIdentifiers();
        // Passing false asks for a save without identifiers, and the file must land under the
        // app's data folder.
        string path = await ReportFileService.SaveAsync(report, false);
        Assert.StartsWith(AppRuntime.DataFolder, path);
        string text = await File.ReadAllTextAsync(path);
        Assert.Contains($"\"HealthScore\": {report.HealthScore}", text);
        Assert.Contains("storage-low-c:", text);
        foreach (string identifier in Identifiers) Assert.DoesNotContain(identifier, text, StringComparison.OrdinalIgnoreCase);

        // The second save uses a capture time one second later and passes true, so all three
        // identifiers must now appear.
        string full = await File.ReadAllTextAsync(await ReportFileService.SaveAsync(report with { CapturedAt = report.CapturedAt.AddSeconds(1) }, true));
        Assert.Contains(Environment.MachineName, full);
        Assert.Contains(Environment.UserName, full);
        // The profile path is searched in its JSON-escaped form, because backslashes are doubled
        // in JSON text, so C:\Users\x appears as C:\\Users\\x.
        Assert.Contains(System.Text.Json.JsonEncodedText.Encode(Profile).ToString(), full);
    }

    [Fact]
    public async Task TheBundleHoldsExactlyTheReportANoticeAndAMatchingManifest()
    {
        string path = await ReportFileService.SaveSupportBundleAsync(WithIdentifiers(), false);
        using ZipArchive zip = ZipFile.OpenRead(path);
        // Entry names are sorted so the check does not depend on the order of entries in the zip.
        Assert.Equal(["diagnostic-report.json", "inclusion-notice.txt", "integrity-manifest.txt"], zip.Entries.Select(entry => entry.FullName).Order());
        string Read(string name) { using var reader = new StreamReader(zip.GetEntry(name)!.Open()); return reader.ReadToEnd(); }
        Assert.Contains("not included", Read("inclusion-notice.txt"));
        // The manifest lists only the other two entries, one line each; empty lines from a
        // trailing newline are dropped.
        string[] manifest = Read("integrity-manifest.txt").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, manifest.Length);
        foreach (string line in manifest)
        {
            // Each line is a hash, two spaces, then an entry name.
            string[] parts = line.Split("  ");
            using Stream entry = zip.GetEntry(parts[1])!.Open();
            // The entry's bytes are hashed again and compared as lowercase hex.
            Assert.Equal(parts[0], Convert.ToHexString(SHA256.HashData(entry)).ToLowerInvariant());
        }
        foreach (string identifier in Identifiers) Assert.DoesNotContain(identifier, Read("diagnostic-report.json"), StringComparison.OrdinalIgnoreCase);
    }
}
