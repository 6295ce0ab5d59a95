using Microsoft.AspNetCore.Mvc;
using QuaraNo.Cms.Authentication;
using QuaraNo.Cms.Controllers;

namespace QuaraNo.Cms.Signals
{
    /// <summary>
    /// Basic controller for sending and receiving signals over an service channel
    /// </summary>
    /// <param name="cmsRequestContext">
    /// <see cref="CmsRequestContext"/>
    /// </param>
    /// <param name="handler">
    /// <see cref="iSignalHandler" />
    /// </param>
    public abstract class ApiSignalControllerBase(CmsRequestContext cmsRequestContext, iSignalHandler handler) : CmsRequestContextControllerBase(cmsRequestContext)
    {
        public readonly iSignalHandler SignalHandler = handler;
        /// <summary>
        /// Returns a list of connected session or visitor clients
        /// </summary>
        [AuthorizationRequired(CmsAuthorizationRoles.Admin)]
        public virtual JsonResult SignalConnections()
        {
            var result = CreateResponse();
            result.Data = SignalHandler.List();
            result.Succes = result.Data != null;
            return Json(result);
        }
    }
}
