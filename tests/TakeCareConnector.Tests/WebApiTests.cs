/*
 * Tests the HTTP surface of the running program's web host: the fixed headers on answers, the
 * Features list, CORS preflight for each resource, refusal of non-local callers, the fallback
 * ports when 11137 is busy, and the tray icon text. All requests go to a RunningApplication
 * started with registry values.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace TakeCareConnector.Tests
{
    public class WebApiTests
    {
        private static readonly HttpClient Client = RunningApplication.Client;

        [Fact]
        public async Task Hello_answers_with_the_marks_of_every_answer()
        {
            using (new RunningApplication(("TestMode", 1)))
            {
                var response = await Client.GetAsync("Hello");

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("Hi there", await response.Content.ReadAsStringAsync());
                Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
                Assert.Equal("TakeCareConnector", response.Headers.GetValues("x-welnolin-appname").Single());
                // The expected app version header is the assembly's informational version, not its
                // file version.
                var version = typeof(ConnectorApplication).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                Assert.Equal(version, response.Headers.GetValues("x-welnolin-appversion").Single());
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            }
        }

        [Fact]
        public async Task Features_lists_openrecord_once_the_settings_are_complete()
        {
            // "/nowhere" does not exist, yet openrecord is listed. Features only needs the three
            // settings to be present.
            using (new RunningApplication(("appPath", "/nowhere"), ("username", "doc1"), ("SystemId", "sys9")))
            {
                var response = await Client.GetAsync("Features");

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("{\"supportedactions\" : [\"openrecord\"]}", await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task Preflight_names_the_methods_and_headers_of_each_resource()
        {
            using (new RunningApplication(("TestMode", 1)))
            {
                // Each resource answers OPTIONS with its own methods plus OPTIONS, and the same
                // header and origin values.
                foreach (var (path, methods) in new[] { ("Hello", "GET, OPTIONS"), ("Features", "GET, OPTIONS"), ("Execute", "POST, OPTIONS"), ("Configure", "POST, OPTIONS") })
                {
                    var response = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, path));

                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal(methods, response.Headers.GetValues("Access-Control-Allow-Methods").Single());
                    Assert.Equal("Content-Type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
                    Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
                }
            }
        }

        [Fact]
        public void Request_from_another_address_is_refused_unless_remote_requests_are_allowed()
        {
            using (new RunningApplication(("TestMode", 1)))
            {
                // Refused with 403 while AllowRemoteWebRequests is off.
                Assert.StartsWith("HTTP/1.1 403", GetHelloFrom127002());
                // Set while the program is running, and the next request is accepted, so the check
                // reads the setting per request.
                RegistrySettings.AllowRemoteWebRequests = true;
                Assert.StartsWith("HTTP/1.1 200", GetHelloFrom127002());
            }
        }

        [Fact]
        public async Task Web_host_takes_the_next_port_when_one_is_taken_and_the_tray_says_when_none_is_free()
        {
            // 11137 is held by another HttpListener, so the web host moves to 22361.
            using (var registered = new HttpListener { Prefixes = { "http://127.0.0.1:11137/" } })
            {
                registered.Start();
                using (new RunningApplication(("TestMode", 1)))
                {
                    Assert.Equal("Hi there", await new HttpClient().GetStringAsync("http://127.0.0.1:22361/Hello"));
                }
            }
            // A plain socket on 11137 also makes the host move to 22361.
            var taken = new TcpListener(IPAddress.Loopback, 11137);
            taken.Start();
            try
            {
                using (new RunningApplication(("TestMode", 1)))
                {
                    Assert.Equal("Hi there", await new HttpClient().GetStringAsync("http://127.0.0.1:22361/Hello"));
                }
                // With 11137, 22361 and 40009 all busy, the host has no port left and the tray
                // text reports it.
                var others = new[] { 22361, 40009 }.Select(port => new TcpListener(IPAddress.Loopback, port)).ToList();
                others.ForEach(l => l.Start());
                using (var app = new RunningApplication(("TestMode", 1)))
                {
                    var icon = app.Field<NotifyIcon>("_notifyIcon");
                    await RunningApplication.WaitFor(() => icon.Text == "TakeCare Connector : Unable to start the web server");
                }
                // The other listeners are stopped only when no assertion fails. The finally block
                // always frees 11137.
                others.ForEach(l => l.Stop());
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public async Task Tray_turns_to_error_on_a_failed_request_and_back_to_listening()
        {
            using (var app = new RunningApplication(("TestMode", 1)))
            {
                var icon = app.Field<NotifyIcon>("_notifyIcon");
                await RunningApplication.WaitFor(() => icon.Text == "TakeCare Connector : Listening");

                // A text/plain Execute request fails. The icon text drops ": Listening" and then
                // returns to it, so the test waits for each state in turn.
                await RunningApplication.Post("Execute", "{}", "text/plain");

                await RunningApplication.WaitFor(() => icon.Text == "TakeCare Connector");
                await RunningApplication.WaitFor(() => icon.Text == "TakeCare Connector : Listening");
            }
        }

        /// <summary>
        /// A request whose source address is 127.0.0.2, which the web host does not count as local
        /// </summary>
        private static string GetHelloFrom127002()
        {
            using (var client = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                client.Connect(IPAddress.Loopback, 11137);
                // A raw HTTP/1.1 request with Connection: close, so the server ends the exchange
                // after one answer.
                var request = Encoding.ASCII.GetBytes("GET /Hello HTTP/1.1\r\nHost: 127.0.0.1:11137\r\nConnection: close\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                var buffer = new byte[4096];
                // One read is enough because the caller only checks the status line at the start
                // of the answer.
                var read = client.GetStream().Read(buffer, 0, buffer.Length);
                return Encoding.ASCII.GetString(buffer, 0, read);
            }
        }
    }
}
