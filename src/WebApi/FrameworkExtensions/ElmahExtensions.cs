/*
 * Registers the Elmah error log and its viewer with a permission rule, and adds the Elmah
 * middleware only when that registration ran. ConfigElmah must be called on the service collection
 * before UseCustomElmah is called on the pipeline, because a static flag set by ConfigElmah is
 * what enables the middleware.
 */
using ElmahCore;
using ElmahCore.Mvc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using net.syreRa.WebApi.Helper;
using static net.syreRa.Models.CommonConsts;
using net.syreRa.Helper;
using Microsoft.AspNetCore.Hosting;

namespace net.syreRa.WebApi.FrameworkExtensions
{
    public static class ElmahExtensions
    {
        /// <summary>
        /// Static and set only by ConfigElmah, so calling UseCustomElmah without it leaves the
        /// pipeline unchanged.
        /// </summary>
        static bool IsSetupElmah = false;
        public static IApplicationBuilder UseCustomElmah(this IApplicationBuilder app)
        {
            if (IsSetupElmah)
            {
                app.UseElmah();
            }
            return app;
        }

        public static IServiceCollection ConfigElmah(this IServiceCollection services, IWebHostEnvironment env, System.Action<ElmahOptions> setupOptions = null)
        {
            // Outside production anyone may open the error viewer; in production the caller must
            // be authenticated and carry a userType claim with the BACKEND flag, where a missing
            // claim counts as 0 and maps to GUEST.
            return services.ConfigElmah(context=>{
                if (!env.IsProduction())
                {
                    return true;
                }
                var isAuthenticated = context.User.Identity?.IsAuthenticated??false;
                return isAuthenticated && AuthorizationHelper.GetIntValue(context.User, AuthorizationHandler.ClaimUserType, 0)
                    .GetEnum(UserType.GUEST).HasFlag(UserType.BACKEND);
            },setupOptions);
        }

        public static IServiceCollection ConfigElmah(this IServiceCollection services, System.Func<HttpContext, bool> OnPermissionCheck, System.Action<ElmahOptions> setupOptions = null)
        {
            services.AddElmah(options =>
            {
                // Errors are kept in memory only, up to 100 entries, so they are lost when the
                // process restarts.
                options.EventLog = new MemoryErrorLog(100);

                options.OnPermissionCheck = OnPermissionCheck;

                options.Path = "el/mah";
                // Runs after the defaults, so a caller can replace the log, the permission check
                // or the path set above.
                setupOptions?.Invoke(options);
            });
            IsSetupElmah = true;
            return services;
        }

        /// <summary>
        /// Forwards logged errors to an ILogger under event id 0 named after the notifier, skipping
        /// 404 responses; a null logger makes Notify do nothing.
        /// </summary>
        class CommonLoggerNotifier : IErrorNotifier
        {
            private readonly ILogger commonLogger;
            public string Name { get; }

            public void Notify(Error error)
            {
                if(error.StatusCode == 404)
                {
                    return;
                }
                commonLogger?.LogError(new EventId(0, Name), error.Exception, "message:{Message}, {HostName},{Source}",error.Message,error.HostName,error.Source);
            }

            public CommonLoggerNotifier(string name, ILogger commonLogger)
            {
                Name = name;
                this.commonLogger = commonLogger;
            }
        }
    }
}
