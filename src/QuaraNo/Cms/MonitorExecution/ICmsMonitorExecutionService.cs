namespace QuaraNo.Cms.MonitorExecution;

/// <summary>
/// What to run in the background, and how
/// </summary>
public class CmsMonitorExecutionOptions
{
    /// <summary>
    /// Names the execution
    /// </summary>
    public virtual string? Identifier { get; set; }

    /// <summary>
    /// Refuse the execution while one with the same Identifier still runs
    /// </summary>
    public virtual bool UniqueExecution { get; set; }

    /// <summary>
    /// The work
    /// </summary>
    public virtual Action? Action { get; set; }

    /// <summary>
    /// Gets any exception of Action
    /// </summary>
    public virtual Action<Exception>? Error { get; set; }
}

/// <summary>
/// Runs work in the background
/// </summary>
public interface ICmsMonitorExecutionService
{
    /// <summary>
    /// Starts Action in the background and hands its exception to Error
    /// </summary>
    /// <exception cref="InvalidOperationException">UniqueExecution is set and the Identifier still runs</exception>
    Task ExecuteAsync(CmsMonitorExecutionOptions options);
}
