namespace QuaraNo.Cms.Common;

/// <summary>
/// Base of the exceptions the CMS throws itself
/// </summary>
public abstract class CmsExceptionBase(string message) : Exception(message)
{
}

/// <summary>
/// The request was cancelled before its work started
/// </summary>
public class CancelledException : CmsExceptionBase
{
    public CancelledException()
        : base("Request cancelled")
    {
    }
}
