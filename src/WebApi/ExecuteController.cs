/*
 * Web API endpoint at Execute that runs an action named in a JSON message. A POST marks the icon
 * busy, checks the content type, deserializes the body and dispatches on the action. An unknown
 * action, a bad body or a wrong content type gives 400 with the error icon, and a failed action
 * gives 500.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using TakeCareConnector.Common;
using TakeCareConnector.WebApi.Models;

namespace TakeCareConnector.WebApi
{
    [RoutePrefix("Execute")]
    public class ExecuteController : ApiController
    {
        [Route]
        [HttpOptions]
        [AddCorsHeaders(AllowedMethods = "POST, OPTIONS", AllowedHeaders = "Content-Type")]
        public IHttpActionResult Options()
        {
            return Ok();
        }

        private System.Web.Http.Results.BadRequestErrorMessageResult BadRequestWrapper(string message)
        {
            ConnectorApplication.Instance.SetSystrayStatusError();
            return BadRequest(message);
        }

        [Route]
        [HttpPost]
        public async Task<IHttpActionResult> Post()
        {
            ConnectorApplication.Instance.SetSystrayStatusBusy();

            if (!string.Equals(Request.Content.Headers.ContentType?.MediaType ?? "", "application/json", StringComparison.InvariantCultureIgnoreCase))
            {
                return BadRequestWrapper("invalid content-type");
            }

            Message message = null;
            try
            {
                message = JsonConvert.DeserializeObject<Message>(await Request.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                return BadRequestWrapper(ex.Message);
            }

            if (message == null)
            {
                return BadRequestWrapper("Unsupported request content");
            }
            var executor = new Executor();
            // Null becomes empty and case is ignored, so "OpenRecord" and "OPENRECORD" both match.
            // The names here match those FeaturesController reports.
            switch ((message.Action ?? "").ToLowerInvariant())
            {
                case "openrecord":
                    var result = await executor.OpenRecord(message.PatientId);
                    if (result.Success)
                    {
                        return Ok();
                    }
                    // A failure reported by the executor sets the error icon and returns 500
                    // carrying its error message.
                    ConnectorApplication.Instance.SetSystrayStatusError();
                    return InternalServerError(new Exception(result.ErrorMessage));
            }
            return BadRequestWrapper("unsupported action specified");
        }
    }
}
