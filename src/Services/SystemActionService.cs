/*
 * Performs Windows changes: toggling a scheduled task, signing out a session, and driving GPU
 * fans. Each is wrapped by RunAsync, which returns early in demonstration mode, refuses off
 * Windows, turns an exception into a failed outcome, and journals the entry. Each change lambda
 * returns (Succeeded, Elevated, Result). It launches a process through the runas verb and then
 * reads the state back, so success means the new state was observed, not that the command ran.
 * Cooling spans two processes: the app relaunches its own executable with CoolingHelperSwitch, the
 * elevated copy runs RunCoolingHelper and exits, and only then does the original read the fan
 * mode.
 */
using System.ComponentModel;
using System.Diagnostics;
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Services;

/// <summary>
/// The changes the app makes to Windows. Each runs only after Windows' approval prompt, is read back,
/// and succeeds only when the change is seen; the entry is journalled and returned. In demonstration
/// mode, or off Windows, nothing changes and the entry says why (demonstration mode journals nothing).
/// </summary>
public sealed class SystemActionService(AppRuntime runtime)
{
    /// <summary>
    /// Native error code that Process.Start reports when the approval prompt is declined;
    /// RunElevatedAsync maps it to false.
    /// </summary>
    private const int ApprovalDeclined = 1223;
    /// <summary>
    /// RunCoolingHelper finds this switch and reads the GPU id and the mode word from the two
    /// arguments after it.
    /// </summary>
    public const string CoolingHelperSwitch = "--cooling-helper";

    public SystemActionService() : this(AppRuntime.Current) { }

    public Task<ActionJournalEntry> SetScheduledTaskEnabledAsync(string path, bool enabled) =>
        RunAsync("set-task-enabled", path, new() { ["enabled"] = enabled.ToString() }, async () =>
        {
            // A policy refusal returns before any prompt, with Elevated false and the policy's
            // reason as the result.
            if (!TaskSafetyPolicy.CanChange(path, out string reason)) return (false, false, reason);
            if (!await RunElevatedAsync("schtasks.exe", $"/Change /TN \"{path}\" {(enabled ? "/ENABLE" : "/DISABLE")}")) return (false, false, "Windows approval was declined; the task was not changed.");
            // Splits after the last backslash. For example, "\A\B\T" gives the folder "\A\B\" and
            // the name "T". With no backslash, split is 0 and the folder is empty.
            int split = path.LastIndexOf('\\') + 1;
            // Folder and name reach PowerShell as environment variables rather than being spliced
            // into the script text, so quotes in the path cannot change the command.
            var read = await ExternalTool.PowerShellAsync("(Get-ScheduledTask -TaskPath $env:TASK_FOLDER -TaskName $env:TASK_NAME).Settings.Enabled", default,
                new Dictionary<string, string> { ["TASK_FOLDER"] = path[..split], ["TASK_NAME"] = path[split..] });
            // PowerShell prints True or False, which is compared case-insensitively with the
            // requested bool's text.
            bool seen = read.StandardOutput.Trim().Equals(enabled.ToString(), StringComparison.OrdinalIgnoreCase);
            return (seen, true, seen ? $"The task is now {(enabled ? "enabled" : "disabled")}, as Windows reports it." : $"The change was not confirmed: Windows reports the task's enabled state as \"{read.StandardOutput.Trim()}\".");
        });

    public Task<ActionJournalEntry> LogoffSessionAsync(int sessionId, string target, string userName) =>
        RunAsync("logoff-session", target, new() { ["sessionId"] = sessionId.ToString(), ["user"] = userName }, async () =>
        {
            if (!await RunElevatedAsync("logoff.exe", sessionId.ToString())) return (false, false, "Windows approval was declined; the session was not signed out.");
            // Gone means no listed session has both this id and this user name. The same id now
            // held by another user still counts as gone.
            bool gone = OperatingSystem.IsWindows() && !DiagnosticScanner.ReadWindowsSessions().Any(session => session.SessionId == sessionId && session.UserName == userName);
            return (gone, true, gone ? $"{userName} was signed out of session {sessionId}." : $"Session {sessionId} of {userName} is still listed by Windows.");
        });

    /// <summary>A boost runs the GPU's fans at full speed for at most 60 seconds, then restores automatic control; restore does so at once.</summary>
    public Task<ActionJournalEntry> SetCoolingAsync(int id, string name, bool restore) =>
        RunAsync(restore ? "restore-gpu-cooling" : "gpu-cooling-boost", name, new() { ["gpu"] = id.ToString() }, async () =>
        {
            // RunElevatedAsync waits for the helper to exit, so a boost returns here only after
            // its 60-second hold.
            if (!await RunElevatedAsync(Environment.ProcessPath!, $"{CoolingHelperSwitch} {id} {(restore ? "restore" : "boost")}")) return (false, false, "Windows approval was declined; the fans were not changed.");
            using var control = new NvidiaFanControl();
            // Verified only when the device with this id reports automatic mode; a device that is
            // not found counts as unverified.
            bool automatic = control.Devices().FirstOrDefault(device => device.Id == id) is { Automatic: true };
            return (automatic, true, automatic ? $"{(restore ? "Automatic fan control restored" : "Cooling boost finished; automatic fan control restored")} and verified on {name}."
                : $"Automatic fan control on {name} could not be verified; check the fans, and restore automatic control again.");
        });

    /// <summary>The elevated half of a cooling change, run by the app started with CoolingHelperSwitch; returns the exit code.</summary>
    public static int RunCoolingHelper(string[] arguments)
    {
        try
        {
            // Expects "<switch> <id> <boost|restore>". A parse error or missing argument is caught
            // and gives exit code 1.
            int index = Array.IndexOf(arguments, CoolingHelperSwitch), id = int.Parse(arguments[index + 1]);
            using var control = new NvidiaFanControl();
            // Any word other than "boost" restores automatic control at once.
            if (arguments[index + 2] == "boost")
            {
                control.SetFullSpeed(id);
                // Blocks the helper process for the whole boost; automatic control is restored
                // after the hold.
                Thread.Sleep(TimeSpan.FromSeconds(60));
            }
            control.RestoreAutomatic(id);
            return 0;
        }
        catch (Exception) { return 1; }
    }

    private async Task<ActionJournalEntry> RunAsync(string actionId, string target, Dictionary<string, string> details, Func<Task<(bool Succeeded, bool Elevated, string Result)>> change)
    {
        DateTimeOffset started = DateTimeOffset.Now;
        // Demonstration mode returns before journalling, with Succeeded and Elevated both false.
        if (runtime.IsDemonstration)
            return new(Guid.NewGuid(), started, started, actionId, target, false, false, "Demonstration mode: nothing on this PC was changed.", null, details);
        (bool Succeeded, bool Elevated, string Result) outcome;
        string? error = null;
        if (!OperatingSystem.IsWindows())
            outcome = (false, false, "Not completed: this action is available only on Windows; nothing was changed.");
        else
        {
            // An exception becomes a failed, non-elevated outcome and also fills the entry's error
            // field. A policy refusal or a declined prompt leaves error null.
            try { outcome = await change(); }
            catch (Exception exception) { outcome = (false, false, $"Not completed: {exception.Message}"); error = exception.Message; }
        }
        var entry = new ActionJournalEntry(Guid.NewGuid(), started, DateTimeOffset.Now, actionId, target, outcome.Succeeded, outcome.Elevated, outcome.Result, error, details);
        // Every path other than demonstration mode is journalled, including the off-Windows
        // refusal and failures.
        await ActionJournal.AppendAsync(entry);
        return entry;
    }

    /// <summary>False when the user declines Windows' approval prompt.</summary>
    private static async Task<bool> RunElevatedAsync(string fileName, string arguments)
    {
        try
        {
            using Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })!;
            await process.WaitForExitAsync();
            // True only means the process ran and exited. Its exit code is not read, so each
            // caller's readback decides success.
            return true;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ApprovalDeclined) { return false; }
    }
}
