/*
 * Web API endpoint at Features. GET returns a fixed UTF-8 JSON body listing the supported actions,
 * matching the action names ExecuteController accepts, and OPTIONS answers the preflight for GET.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace TakeCareConnector.WebApi
{
    [RoutePrefix("Features")]
    public class FeaturesController : ApiController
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
            var content = new StringContent("{\"supportedactions\" : [\"openrecord\"]}", Encoding.UTF8, "application/json");
            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = content;
            return ResponseMessage(response);
        }
    }
}
