using System;

namespace TorreTia.App.Services;

/// <summary>
/// Debug log for failures the UI does not surface on its own (script hooks, message handling).
/// Each entry goes to the local error log under "category [network]".
/// </summary>
public static class DebugConsoleService
{
    /// <summary>Records a message, with the exception's details when there is one.</summary>
    public static void Log(string category, string message, Exception? exception = null, string? networkName = null)
    {
        var source = string.IsNullOrWhiteSpace(networkName) ? category : $"{category} [{networkName}]";
        ErrorLogService.WriteMessage(source, exception is null ? message : $"{message}{Environment.NewLine}{exception}");
    }
}
