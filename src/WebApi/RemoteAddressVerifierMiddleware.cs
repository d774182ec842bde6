/*
 * OWIN middleware that passes only requests the host marks as local, unless remote requests are
 * allowed in the registry settings. Other requests end with 403 and no body.
 */
using Microsoft.Owin;
using TakeCareConnector.Common;
using System.Threading.Tasks;

namespace TakeCareConnector.WebApi
{
    internal class RemoteAddressVerifierMiddleware : OwinMiddleware
    {
        public RemoteAddressVerifierMiddleware(OwinMiddleware next)
            : base(next) { }

        public async override Task Invoke(IOwinContext context)
        {
            if (RegistrySettings.AllowRemoteWebRequests)
            {
                await Next.Invoke(context);
            }
            else
            {
                var isLocal = false;
                // Reads the OWIN host's server.IsLocal entry; a null value counts as not local.
                var isLocalItem = context.Environment["server.IsLocal"];
                if (isLocalItem != null)
                {
                    isLocal = (bool)isLocalItem;
                }
                if (isLocal)
                {
                    await Next.Invoke(context);
                }
                else
                {
                    context.Response.StatusCode = 403;
                }
            }
        }
    }
}
