namespace QuaraNo.Cms.Controllers;

/// <summary>
/// Response of an API action
/// </summary>
public class VerboseResponseResult<T>
{
    public virtual bool Succes { get; set; }
    public virtual string? Error { get; set; }
    public virtual string? Redirect { get; set; }
    public virtual string? Message { get; set; }
    public virtual T? Data { get; set; }
}
