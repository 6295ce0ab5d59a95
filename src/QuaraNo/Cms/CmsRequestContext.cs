using Microsoft.Extensions.DependencyInjection;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Session;

namespace QuaraNo.Cms;

/// <summary>
/// What the CMS knows of the current request; one per request
/// </summary>
public class CmsRequestContext(IServiceProvider services)
{
    /// <summary>
    /// Signed in account, null for a visitor
    /// </summary>
    public virtual iAccountModel? Account { get; set; }

    /// <summary>
    /// Session of the request
    /// </summary>
    public virtual SessionRequestValidationModel? Session { get; set; }

    /// <summary>
    /// A service from the request's services, null when none is registered
    /// </summary>
    public virtual T? GetService<T>()
    {
        return services.GetService<T>();
    }
}
