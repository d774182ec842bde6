/*
 * Extension methods that add the three custom middlewares to an OWIN pipeline. StartupWebApi calls
 * them in sequence, and that call order is the order in which requests pass through them.
 */
using Owin;
using System.Runtime.CompilerServices;

namespace TakeCareConnector.WebApi
{
    internal static class AppBuilderExtensions
    {
        public static IAppBuilder UseAppInfo(
           this IAppBuilder builder)
        {
            return builder.Use<ApplicationInfoMiddleware>();
        }

        public static IAppBuilder UseRemoteAddressVerifier(
           this IAppBuilder builder)
        {
            return builder.Use<RemoteAddressVerifierMiddleware>();
        }

        public static IAppBuilder UseDefaultHeaders(
            this IAppBuilder builder)
        {
            return builder.Use<AddDefaultHeadersMiddleware>();
        }
    }
}
