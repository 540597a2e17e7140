/*
 * Starts a console program without a window, passes each argument as its own list entry so none
 * needs quoting, adds any extra environment variables, and returns the exit code with all it wrote
 * to standard output and standard error. PowerShellAsync is that call with a fixed Windows
 * PowerShell command line around one script.
 */
using System.Diagnostics;

namespace ZENDADOR.PCSteward.Core.Services;

/// <summary>Runs one of the operating system's own tools and returns what it printed.</summary>
public static class ExternalTool
{
    public sealed record Output(int ExitCode, string StandardOutput, string StandardError);

    /// <summary>Throws when the tool cannot be started (it is not installed).</summary>
    public static async Task<Output> RunAsync(string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        using Process process = Process.Start(start) ?? throw new InvalidOperationException($"{fileName} could not be started.");
        // Both pipes are drained while the process runs, because waiting for exit first could hang
        // on a child that is blocked writing to a full pipe.
        Task<string> output = process.StandardOutput.ReadToEndAsync(cancellationToken), error = process.StandardError.ReadToEndAsync(cancellationToken);
        // On cancellation the whole process tree is killed before the exception is rethrown.
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        return new Output(process.ExitCode, await output, await error);
    }

    /// <summary>Windows PowerShell, without profiles, running one script.</summary>
    public static Task<Output> PowerShellAsync(string script, CancellationToken cancellationToken = default, IReadOnlyDictionary<string, string>? environment = null) =>
        RunAsync("powershell.exe", ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script], cancellationToken, environment);
}
