using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace QuaraNo.Cms.Authentication;

/// <summary>
/// Roles an account can have
/// </summary>
[Flags]
public enum CmsAuthorizationRoles
{
    Admin = 1
}

/// <summary>
/// Lets only an account with the role through: 401 for a visitor, 403 for an account without the role
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AuthorizationRequiredAttribute(CmsAuthorizationRoles role) : Attribute, IAuthorizationFilter
{
    public virtual CmsAuthorizationRoles Role { get; } = role;

    public virtual void OnAuthorization(AuthorizationFilterContext context)
    {
        var account = context.HttpContext.RequestServices.GetRequiredService<CmsRequestContext>().Account;
        if (account == null)
            context.Result = new UnauthorizedResult();
        else if (!account.Roles.HasFlag(Role))
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }
}
