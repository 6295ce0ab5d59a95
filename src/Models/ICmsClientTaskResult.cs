/*
 * Defines the task states, where Error is -1 and no member uses 1. Also defines the result
 * interface, whose State is typed as a string rather than as CmsClientTaskState.
 */
namespace QuaraNo.Cms.Signals.Models
{

    /// <summary>
    /// </summary>
    public enum CmsClientTaskState
    {
        Pending = 0,
        Started = 2,
        Done = 3,

        /// <summary>
        /// </summary>
        Error = -1,

        /// <summary>
        /// </summary>
        Ping = 4
    }

    public interface ICmsClientTaskResult
    {
        bool Succes { get; set; }
        string? Error { get; set; }
        string? Redirect { get; set; }
        string? Message { get; set; }

        string? State { get; set; }
    }
}
