/*
 * A non-generic task result with an object payload. It forwards each of the interface's Succes,
 * Error, Redirect and Message members to the inherited base property.
 */
namespace QuaraNo.Cms.Signals.Models
{
    public class CmsClientTaskResult : CmsClientTaskResult<object>, ICmsClientTaskResult
    {
        bool ICmsClientTaskResult.Succes { get => base.Succes; set => base.Succes = value; }
        string? ICmsClientTaskResult.Error { get => base.Error; set => base.Error = value; }
        string? ICmsClientTaskResult.Redirect { get => base.Redirect; set => base.Redirect = value; }
        string? ICmsClientTaskResult.Message { get => base.Message; set => base.Message = value; }
    }
}
