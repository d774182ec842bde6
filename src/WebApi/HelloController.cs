/*
 * Web API endpoint at Hello. GET returns a fixed plain-text greeting in UTF-8 and touches no
 * settings or tray state, and OPTIONS answers the CORS preflight for GET.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace TakeCareConnector.WebApi
{
    [RoutePrefix("Hello")]
    public class HelloController : ApiController
    {
        [Route]
        [HttpOptions]
        [AddCorsHeaders(AllowedMethods = "GET, OPTIONS", AllowedHeaders = "Content-Type")]
        public IHttpActionResult Options()
        {
            return Ok();
        }

        [Route]
        [HttpGet]
        public IHttpActionResult Get()
        {
            var content = new StringContent("Hi there", Encoding.UTF8, "text/plain");
            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = content;
            return ResponseMessage(response);
        }
    }
}
