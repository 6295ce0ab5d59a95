/*
 * Holds message text with an optional numeric id and creation time.
 */
namespace QuaraNo.Cms.Signals.Models;

public class MessageModel
{
    public virtual uint? Id { get; set; } = default;
    public virtual string? Message { get; set; } = default;
    public virtual DateTime? CreatedOn { get; set; }

}
