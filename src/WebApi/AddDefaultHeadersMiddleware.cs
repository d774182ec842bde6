/*
 * OWIN middleware that sets Access-Control-Allow-Origin to * on each response it sees, then passes
 * the request to the next stage.
 */
using Microsoft.Owin;
using System.Threading.Tasks;

namespace TakeCareConnector.WebApi
{
    public class AddDefaultHeadersMiddleware : OwinMiddleware
    {
        public AddDefaultHeadersMiddleware(OwinMiddleware next)
            : base(next) { }

        public async override Task Invoke(IOwinContext context)
        {
            context.Response.Headers["Access-Control-Allow-Origin"] = "*";
            await Next.Invoke(context);
        }
    }
}
