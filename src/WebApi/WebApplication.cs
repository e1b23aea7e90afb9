/*
 * Starts an ASP.NET Core host in one blocking call. Start builds configuration, registers services
 * through Configure, assembles the middleware pipeline and then blocks in Run. Optional delegates
 * let callers hook in at fixed points: Kestrel and start options before configuration, services
 * inside Configure, static files before routing, and the built app last. The static Environment is
 * set at the top of Start and read by Configure and SetupDatabase. SetupHealthCheck sets the
 * shared HasHealthCheck flag, which Start reads after Configure returns, so it must run during
 * service setup for the /healthz endpoints to be mapped.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using net.syreRa.Configurations;
using net.syreRa.Helper;
using net.syreRa.Models;
using net.syreRa.WebApi.Configurations;
using net.syreRa.WebApi.FrameworkExtensions;
using net.syreRa.WebApi.Helper;
using net.syreRa.WebApi.Repository;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;

namespace net.syreRa.WebApi
{
    /// <summary>
    /// This class shares its name with the framework's WebApplication, so the framework type is
    /// always written fully qualified here.
    /// </summary>
    public static class WebApplication
    {
        /// <summary>
        /// Blocks until the host shuts down, because app.Run does not return earlier.
        /// </summary>
        public static void Start(string[] args, Action<StartOptions>? setupStartOptions = null,
            Action<IServiceCollection, IConfigurationRoot, IWebHostEnvironment>? setupService = null,
            Action<Microsoft.AspNetCore.Builder.WebApplication>? setupApp = null,
            Action<KestrelServerOptions>? kestrelServerAction = null,
            Action<Microsoft.AspNetCore.Builder.WebApplication, IWebHostEnvironment>? setupStaticFiles = null)
        {
            // One stopwatch stamps every console status line, so the printed times are elapsed
            // since Start began, not clock times.
            var timer = Stopwatch.StartNew();
            Console.Write("[");
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write($"{timer.Elapsed}");
            Console.ResetColor();
            Console.Write("] ");
            Console.BackgroundColor = ConsoleColor.DarkYellow;
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("启动中...");
            Console.ResetColor();
            var startOptions = new StartOptions();
            var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(args);
            // This is stored before Configure runs, because Configure passes it to the service
            // delegate and SetupDatabase reads it.
            Environment = builder.Environment;
            Console.WriteLine("ROOT:" + Environment.ContentRootPath);
            Console.WriteLine("ENV:" + Environment.EnvironmentName);
            if (kestrelServerAction is not null) builder.WebHost.UseKestrel(kestrelServerAction);
            // Start options must be filled before Configure, which reads the auto-registration,
            // compression and compression level settings from them.
            if (setupStartOptions is not null) setupStartOptions(startOptions);
            // Re-adds both JSON files (optional and reloaded on change) and environment variables.
            // Later sources override earlier ones, so the environment-specific file beats
            // appsettings.json and environment variables beat both.
            var configuration = builder.Configuration.AddInMemoryCollection()
                .SetBasePath(Environment.ContentRootPath)
                .AddJsonFile("appsettings.json", true, true)
                .AddJsonFile($"appsettings.{Environment.EnvironmentName}.json", true, true)
                .AddEnvironmentVariables()
                .Build() ?? builder.Configuration;
            // Services must be registered before builder.Build, after which the service collection
            // is read-only.
            Configure(builder.Services, configuration, startOptions, setupService);
            var app = builder.Build();
            // These callbacks fire once the server is listening and again after it has fully
            // stopped.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                Console.Write("[");
                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.Write($"{timer.Elapsed}");
                Console.ResetColor();
                Console.Write("] ");
                Console.BackgroundColor = ConsoleColor.DarkGreen;
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("启动完成。");
                Console.ResetColor();
            });
            app.Lifetime.ApplicationStopped.Register(() =>
            {
                Console.Write("[");
                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.Write($"{timer.Elapsed}");
                Console.ResetColor();
                Console.Write("] ");
                Console.BackgroundColor = ConsoleColor.DarkRed;
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("停止完成。");
                Console.ResetColor();
            });
            // This comes first so that later middleware sees the client address, host and scheme
            // from the X-Forwarded-* headers. By default only headers sent from loopback proxies
            // are honoured.
            app.UseForwardedHeaders(new ForwardedHeadersOptions
            {
                ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost |
                                   ForwardedHeaders.XForwardedProto
            });
            // This mirrors the registration in Configure, since both check
            // EnableResponseCompression.
            if (startOptions.EnableResponseCompression) app.UseResponseCompression();
            // Whatever this delegate adds sits before session and routing in the pipeline.
            if (setupStaticFiles is not null) setupStaticFiles(app, Environment);
            // Session data lives in the distributed memory cache registered in Configure, so it is
            // held in process memory.
            app.UseSession();
            // Routing comes before CORS, authentication and authorization so those steps can see
            // the matched endpoint. CORS here allows any origin, header and method.
            app.UseRouting().UseCors(builder =>
                {
                    builder.WithOrigins("*").AllowAnyHeader().AllowAnyMethod();
                }).UseAuthentication().UseAuthorization().UseCustomSwaggerUI()
                .UseCustomElmah().SetupRobots();
            app.MapControllers();
            // This is true only if SetupHealthCheck ran. Each endpoint runs only the checks
            // carrying its tag: Redis (ready and alive) appears on both, while Ready appears only
            // on /healthz/ready.
            if (HasHealthCheck)
            {
                app.MapHealthChecks("/healthz/alive", new HealthCheckOptions
                    { Predicate = healthCheck => healthCheck.Tags.Contains("alive") });
                app.MapHealthChecks("/healthz/ready", new HealthCheckOptions
                    { Predicate = healthCheck => healthCheck.Tags.Contains("ready") });
            }
            // This runs after every mapping above, just before Run.
            if (setupApp is not null) setupApp(app);
            Console.Write("[");
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write($"{timer.Elapsed}");
            Console.ResetColor();
            Console.Write("] ");
            Console.BackgroundColor = ConsoleColor.DarkCyan;
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("设置完成。");
            Console.ResetColor();
            // timer.Stop is reached only after the host has stopped.
            app.Run();
            timer.Stop();
        }

        /// <summary>
        /// The caller's delegate runs after controllers and API versioning are added, but before
        /// settings, compression, session, JWT and auto-registration. Start ignores the returned
        /// collection.
        /// </summary>
        private static IServiceCollection Configure(IServiceCollection services, IConfigurationRoot configuration,
            StartOptions startOptions,
            Action<IServiceCollection, IConfigurationRoot, IWebHostEnvironment>? configureServiceAction = null)
        {
            services.AddHttpContextAccessor();
            services.SetupApiVersioning();
            services.AddControllers();
            services.AddEndpointsApiExplorer();
            if (configureServiceAction is not null) configureServiceAction(services, configuration, Environment);
            // Redis settings are bound from the AppSettings section.
            services.Configure<global::syreRa.Redis.Extension.RedisSettings>(configuration.GetSection("AppSettings"));
            services.SetupConfigurations(configuration)
                .Configure<JwtSettings>()
                .Configure<ApiCallerSettings>();
            services.AddHttpClient();
            if (startOptions.EnableResponseCompression)
            {
                services.AddResponseCompression(options =>
                {
                    options.Providers.Add<BrotliCompressionProvider>();
                    options.Providers.Add<GzipCompressionProvider>();
                    // Concat keeps the default compressible MIME types and adds application/json.
                    options.MimeTypes =
                        ResponseCompressionDefaults.MimeTypes.Concat(new[] { "application/json" });
                });
                // This level applies only to the gzip provider; Brotli keeps its own options.
                services.Configure<GzipCompressionProviderOptions>(options =>
                {
                    options.Level = startOptions.CompressionLevel;
                });
            }

            services.AddDistributedMemoryCache();
            // Sessions expire after seven idle days, and the HttpOnly cookie cannot be read by
            // page scripts.
            services.AddSession(options =>
            {
                options.IdleTimeout = TimeSpan.FromDays(7);
                options.Cookie.HttpOnly = true;
            });
            services.SetupMvc();
            services.AddSingleton<global::syreRa.Redis.Extension.RedisClient>().SetupJwt(configuration);
            // Passes the de-duplicated assembly list from StartOptions. The entry assembly and
            // this library are always included.
            if (startOptions.AutoRegisterServices)
            {
                services.BeginRegisterServices(startOptions.GetAssemblies())
                    .RegisterAsSingleton<IAutoRegisterSingleton>()
                    .RegisterAsScoped<IAutoRegisterRepository>();
            }

            return services;
        }

        /// <summary>
        /// 配置健康检查
        /// </summary>
        public static IServiceCollection SetupHealthCheck(this IServiceCollection services,
            Action<IHealthChecksBuilder> builder)
        {
            // Registers RedisHealthCheck and always adds the Ready check tagged ready, then lets
            // the caller add more, such as AddRedisCheck. It sets the flag Start reads when
            // mapping /healthz, so it must run before that point.
            var healthChecksBuilder = services.AddSingleton<RedisHealthCheck>().AddHealthChecks()
                .AddCheck<ReadyHealthCheck>("Ready", null, new[] { "ready" });
            builder(healthChecksBuilder);
            HasHealthCheck = true;
            return services;
        }

        /// <summary>
        /// 添加Redis检测
        /// </summary>
        public static IHealthChecksBuilder AddRedisCheck(this IHealthChecksBuilder builder)
        {
            // Tagged both ready and alive, so it runs on both health endpoints.
            return builder.AddCheck<RedisHealthCheck>("Redis", null, new[] { "ready", "alive" });
        }

        /// <summary>
        /// 配置事件记录、发送
        /// </summary>
        public static IServiceCollection SetupEvents(this IServiceCollection services, Action? setupAction = null)
        {
            services.AddSingleton<EventService>();
            // The action is invoked immediately with no arguments, not deferred.
            if (setupAction != null)
                setupAction();
            return services;
        }

        [Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
        public static IServiceCollection SetupAutoMapper<TMapProfile>(this IServiceCollection services)
            where TMapProfile : AutoMapProfile
        {
            return services.AddAutoMapper(typeof(TMapProfile));
        }

        public static IServiceCollection SetupDatabase<TContext>(this IServiceCollection services,
            IConfiguration Configuration,
            string ConfigSectionName, string ConfigKey) where TContext : DbContext
        {
            // The connection string is read from ConfigSectionName:ConfigKey. AutoDetect uses it
            // to connect and query the server version when the options are built.
            return services.AddDbContextPool<TContext>(
                o => o
                    .UseMySql(Configuration.GetSection(ConfigSectionName)[ConfigKey],
                        ServerVersion.AutoDetect(
                            Configuration.GetSection(ConfigSectionName)[ConfigKey]), mySqlOptions =>
                        {
                            mySqlOptions.EnableStringComparisonTranslations(true);
                            mySqlOptions.EnableIndexOptimizedBooleanColumns(true);
                        }).EnableSensitiveDataLogging(Environment?.IsProduction() == false).EnableDetailedErrors(true));
        }

        public static IServiceCollection SetupRedis<TSettings>(this IServiceCollection services,
            IConfigurationRoot configuration,
            string settingKey) where TSettings : global::syreRa.Redis.Extension.RedisSettings
        {
            services.Configure<TSettings>(configuration.GetSection(settingKey));
            services.AddSingleton<global::syreRa.Redis.Extension.RedisClient>();
            return services;
        }

        /// <summary>
        /// 自动配置robots.txt
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static IApplicationBuilder SetupRobots(this IApplicationBuilder app)
        {
            // Maps /robots.txt to a text that disallows every path for every crawler. Called from
            // Start, this endpoint is added after routing, authorization, Swagger and the error
            // middleware.
            app.UseEndpoints(configure => configure.MapGet("/robots.txt", async context =>
            {
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync("User-agent: *\nDisallow: /");
            }));
            return app;
        }
        /// <summary>
        /// Null until Start runs, then set once from the builder.
        /// </summary>
        public static IWebHostEnvironment? Environment { get; private set; }

        private static bool HasHealthCheck = false;

        public sealed class StartOptions
        {
            /// <summary>
            /// Duplicates are allowed here because GetAssemblies removes them. For example, if the
            /// entry assembly is this library, the list has one entry after Distinct.
            /// </summary>
            private readonly List<Assembly> assemblies = [Assembly.GetEntryAssembly(), typeof(WebApplication).Assembly];
            public bool AutoRegisterServices { get; set; } = true;
            public bool EnableResponseCompression { get; set; } = true;
            /// <summary>
            /// This only feeds the gzip provider's level in Configure.
            /// </summary>
            public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Fastest;

            internal Assembly[] GetAssemblies()
            {
                return assemblies.Distinct().ToArray();
            }

            public StartOptions AddAssembly<T>()
            {
                assemblies.Add(typeof(T).Assembly);
                return this;
            }

            /// <summary>
            /// Each type adds its own assembly, so two types from one assembly add it twice, and
            /// GetAssemblies collapses the repeat.
            /// </summary>
            public StartOptions AddAssembly(params Type[] types)
            {
                assemblies.AddRange(types.Select(t => t.Assembly));
                return this;
            }
        }
    }
}
