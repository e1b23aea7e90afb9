/*
 * Binds configuration sections to typed settings objects and reads single values by dotted path.
 * SetupConfigurations only pairs the service collection with the configuration so
 * Configure<Settings> calls can be chained on that tuple. Each such call registers options from
 * the section named by the type's AutoLoadConfigurations attribute, or by the type name when it
 * has none.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using net.syreRa.Helper;
using net.syreRa.WebApi.Configurations;
using System.Reflection;

namespace net.syreRa.WebApi.Helper
{
    /// <summary>
    /// Configuration助手
    /// </summary>
    public static class ConfigurationHelper
    {
        /// <summary>
        /// 获取强类型的Settings对象
        /// </summary>
        /// <typeparam name="TSettings"></typeparam>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static TSettings GetSettings<TSettings>(this IConfiguration configuration, string key)
        {
            // Get yields null when the section holds no values; the ! only silences the compiler,
            // so callers can still receive null.
            return configuration.GetSection(key).Get<TSettings>()!;
        }
        public static TSettings GetSettings<TSettings>(this Microsoft.AspNetCore.Builder.WebApplication app, string key)
        {
            return app.Configuration.GetSettings<TSettings>(key);
        }
        /// <summary>
        /// Recurses one segment at a time: "Jwt.Token.Secret" descends into section Jwt, then
        /// Token, then reads Secret with GetValue.
        /// </summary>
        public static T GetValueByPath<T>(this IConfiguration configuration, string path)
        {
            if (path.Contains('.') is false)
            {
                return configuration.GetValue<T>(path)!;
            }
            var keys = path.Split(".");
            // The first key becomes the section, and the remaining segments, passed through
            // JoinBy('.'), become the path for the next step.
            return configuration.GetSection(keys[0]).GetValueByPath<T>(keys.Skip(1).JoinBy('.'));
        }


        public static (IServiceCollection, IConfiguration) SetupConfigurations(
            this IServiceCollection services
            , IConfiguration configuration
            )
        {
            return (services, configuration);
        }
        public static (IServiceCollection, IConfiguration) Configure<Settings>(
            this (IServiceCollection, IConfiguration) inc
            )
            where Settings : class, IAutoLoadConfigurations
        {
            var confType = typeof(Settings);
            var autoAttr = confType.GetCustomAttribute<AutoLoadConfigurationsAttribute>();
            // Without the attribute, a class named SmtpSettings binds the section "SmtpSettings".
            inc.Item1.Configure<Settings>(inc.Item2.GetSection(autoAttr?.SectionName ?? confType.Name));
            return inc;
        }
    }
}
