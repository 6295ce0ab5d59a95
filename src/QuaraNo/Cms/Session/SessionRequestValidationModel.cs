namespace QuaraNo.Cms.Session;

/// <summary>
/// The session a request was validated against
/// </summary>
public class SessionRequestValidationModel
{
    /// <summary>
    /// Session id
    /// </summary>
    public virtual uint SessionId { get; set; }
}
