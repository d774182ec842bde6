/*
 * Web API endpoint at Configure that lets a caller set the auto-update URL. A POST marks the tray
 * icon busy, requires a JSON body, and stores a changed absolute URL in the registry settings
 * before refreshing the tray menu. Every rejection shows the error icon and returns 400 with a
 * message.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using TakeCareConnector.Common;
using TakeCareConnector.WebApi.Models;

namespace TakeCareConnector.WebApi
{
    [RoutePrefix("Configure")]
    public class ConfigureController : ApiController
    {
        [Route]
        [HttpOptions]
        [AddCorsHeaders(AllowedMethods = "POST, OPTIONS", AllowedHeaders = "Content-Type")]
        public IHttpActionResult Options()
        {
            return Ok();
        }

        /// <summary>
        /// Turns a rejection into a 400 response and switches the tray to the error icon for two
        /// seconds.
        /// </summary>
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

            // A missing Content-Type compares as empty and is rejected. The media type check
            // ignores case and any charset parameter.
            if (!string.Equals(Request.Content.Headers.ContentType?.MediaType ?? "", "application/json", StringComparison.InvariantCultureIgnoreCase))
            {
                return BadRequestWrapper("invalid content-type");
            }

            Configuration configuration = null;
            try
            {
                configuration = JsonConvert.DeserializeObject<Configuration>(await this.Request.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                return BadRequestWrapper(ex.Message);
            }

            // JSON such as null deserializes to null without throwing, so that case is caught
            // here.
            if (configuration == null)
            {
                return BadRequestWrapper("Unsupported request content");
            }

            // An absent or blank update-url changes nothing and the request still returns 200.
            if (!string.IsNullOrWhiteSpace(configuration.AutoUpdateUrl))
            {
                Uri uri;
                if (Uri.TryCreate(configuration.AutoUpdateUrl, UriKind.Absolute, out uri))
                {
                    // The canonical Uri form is stored, so two spellings of one address do not
                    // count as a change.
                    var normalizedUrl = uri.ToString();
                    var existingUrl = RegistrySettings.AutoUpdateUrl;
                    if (!string.Equals(normalizedUrl, existingUrl, StringComparison.InvariantCulture))
                    {
                        RegistrySettings.AutoUpdateUrl = normalizedUrl;
                        ConnectorApplication.Instance.RefreshUpdateFunction();
                    }
                }
                else
                {
                    return BadRequestWrapper("An invalid update-url was specified");
                }
            }

            return Ok();
        }
    }
}
