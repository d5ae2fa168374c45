namespace TorreTia.App.Services;

/// <summary>
/// Observes fire-and-forget tasks so background failures are logged instead of
/// silently disappearing. The caller still chooses which UI/error boundary must
/// be preserved inside the task itself.
/// </summary>
public static class TaskReliability
{
    public static void Observe(Task task, string source)
    {
        if (task is null) return;

        // The observer is deliberately not awaited; Observe returns at once.
        _ = ObserveAsync(task, source);
    }

    private static async Task ObserveAsync(Task task, string source)
    {
        try
        {
            // ConfigureAwait(false) lets the logging run off the UI context.
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected during application shutdown.
        }
        catch (Exception ex)
        {
            // Cancellation never reaches this point, so only real failures are logged.
            ErrorLogService.Write(source, ex);
        }
    }
}
