namespace ZENDADOR.PCSteward.Core.Services;

/// <summary>Which scheduled tasks the app may enable or disable: none of Windows' own, none of ZENDADOR's.</summary>
public static class TaskSafetyPolicy
{
    public static bool CanChange(string path, out string reason)
    {
        reason = string.IsNullOrWhiteSpace(path) ? "The task has no path, so it cannot be identified exactly."
            : path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) ? "This is one of Windows' own tasks; changing it can break updates, maintenance or security features."
            : path.Contains("ZENDADOR", StringComparison.OrdinalIgnoreCase) ? "This is a ZENDADOR task; the broker and Parallel Work manage it themselves."
            : string.Empty;
        return reason.Length == 0;
    }
}
