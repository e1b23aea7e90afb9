/*
 * Turns an IP address into "Country-Province-City-Operator" text with the IPTools library and sets
 * that library's database paths. Addresses are normalized before lookup, and any failure gives an
 * empty string instead of an exception.
 */
using IPTools.Core;
using System;
using System.Runtime.CompilerServices;

namespace net.syreRa.Helper
{
    public static class IpAddressHelper
    {
        /// <summary>
        /// 获取IP的地理信息
        /// </summary>
        /// <param name="iPAddress">ip</param>
        /// <returns>地理信息</returns>
        public static string GetRegionByIpAddress(this System.Net.IPAddress? iPAddress)
        {
            if (iPAddress == null)
                return string.Empty;
            // An IPv4-mapped IPv6 address is reduced to its IPv4 form first, so it is looked up as
            // IPv4.
            if (iPAddress.IsIPv4MappedToIPv6)
            {
                return GetRegionByIpAddressString(iPAddress.MapToIPv4().ToString());
            }
            else
                return GetRegionByIpAddressString($"{iPAddress}");
        }

        /// <summary>
        /// 获取IP地址地理位置
        /// </summary>
        /// <param name="ipstring">IP地，如果不合法或错误，将返回空字符串</param>
        /// <returns>地理信息</returns>
        public static string GetRegionByIpAddress(string ipstring)
        {
            // Null becomes empty before parsing, so null and invalid input both return an empty
            // string.
            if (!System.Net.IPAddress.TryParse(ipstring??string.Empty, out var ip))
                return string.Empty;
            return GetRegionByIpAddress(ip);
        }

        /// <summary>
        /// 获取IP地址地理位置
        /// </summary>
        /// <param name="ipstring">IP地，如果不合法、错误或未适配，将返回空字符串</param>
        /// <returns>地理信息</returns>
        private static string GetRegionByIpAddressString(string ipstring)
        {
            try
            {
                var ipInfo = IpTool.Search(ipstring);
                if (ipInfo == null) return string.Empty;
                // When the first lookup gives a country other than the Chinese name for China and
                // an international searcher exists, its internationalized result replaces the
                // first and is printed to the console as JSON.
                if (ipInfo.Country != "中国" && IpTool.IpAllSearcher != null)
                {
                    ipInfo = IpTool.IpAllSearcher.SearchWithI18N(ipstring, "");
                    System.Console.WriteLine(JsonHelper.ToJson(ipInfo, true));
                }
                return $"{ipInfo.Country}-{ipInfo.Province}-{ipInfo.City}-{ipInfo.NetworkOperator}";
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// IP地址检索服务启动
        /// </summary>
        /// <param name="services"></param>
        /// <param name="ChinaDbPath">国内IP数据文件路径</param>
        /// <param name="InternationalDbPath">国际IP数据文件路径</param>
        /// <param name="useMemoryCache">缓存整个数据文件到内存，无特殊情况建议启用</param>
        public static void SetupIpTools(this Microsoft.Extensions.DependencyInjection.IServiceCollection services, string ChinaDbPath, string InternationalDbPath = null, bool? useMemoryCache = true)
        {
            // Sets static library settings; a null useMemoryCache turns memory loading off, and
            // blank paths keep the current setting.
            IpToolSettings.LoadInternationalDbToMemory = useMemoryCache ?? false;
            if (!string.IsNullOrWhiteSpace(ChinaDbPath))
                IpToolSettings.ChinaDbPath = ChinaDbPath;
            if (!string.IsNullOrWhiteSpace(InternationalDbPath))
                IpToolSettings.InternationalDbPath = InternationalDbPath;
        }
    }
}
