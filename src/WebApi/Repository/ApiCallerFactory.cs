/*
 * Builds and caches ApiCaller instances so code can call this host or configured remote services,
 * with a generated system JWT where a secret is available. Callers live in one concurrent
 * dictionary keyed by an MD5 of a target string: the constant name for this host, endpoint plus
 * version for configured services, and the endpoint text for ad-hoc URIs. This host's own http
 * address is read from the server's address feature at construction and retried in the background
 * until one appears. Configured endpoints whose host is the CURRENT placeholder are rewritten to
 * that address, and static helpers build request URLs and HMAC-SHA256 tokens.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Hosting.Server.Features;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
namespace net.syreRa.WebApi.Repository
{
    public class ApiCallerFactory : IAutoRegisterSingleton, Repository.IRepository
    {
        private readonly IHttpClientFactory clientFactory;
        private readonly IServer server;
        private readonly net.syreRa.Configurations.JwtSettings jwtSettings;
        private readonly net.syreRa.WebApi.Configurations.ApiCallerSettings apiCallerSettings;
        private readonly Microsoft.Extensions.Logging.ILogger logger;
        /// <summary>
        /// Serves both as the lookup name for this host's own caller and as the placeholder host
        /// that FixEndpoint replaces with the discovered local address.
        /// </summary>
        public const string CurrentServiceName = "CURRENT";
        /// <summary>
        /// 不可变客户端列表
        /// </summary>
        private readonly ConcurrentDictionary<string, ApiCaller> CallerList = new ConcurrentDictionary<string, ApiCaller>();
        public ApiCallerFactory(IHttpClientFactory clientFactory, IServer server, IOptions<net.syreRa.WebApi.Configurations.ApiCallerSettings> apiCallerSettings, IOptions<net.syreRa.Configurations.JwtSettings> settings, Microsoft.Extensions.Logging.ILogger<ApiCallerFactory> logger)
        {
            this.clientFactory = clientFactory;
            this.server = server;
            this.jwtSettings = settings.Value;
            this.apiCallerSettings = apiCallerSettings.Value;
            this.logger = logger;
            // Runs discovery at construction; if the server has not yet published an http address,
            // this schedules a background retry instead of blocking.
            this.GetLocalService(server);
        }
        /// <summary>
        /// Set only by GetLocalService and null until an http address is found; FixEndpoint leaves
        /// endpoints unchanged while it is null.
        /// </summary>
        private Uri CurrentUrl;
        void GetLocalService(IServer server)
        {
            // Takes the first http address and ignores https ones; the result is null when the
            // feature is absent or no http address is listed.
            var localUri = server.Features.Get<IServerAddressesFeature>()?.Addresses.Select(address => new Uri(address)).FirstOrDefault(uri => uri.Scheme == "http");
            if (localUri == null)
            {
                // Fire-and-forget retry: each attempt that still finds no address schedules
                // another one a second later, so polling continues until an address appears.
                _ = Task.Run(async () =>
                {
                    Console.WriteLine("一秒钟以后重试");
                    await Task.Delay(1000);
                    GetLocalService(server);
                    Console.WriteLine($"重试完成 {CurrentUrl}");
                });
                return;
            }
            if (localUri.Host == "[::]")
            {
                localUri = new Uri(localUri.ToString().Replace("[::]", "localhost"));
            }
            var key = net.syreRa.Helper.Md5Helper.MD5Encrypt(CurrentServiceName);
            CurrentUrl = localUri;
            // Overwrites any earlier entry, so a later discovery replaces the current caller; its
            // tokens are signed with the global JWT secret.
            CallerList[key] = new ApiCaller(clientFactory.CreateClient(), new net.syreRa.WebApi.Configurations.ApiCallerSettings.MicroService
            {
                Endpoint = localUri,
                Version = "v1",
                Name = CurrentServiceName,
                TokenSecret = jwtSettings.TokenSecret
            }, () => GenerateSysToken(jwtSettings.TokenSecret), this.logger);
        }
        public ApiCaller GetCurrentService()
        {
            return GetService(CurrentServiceName);
        }
        /// <summary>
        /// 获取token签发服务
        /// </summary>
        /// <returns></returns>
        public ApiCaller GetTokenService()
        {
            // Falls back to this host when no token service name is configured.
            if (!string.IsNullOrWhiteSpace(jwtSettings.TokenService))
            {
                return GetService(jwtSettings.TokenService);
            }
            return GetService(CurrentServiceName);
        }
        /// <summary>
        /// 获取服务
        /// </summary>
        /// <param name="name">服务名称</param>
        /// <returns>服务调用器</returns>
        /// <exception cref="Exception"></exception>
        public ApiCaller GetService(string name)
        {
            if (name == CurrentServiceName)
            {
                if (!CallerList.ContainsKey(net.syreRa.Helper.Md5Helper.MD5Encrypt(name)))
                {
                    // Discovery may only schedule a retry, in which case the lookup below still
                    // misses and throws.
                    GetLocalService(this.server);
                }
                return CallerList.TryGetValue(net.syreRa.Helper.Md5Helper.MD5Encrypt(name), out var current) ? current
                    : throw new InvalidOperationException("当前服务尚未发布 http 地址，请稍后重试");
            }

            var settings = apiCallerSettings.Services.FirstOrDefault(s => s.Name == name) ?? throw new Exception($"未找到指定的服务：{name}");
            // Two configured names with the same endpoint and version share one cached caller.
            var clientKey = net.syreRa.Helper.Md5Helper.MD5Encrypt(settings.Endpoint + "-" + settings.Version);

            if (CallerList.TryGetValue(clientKey, out var caller))
            {
                // 需要更新endpoint到localhost
                caller.FixEndpoint(this.CurrentUrl);
                return caller;
            }

            // The per-service secret is used first, and the global JWT secret only when the
            // service sets none.
            CallerList[clientKey] = caller = new ApiCaller(clientFactory.CreateClient(), FixEndpoint(settings), () => GenerateSysToken(settings.TokenSecret ?? jwtSettings.TokenSecret), this.logger);
            return caller;
        }
        private net.syreRa.WebApi.Configurations.ApiCallerSettings.MicroService FixEndpoint(net.syreRa.WebApi.Configurations.ApiCallerSettings.MicroService settings)
        {
            // Case-insensitive, so a host of current also matches; the settings object from
            // apiCallerSettings.Services is changed in place, so the rewrite persists for later
            // lookups.
            if (settings.Endpoint.Host.Equals(CurrentServiceName, StringComparison.OrdinalIgnoreCase))
            {
                if (this.CurrentUrl != null)
                {
                    settings.Endpoint = this.CurrentUrl;
                }
            }
            return settings;
        }
        public ApiCaller GetService(Uri endpoint, string? tokenSecret = null)
        {
            // Uri equality against configured endpoints; a match goes through the named lookup so
            // it shares that caller and its secret.
            var settings = this.apiCallerSettings.Services.FirstOrDefault(s => s.Endpoint == endpoint);
            if (settings != null)
            {
                return GetService(settings.Name);
            }

            // Keyed by endpoint text alone, so the tokenSecret from the first call for an endpoint
            // sticks, and later calls with another secret get the cached caller.
            var clientKey = net.syreRa.Helper.Md5Helper.MD5Encrypt(endpoint.ToString());
            if (CallerList.TryGetValue(clientKey, out var caller))
            {
                return caller;
            }
            // A null or blank secret passes no token factory, so this caller is built without
            // generated tokens.
            return CallerList[clientKey] = new ApiCaller(clientFactory.CreateClient(), new net.syreRa.WebApi.Configurations.ApiCallerSettings.MicroService
            {
                Endpoint = endpoint,
                Version = "v1",
            }, string.IsNullOrWhiteSpace(tokenSecret) ? null : (() => GenerateSysToken(tokenSecret)), this.logger);
        }
        public static string ResolveRequestUri(string baseUrl, string path, string version = "v1")
        {
            // 确保baseUrl带协议且末尾无尾随/
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.TrimEnd('/');
            }
            if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = "https://" + baseUrl;
            }
            if (path.StartsWith("/"))
            {
                path = path.TrimStart('/');
            }

            return $"{baseUrl}/api/{version}/{path}";
        }
        /// <summary>
        /// expires is in seconds, so a system token lasts 30 seconds from now in UTC by default.
        /// </summary>
        public static string GenerateSysToken(string sysTokenSecret, int expires = 30)
        {
            var jwtHandler = new JwtSecurityTokenHandler();
            // The secret string is turned into key bytes with ASCII encoding.
            byte[] secret = System.Text.Encoding.ASCII.GetBytes(sysTokenSecret);

            var descriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.Name, net.syreRa.Models.CommonConsts.SystemUserId),
                    new Claim("userId", "0"),
                    new Claim(ClaimTypes.Role, "System")
                }),
                Expires = DateTime.UtcNow.AddSeconds(expires),
                SigningCredentials = new SigningCredentials(
                    new SymmetricSecurityKey(secret), SecurityAlgorithms.HmacSha256Signature)
            };

            var securityToken = jwtHandler.CreateToken(descriptor);
            return jwtHandler.WriteToken(securityToken);
        }
        /// <summary>
        /// Default expiry is 30 * 60 = 1800 seconds, that is thirty minutes.
        /// </summary>
        public static string GenerateToken(IEnumerable<Claim> claims, string tokenSecret, int expires = 30 * 60)
        {
            // Null or empty claims throw ArgumentNullException; the sequence is enumerated again
            // below, so a lazy one is evaluated twice.
            if (claims == null || !claims.Any())
            {
                throw new ArgumentNullException(nameof(claims));
            }
            var jwtHandler = new JwtSecurityTokenHandler();
            byte[] secret = System.Text.Encoding.ASCII.GetBytes(tokenSecret);

            var descriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                SigningCredentials = new SigningCredentials(
                    new SymmetricSecurityKey(secret), SecurityAlgorithms.HmacSha256Signature),
                Expires = DateTime.UtcNow.AddSeconds(expires)
            };

            var securityToken = jwtHandler.CreateToken(descriptor);
            return jwtHandler.WriteToken(securityToken);
        }
    }
}
