using Microsoft.AspNetCore.Mvc;

namespace QuaraNo.Cms.Controllers;

/// <summary>
/// Controller with the request context of the CMS
/// </summary>
public abstract class CmsRequestContextControllerBase(CmsRequestContext requestContext) : Controller
{
    /// <summary>
    /// Context of the current request
    /// </summary>
    public virtual CmsRequestContext RequestContext { get; } = requestContext;

    /// <summary>
    /// A new, unsuccessful response
    /// </summary>
    protected virtual VerboseResponseResult<object> CreateResponse()
    {
        return new();
    }
}
