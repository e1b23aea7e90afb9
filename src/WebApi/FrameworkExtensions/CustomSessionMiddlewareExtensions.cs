/*
 * Adds a pipeline middleware that calls IsSystemUser on the context when the request's user
 * identity has a non-empty name, then passes the request on. Requests with a null identity or
 * empty name skip that call.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using net.syreRa.WebApi.Repository;
using net.syreRa.WebApi.Helper;
using net.syreRa.Models.json;
using static net.syreRa.Models.CommonConsts;
using net.syreRa.Helper;
using Microsoft.Extensions.Logging;

namespace net.syreRa.WebApi.FrameworkExtensions
{
    public static class CustomSessionMiddlewareExtensions
    {
        /// <summary>
        /// Place after authentication so context.User is filled before Invoke runs.
        /// </summary>
        public static IApplicationBuilder UseCustomSession(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<CustomSessionMiddleware>();
        }
    }

    class CustomSessionMiddleware
    {
        private readonly RequestDelegate _next;

        public CustomSessionMiddleware(RequestDelegate next)
        {
            _next = next;
        }


        public Task Invoke(HttpContext context)
        {
            if (!string.IsNullOrEmpty(context.User.Identity?.Name))
            {
                context.IsSystemUser();
            }
            // Runs for every request, whatever the name check found, so this middleware never ends
            // a request itself.
            return _next.Invoke(context);
        }
    }
}
