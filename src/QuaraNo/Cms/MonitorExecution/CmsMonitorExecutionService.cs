/*
 * Runs each action on the thread pool and hands any exception to the error callback. A unique
 * execution first claims its identifier in a shared, locked set. It releases the identifier once
 * the work ends.
 */
namespace QuaraNo.Cms.MonitorExecution;

/// <summary>
/// Runs each execution on the thread pool and keeps the Identifiers that still run
/// </summary>
public class CmsMonitorExecutionService : ICmsMonitorExecutionService
{
    private readonly HashSet<string> running = new();

    public virtual Task ExecuteAsync(CmsMonitorExecutionOptions options)
    {
        // A unique execution with no identifier uses the empty string, so all such calls share one
        // slot.
        var identifier = options.UniqueExecution ? options.Identifier ?? string.Empty : null;
        if (identifier != null)
        {
            lock (running)
            {
                if (!running.Add(identifier))
                    throw new InvalidOperationException($"Execution '{identifier}' is already running");
            }
        }

        return Task.Run(() =>
        {
            try
            {
                options.Action?.Invoke();
            }
            catch (Exception ex)
            {
                options.Error?.Invoke(ex);
            }
            finally
            {
                // The identifier is released even after a failure, so it can run again.
                if (identifier != null)
                    lock (running)
                        running.Remove(identifier);
            }
        });
    }
}
