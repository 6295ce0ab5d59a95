/*
 * Stand-in for the CMS sign-in, which is not part of this library: it checks no password or token.
 * Per request it fills CmsRequestContext.Account from the headers X-Account-Id and X-Account-Roles
 * (e.g. "Admin") and Session from X-Session-Id; a request without X-Account-Id is a visitor.
 */
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.Common;
using QuaraNo.Cms.Session;

namespace QuaraNo.Cms.Example;

public class StandInAccount : iAccountModel
{
    public virtual uint Id { get; set; }
    public virtual CmsAuthorizationRoles Roles { get; set; }
}

public static class SignInStandInExtensions
{
    public static IApplicationBuilder UseSignInStandIn(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            var requestContext = context.RequestServices.GetRequiredService<CmsRequestContext>();
            var headers = context.Request.Headers;
            if (uint.TryParse(headers["X-Account-Id"], out var accountId))
            {
                Enum.TryParse<CmsAuthorizationRoles>(headers["X-Account-Roles"], out var roles);
                requestContext.Account = new StandInAccount { Id = accountId, Roles = roles };
            }
            if (uint.TryParse(headers["X-Session-Id"], out var sessionId))
                requestContext.Session = new SessionRequestValidationModel { SessionId = sessionId };
            await next();
        });
    }
}
