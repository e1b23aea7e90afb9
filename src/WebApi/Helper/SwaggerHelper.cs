/*
 * Registers API versioning and Swagger document generation, then serves the Swagger JSON and UI
 * for each registered API version. SetupApiVersioning should run before SetupSwagger, because
 * SetupSwagger looks up the version description provider when it is called and falls back to a
 * single document named by Version when it finds none. SetupSwagger stores the title and version
 * and sets a static flag; UseCustomSwaggerUI reads both and does nothing unless the flag is set.
 * In production, Swagger is skipped unless forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Asp.Versioning;
using Asp.Versioning.ApiExplorer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace net.syreRa.WebApi.Helper
{
    public static class SwaggerHelper
    {
        /// <summary>
        /// Static state written by SetupSwagger and read by UseCustomSwaggerUI, so it holds only
        /// the values from the last SetupSwagger call.
        /// </summary>
        private static string ApiTitle { get; set; }
        private static string Version { get; set; }

        private static bool IsSetupSwagger { get; set; }

        /// <summary>
        /// 配置接口版本，默认版本1.0，分组名称如 v1，并替换路由中的 {version:apiVersion}
        /// </summary>
        public static IServiceCollection SetupApiVersioning(this IServiceCollection services)
        {
            services.AddApiVersioning(options =>
            {
                options.DefaultApiVersion = new ApiVersion(1, 0);
                // Requests without a version are routed to 1.0.
                options.AssumeDefaultVersionWhenUnspecified = true;
            }).AddMvc().AddApiExplorer(options =>
            {
                options.GroupNameFormat = "'v'V";
                // Replaces the version route parameter with the concrete version so each group's
                // documented paths are literal URLs.
                options.SubstituteApiVersionInUrl = true;
            });
            return services;
        }

        public static IServiceCollection SetupSwagger(this IServiceCollection services, string ApiTitle, string Version, string xmlDocument, bool force = false)
        {
            SwaggerHelper.ApiTitle = ApiTitle;
            SwaggerHelper.Version = Version;
            // Title and version are stored before this check, but returning here leaves
            // IsSetupSwagger false, so the UI and JSON endpoints are also skipped.
            if (WebApplication.Environment.IsProduction() && !force)
            {
                return services;
            }
            // This builds a separate provider from the registrations made so far, which is why
            // versioning must already be registered for a per-version document to appear.
            IApiVersionDescriptionProvider provider = services.GetApiVersionDescriptionProvider();
            services.AddSwaggerGen(c =>
            {
                // Full type names keep two schemas with the same class name in different
                // namespaces from colliding.
                c.CustomSchemaIds(type => type.FullName);

                c.OrderActionsBy(orderBy => orderBy.GroupName);

                // When several actions share a route and method, only the first one is documented.
                c.ResolveConflictingActions(api => api.FirstOrDefault());

                //创建多版本支持
                if (provider == null)
                {
                    c.SwaggerDoc(Version, new OpenApiInfo
                    {
                        Title = $"{ApiTitle} 接口文档",
                        Version = Version
                    });
                }
                else
                {
                    foreach (var description in provider.ApiVersionDescriptions)
                    {
                        c.SwaggerDoc(description.GroupName, new OpenApiInfo
                        {
                            Title = $"{ApiTitle} 接口文档",
                            Version = description.ApiVersion.ToString()
                        });
                    }
                }
                //添加JWT凭据授权支持支持
                c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Description = "请输入JWT Token，“Bearer {TOKEN}”",
                    Name = "Authorization",
                    Type = SecuritySchemeType.Http,
                    In = ParameterLocation.Header,
                    Scheme = "bearer",
                    BearerFormat = "JWT"
                });

                // Applies the Bearer scheme to every operation, so the UI sends the entered token
                // with all requests.
                c.AddSecurityRequirement(doc =>
                {
                    var req = new OpenApiSecurityRequirement();
                    req.Add(new OpenApiSecuritySchemeReference("Bearer",doc), new List<string>());
                    return req;
                });
                //是否给action添加描述
                c.IncludeXmlComments(xmlDocument);
            });
            IsSetupSwagger = true;
            return services;
        }

        public static IApplicationBuilder UseCustomSwaggerUI(this IApplicationBuilder app)
        {
            if (!IsSetupSwagger)
            {
                return app;
            }
            app.UseSwagger();

            // Uses the application's own provider; its version groups must match those used when
            // the documents were registered, or the endpoints below point at documents that do not
            // exist.
            IApiVersionDescriptionProvider provider = app.GetApiVersionDescriptionProvider();
            return app.UseSwaggerUI(c =>
            {
                if (provider == null)
                {
                    // The path segment must equal the document name given to SwaggerDoc in
                    // SetupSwagger, here the stored Version.
                    c.SwaggerEndpoint($"/swagger/{Version}/swagger.json", $"{ApiTitle} API {Version}");
                }
                else
                {
                    foreach (var description in provider.ApiVersionDescriptions)
                    {
                        c.SwaggerEndpoint($"/swagger/{description.GroupName}/swagger.json", $"{ApiTitle} API {description.ApiVersion}");
                    }
                }
            });
        }

        internal static IApiVersionDescriptionProvider GetApiVersionDescriptionProvider(this IApplicationBuilder app)
        {
            return app.ApplicationServices.GetService<IApiVersionDescriptionProvider>();
        }

        internal static IApiVersionDescriptionProvider GetApiVersionDescriptionProvider(this IServiceCollection services)
        {
            // Each call builds a new service provider from the collection as it currently stands.
            return services.BuildServiceProvider().GetService<IApiVersionDescriptionProvider>();
        }
    }
}
