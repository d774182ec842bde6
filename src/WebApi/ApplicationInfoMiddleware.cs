/*
 * OWIN middleware that stamps every response passing through it with two headers, the fixed
 * application name and the product version, before handing the request to the next stage.
 */
using Microsoft.Owin;
using System.Windows.Forms;

namespace TakeCareConnector.WebApi
{
    using System.Threading.Tasks;

    internal class ApplicationInfoMiddleware : OwinMiddleware
    {
        private const string _applicationName = "TakeCareConnector";

        public ApplicationInfoMiddleware(OwinMiddleware next)
            : base(next) { }

        public async override Task Invoke(IOwinContext context)
        {
            context.Response.Headers["x-welnolin-appname"] = _applicationName;
            context.Response.Headers["x-welnolin-appversion"] = Application.ProductVersion;

            await Next.Invoke(context);
        }
    }
}
