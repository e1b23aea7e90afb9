/*
 * 替身（stand-in）：IPTools.Core 包无法获取，这里只写出 IpAddressHelper 调用到的成员。
 * 数据文件是纯文本，每行一个地址段：起始IP|结束IP|国家|省份|城市|运营商，查询时找出包含该地址的那一段；
 * 只有 IPv4 地址段，原生 IPv6 地址查不到。
 */
using System.Net;

namespace IPTools.Core
{
    /// <summary>IP 地理信息</summary>
    public class IpInfo
    {
        public string Country { get; set; } = "";
        public string Province { get; set; } = "";
        public string City { get; set; } = "";
        public string NetworkOperator { get; set; } = "";
    }

    /// <summary>数据文件设置</summary>
    public static class IpToolSettings
    {
        public static string ChinaDbPath { get; set; } = "";
        public static string InternationalDbPath { get; set; } = "";
        public static bool LoadInternationalDbToMemory { get; set; }
    }

    /// <summary>读取一个数据文件的查询器</summary>
    public class IpSearcher(string path, bool loadToMemory)
    {
        private readonly string[]? lines = loadToMemory ? File.ReadAllLines(path) : null;

        public IpInfo? Search(string ip)
        {
            var value = ToNumber(ip);
            foreach (var line in lines ?? File.ReadLines(path))
            {
                var parts = line.Split('|');
                if (parts.Length < 6 || value < ToNumber(parts[0]) || value > ToNumber(parts[1])) continue;
                return new IpInfo { Country = parts[2], Province = parts[3], City = parts[4], NetworkOperator = parts[5] };
            }
            return null;
        }

        public IpInfo? SearchWithI18N(string ip, string lang) => Search(ip);

        private static long ToNumber(string ip)
            => IPAddress.TryParse(ip.Trim(), out var address) && (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || address.IsIPv4MappedToIPv6)
                ? address.MapToIPv4().GetAddressBytes().Aggregate(0L, (n, b) => (n << 8) | b)
                : -1;
    }

    /// <summary>IP 查询入口</summary>
    public static class IpTool
    {
        private static IpSearcher? international;
        private static string internationalPath = "";

        /// <summary>国际数据文件的查询器，没有设置国际数据文件时为 null</summary>
        public static IpSearcher? IpAllSearcher
        {
            get
            {
                if (string.IsNullOrWhiteSpace(IpToolSettings.InternationalDbPath)) return null;
                if (international == null || internationalPath != IpToolSettings.InternationalDbPath)
                {
                    internationalPath = IpToolSettings.InternationalDbPath;
                    international = new IpSearcher(internationalPath, IpToolSettings.LoadInternationalDbToMemory);
                }
                return international;
            }
        }

        public static IpInfo? Search(string ip) => new IpSearcher(IpToolSettings.ChinaDbPath, false).Search(ip);
    }
}
