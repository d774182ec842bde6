/*
 * Action filter that adds the CORS Allow-Methods and Allow-Headers response headers from its two
 * properties after an action runs. Controllers put it on their OPTIONS preflight actions.
 */
using System.Web.Http.Filters;

namespace TakeCareConnector.WebApi
{
    public class AddCorsHeadersAttribute : ActionFilterAttribute
    {
        public string AllowedMethods { get; set; }
        public string AllowedHeaders { get; set; }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            actionExecutedContext.Response.Headers.Add("Access-Control-Allow-Methods", AllowedMethods);
            actionExecutedContext.Response.Headers.Add("Access-Control-Allow-Headers", AllowedHeaders);
        }
    }
}
