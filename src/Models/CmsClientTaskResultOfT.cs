/*
 * Extends the verbose response result with a State string. It exposes Succes, Error, Redirect and
 * Message through ICmsClientTaskResult by forwarding each explicitly to the base properties, while
 * the public State satisfies the interface.
 */
using QuaraNo.Cms.Controllers;

namespace QuaraNo.Cms.Signals.Models;

/// <summary>
/// </summary>
public class CmsClientTaskResult<T> : VerboseResponseResult<T>, ICmsClientTaskResult
{
    /// <summary>
    /// </summary>
    public virtual string? State { get; set; }

    bool ICmsClientTaskResult.Succes { get => base.Succes; set => base.Succes = value; }
    string? ICmsClientTaskResult.Error { get => base.Error; set => base.Error = value; }
    string? ICmsClientTaskResult.Redirect { get => base.Redirect; set => base.Redirect = value; }
    string? ICmsClientTaskResult.Message { get => base.Message; set => base.Message = value; }
  }
