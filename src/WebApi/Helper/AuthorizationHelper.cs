/*
 * Registers JWT bearer authentication, two named authorization policies and their handlers, and
 * reads values from the signed-in user's claims. SetupJwt reads JwtSettings once at registration
 * and builds a symmetric signing key from the ASCII bytes of its secret. Issuer and audience are
 * not validated, so a token is accepted on its signature and the library's remaining default
 * checks. Each policy name maps to one requirement object, which the registered handlers evaluate.
 * The claim helpers return null or a fallback value instead of throwing when a claim is missing or
 * malformed.
 */
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.IdentityModel.Tokens;
using net.syreRa.Configurations;
using net.syreRa.Models;
using net.syreRa.WebApi.FrameworkExtensions;
using net.syreRa.WebApi.Repository;

namespace net.syreRa.WebApi.Helper
{
    /// <summary>授权助手，用于获取授权用户的一些信息</summary>
    public static class AuthorizationHelper
    {
        /// <summary>
        /// 配置JWT认证（密钥为 JwtSettings.TokenSecret）、授权策略与授权处理程序
        /// <para>调用方没有先注册 <see cref="IUserPermissionCheck"/> 时，使用 <see cref="AuthorizationHandler.UserPermissionCheck"/></para>
        /// </summary>
        public static IServiceCollection SetupJwt(this IServiceCollection services, IConfiguration configuration)
        {
            // Get returns null for a section that does not exist, so a missing section only fails
            // later, when the bearer options read settings.TokenSecret.
            var settings = configuration.GetSettings<JwtSettings>(JwtSettings.CONFIGURATION_NAME);
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                // Only the signing key is set here; lifetime and signature checks keep their
                // TokenValidationParameters defaults.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(settings.TokenSecret)),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                };
            });
            services.AddAuthorization(options =>
            {
                // A policy passes only when some registered handler marks its requirement as
                // succeeded; the nested handler classes decide that.
                options.AddPolicy(CommonConsts.Policy.Backend, policy => policy.AddRequirements(new BackendUserHandler.BackendRequirement()));
                options.AddPolicy(CommonConsts.Policy.System, policy => policy.AddRequirements(new SystemUserHandler.SystemUserRequirement()));
            });
            // All three handlers are resolved as IAuthorizationHandler and each is offered every
            // requirement. This one is scoped, so it can depend on scoped services; the other two
            // are singletons.
            services.AddScoped<IAuthorizationHandler, AuthorizationHandler>();
            services.AddSingleton<IAuthorizationHandler, BackendUserHandler>();
            services.AddSingleton<IAuthorizationHandler, SystemUserHandler>();
            // Scoped to match AuthorizationHandler, which presumably consumes it within the same
            // request scope.
            services.TryAddScoped<IUserPermissionCheck, AuthorizationHandler.UserPermissionCheck>();
            return services;
        }

        /// <summary>获取授权用户的唯一标志</summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static string? GetSid(this ClaimsPrincipal user)
        {
            // Returns the first Sid claim's value, or null when the principal has none.
            return user.FindFirstValue(ClaimTypes.Sid);
        }
        /// <summary>检查授权数值信息</summary>
        /// <param name="user"></param>
        /// <param name="claimType"></param>
        /// <param name="dv"></param>
        /// <returns></returns>
        public static int GetIntValue(this ClaimsPrincipal user, string claimType, int dv)
        {
            // Example: a claim value of "12" returns 12; a missing claim, "  " or "abc" returns
            // dv.
            var val = user.FindFirstValue(claimType);
            if (string.IsNullOrWhiteSpace(val) is true) return dv;
            if (int.TryParse(val, out var v) is false) return dv;
            return v;
        }
    }
}
