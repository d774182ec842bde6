/*
 * Self-hosts the Web API over OWIN on the loopback addresses. Listen tries a fixed list of ports
 * and keeps the first that starts, then updates IsListening, which raises Listening on every
 * change. Failed is raised when no port works. StartupWebApi builds the request pipeline, and
 * Dispose stops the web app and reports the host as no longer listening.
 */
using System;
using System.Net;
using Microsoft.Owin.Hosting;
using Owin;
using TakeCareConnector.Common;
using System.Web.Http;

namespace TakeCareConnector.WebApi
{
    public sealed class WebHost : IDisposable
    {
        #region Fields

        private bool _disposed;
        private IDisposable _webAppDisposable;
        private bool _listening;

        #endregion Fields

        #region Public methods

        public event EventHandler<EventArgs> Listening;

        public event EventHandler<WebHostFailedEventArgs> Failed;

        public void Listen()
        {
            var isListening = false;
            // Ports are tried in order: if 11137 is taken, 22361 is tried, then 40009. The loop
            // stops at the first success.
            var startPorts = new int[] { 11137, 22361, 40009 };
            foreach (var port in startPorts)
            {
                isListening = internalStartListen(port);
                if (isListening)
                {
                    break;
                }
            }
            IsListening = isListening;
            if (!isListening)
            {
                Failed?.Invoke(this, new WebHostFailedEventArgs());
            }
        }

        /// <summary>
        /// Returns false on any exception, so the caller moves on to the next port.
        /// </summary>
        private bool internalStartListen(int port)
        {
            var isListening = false;
            try
            {
                var options = new StartOptions();
                // Binds only the IPv4 and IPv6 loopback addresses, so only this machine can
                // connect.
                options.Urls.Add($"http://127.0.0.1:{port}");
                options.Urls.Add($"http://[::1]:{port}");
                _webAppDisposable = WebApp.Start<StartupWebApi>(options);
                isListening = _webAppDisposable != null;
            }
            catch (HttpListenerException)
            {
            }
            catch (Exception)
            {
                isListening = false;
            }
            return isListening;
        }

        public bool IsListening
        {
            get
            {
                return _listening;
            }
            // Raises Listening only when the value changes, so setting the same value twice raises
            // it once.
            private set
            {
                if (_listening != value)
                {
                    _listening = value;
                    Listening?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Implementation of dispose pattern
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                // Raises Listening before the web app is disposed, so subscribers see the host go
                // down.
                IsListening = false;
                _webAppDisposable?.Dispose();
            }
            _disposed = disposing;
        }

        /// <summary>
        /// Implementation of IDisposable.Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Public methods
    }

    public class StartupWebApi
    {
        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method.
        public void Configuration(IAppBuilder builder)
        {
            // Configure Web API for self-host.
            var config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            config.EnsureInitialized();

            // The call order forms the pipeline. The address check runs first, so a rejected
            // request gets 403 before any header is added or any controller runs.
            builder.UseRemoteAddressVerifier();
            builder.UseAppInfo();
            builder.UseDefaultHeaders();
            builder.UseWebApi(config);
        }
    }

    public class WebHostFailedEventArgs : EventArgs
    {
        [System.Diagnostics.DebuggerStepThrough]
        public WebHostFailedEventArgs()
        {
        }
    }
}
