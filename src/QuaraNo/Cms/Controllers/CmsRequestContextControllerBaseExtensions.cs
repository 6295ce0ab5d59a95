/*
 * Factories for client task results that start out failed, so a caller must set Succes to true
 * explicitly before returning a successful result.
 */
using QuaraNo.Cms.Controllers;
using QuaraNo.Cms.Signals.Models;

namespace QuaraNo.Cms.Controllers
{
    public static class CmsRequestContextControllerBaseExtensions
    {
        public static CmsClientTaskResult CreateClientTaskResult(this CmsRequestContextControllerBase controller)
        {
            return new()
            {
                Succes = false
            };
        }
        public static CmsClientTaskResult<T> CreateClientTaskResult<T>(this CmsRequestContextControllerBase controller)
        {
            return new()
            {
                Succes = false
            };
        }
    }
}
