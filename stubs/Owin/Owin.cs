// Stand-in for the OWIN packages (Owin, Microsoft.Owin, Microsoft.Owin.Hosting and Web API's OWIN host),
// which are not served here. It holds only the members that the connector calls: WebApp.Start serves the
// URLs with System.Net.HttpListener, runs the middlewares in the order they were added, and hands the
// request at the end to ASP.NET Web API's HttpServer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;
using Microsoft.Owin;

namespace Owin
{
    /// <summary>
    /// Only Use is declared here; the real OWIN IAppBuilder also has Properties, New and Build.
    /// </summary>
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app)
        {
            return app.Use(typeof(T));
        }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            return app.Use(typeof(WebApiMiddleware), new HttpServer(configuration));
        }
    }

    internal class AppBuilder : IAppBuilder
    {
        private readonly List<Tuple<Type, object[]>> _middlewares = new List<Tuple<Type, object[]>>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            // The middleware is cast to a Type, so a delegate or an instance, which the real
            // Katana AppBuilder accepts, throws InvalidCastException in this stub.
            _middlewares.Add(Tuple.Create((Type)middleware, args));
            return this;
        }

        /// <summary>
        /// Creates the middlewares from the last to the first, each handed the one after it.
        /// </summary>
        public OwinMiddleware Build()
        {
            OwinMiddleware next = null;
            foreach (var middleware in Enumerable.Reverse(_middlewares))
            {
                next = (OwinMiddleware)Activator.CreateInstance(middleware.Item1, new object[] { next }.Concat(middleware.Item2).ToArray());
            }
            return next;
        }
    }

    /// <summary>
    /// The end of the pipeline: the request goes to Web API and its answer back to the context.
    /// </summary>
    internal class WebApiMiddleware : OwinMiddleware
    {
        private readonly HttpMessageInvoker _invoker;

        public WebApiMiddleware(OwinMiddleware next, HttpServer server)
            : base(next)
        {
            _invoker = new HttpMessageInvoker(server);
        }

        public override async Task Invoke(IOwinContext context)
        {
            var listenerRequest = ((OwinContext)context).Request;
            var request = new HttpRequestMessage(new HttpMethod(listenerRequest.HttpMethod), listenerRequest.Url)
                          {
                              Content = new StreamContent(listenerRequest.InputStream),
                          };
            foreach (var name in listenerRequest.Headers.AllKeys)
            {
                var value = listenerRequest.Headers[name];
                if (!request.Headers.TryAddWithoutValidation(name, value))
                {
                    request.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }
            var isLocal = (bool)context.Environment["server.IsLocal"];
            request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => isLocal);

            using (var response = await _invoker.SendAsync(request, CancellationToken.None))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                foreach (var header in headers)
                {
                    // Several values of one header are joined into a single comma-separated string
                    // here, where the real OWIN response headers keep each value separately.
                    context.Response.Headers[header.Key] = string.Join(", ", header.Value);
                }
                context.Response.Body = response.Content == null ? null : await response.Content.ReadAsByteArrayAsync();
            }
        }
    }
}

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; }

        public abstract Task Invoke(IOwinContext context);
    }

    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }

        OwinResponse Response { get; }
    }

    public class OwinResponse
    {
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int StatusCode { get; set; } = 200;

        /// <summary>
        /// The body is an internal byte array in this stub, unlike Microsoft.Owin, where
        /// OwinResponse.Body is a public Stream.
        /// </summary>
        internal byte[] Body { get; set; }
    }

    internal class OwinContext : IOwinContext
    {
        public OwinContext(HttpListenerRequest request)
        {
            Request = request;
            Environment["server.IsLocal"] = request.IsLocal;
        }

        public HttpListenerRequest Request { get; }

        public IDictionary<string, object> Environment { get; } = new Dictionary<string, object>();

        public OwinResponse Response { get; } = new OwinResponse();
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        /// <summary>
        /// Builds the pipeline with TStartup's Configuration(IAppBuilder) and serves it on the URLs until disposed.
        /// </summary>
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var builder = new global::Owin.AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { builder });
            return new Server(options.Urls, builder.Build());
        }
    }

    internal sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly OwinMiddleware _pipeline;

        public Server(IEnumerable<string> urls, OwinMiddleware pipeline)
        {
            _pipeline = pipeline;
            foreach (var url in urls)
            {
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            }
            try
            {
                _listener.Start();
            }
            catch (Exception)
            {
                _listener.Close();
                throw;
            }
            Task.Run(AcceptAsync);
        }

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => HandleAsync(listenerContext));
            }
        }

        private async Task HandleAsync(HttpListenerContext listenerContext)
        {
            var response = listenerContext.Response;
            try
            {
                var context = new OwinContext(listenerContext.Request);
                await _pipeline.Invoke(context);
                response.StatusCode = context.Response.StatusCode;
                foreach (var header in context.Response.Headers.Where(h => !string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)))
                {
                    response.Headers[header.Key] = header.Value;
                }
                var body = context.Response.Body;
                if (body != null)
                {
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
