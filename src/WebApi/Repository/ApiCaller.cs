using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using net.syreRa.Helper;
using net.syreRa.Models.json;
using net.syreRa.WebApi.Configurations;

namespace net.syreRa.WebApi.Repository
{
    /// <summary>
    /// 服务调用器，由 <see cref="ApiCallerFactory"/> 创建
    /// </summary>
    public class ApiCaller
    {
        private readonly HttpClient client;
        private readonly ApiCallerSettings.MicroService service;
        private readonly Func<string>? getSysToken;
        private readonly ILogger logger;

        public ApiCaller(HttpClient client, ApiCallerSettings.MicroService service, Func<string>? getSysToken, ILogger logger)
        {
            this.client = client;
            this.service = service;
            this.getSysToken = getSysToken;
            this.logger = logger;
        }

        /// <summary>
        /// 服务地址的主机名为 CURRENT 时，指向当前运行的主机
        /// </summary>
        public void FixEndpoint(Uri current)
        {
            if (current != null && service.Endpoint.Host.Equals(ApiCallerFactory.CurrentServiceName, StringComparison.OrdinalIgnoreCase))
            {
                service.Endpoint = current;
            }
        }

        /// <summary>
        /// 以JSON POST数据，并读取 <see cref="ResponseData{T}"/> 结果
        /// </summary>
        /// <param name="path">接口路径</param>
        /// <param name="query">查询参数</param>
        /// <param name="body">数据</param>
        /// <param name="headers">请求头</param>
        /// <param name="version">接口版本，为空时使用服务的版本</param>
        public async Task<ResponseData<T>> PostResultAsync<T>(string path, IDictionary<string, string>? query, object? body, IDictionary<string, string>? headers, string version)
        {
            var uri = new Uri(ApiCallerFactory.ResolveRequestUri(service.Endpoint.ToString(), path, string.IsNullOrWhiteSpace(version) ? service.Version : version));
            if (query != null) uri = uri.AddQuery(query);
            using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = JsonContent.Create(body) };
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (getSysToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", getSysToken());
            }
            try
            {
                using var response = await client.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("POST {Uri} 失败：{StatusCode}", uri, response.StatusCode);
                    return ResponseData<T>.Error($"{(int)response.StatusCode} {response.ReasonPhrase}", (int)response.StatusCode);
                }
                return await response.Content.ReadFromJsonAsync<ResponseData<T>>();
            }
            catch (Exception e)
            {
                logger.LogError(e, "POST {Uri} 失败", uri);
                return ResponseData<T>.Error(e.Message);
            }
        }
    }
}
