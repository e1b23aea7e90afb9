/*
 * Client-address and IPv4 utilities. They resolve the client IP from proxy headers with a fallback
 * to the connection, test whether a string is an IPv4 address, and convert dotted IPv4 text to a
 * 32-bit number and back. Ip2Long relies on IsIpAddressV4 to turn IPv4-mapped IPv6 text into
 * dotted form before splitting on dots. IpAddressEquals compares the numeric forms.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace net.syreRa.WebApi.Helper;

public static class NetHelper
{
    public static IPAddress? GetIpAddress(this HttpRequest httpRequest)
    {
        return (httpRequest.Headers.TryGetValue("X-Real-IP", out var ipAdr) ?
            ipAdr.Select(x => IPAddress.TryParse(x, out var ip) ? ip : null)
            .FirstOrDefault() : null) ??
            (httpRequest.Headers.TryGetValue("X-Forwarded-For", out var xfor) ?
            xfor.SelectMany(x => x!.Split(',')).Select(x => IPAddress.TryParse(x.Trim(), out var ip) ? ip : null)
            .FirstOrDefault() : null) ??
            httpRequest.HttpContext.Connection.RemoteIpAddress;
    }

    public static IPAddress? GetIpAddress2(this HttpRequest httpRequest)
    {
        // Unlike GetIpAddress, this takes the first entry in each header that parses, skipping
        // unparsable ones, before moving to the next source.
        if (IPAddress.TryParse((httpRequest.Headers.TryGetValue("X-Real-IP", out var ipAdr) ?
            ipAdr.FirstOrDefault(x => IPAddress.TryParse(x, out var _))?.Trim() : "")!, out var address))
        {
            return address;
        }
        else if (IPAddress.TryParse((httpRequest.Headers.TryGetValue("X-Forwarded-For", out var xfor) ?
            xfor.SelectMany(x => x!.Split(',')).FirstOrDefault(x => IPAddress.TryParse(x.Trim(), out var _))?.Trim() :
            ""), out address))
        {
            return address;
        }
        else
        {
            return httpRequest.HttpContext.Connection.RemoteIpAddress;
        }
    }

    public static bool IsIpAddress(string? str, out IPAddress? address)
    {
        return IPAddress.TryParse(str, out address);
    }

    public static bool IsIpAddressV4(string str)
    {
        return IPAddress.TryParse(str.Trim(), out var address) && (address.AddressFamily == AddressFamily.InterNetwork || address.IsIPv4MappedToIPv6);
    }

    public static bool IsIpAddressV4(string str, out string ipAddress)
    {
        ipAddress = str;
        if (IPAddress.TryParse(str.Trim(), out var address) && (address.AddressFamily == AddressFamily.InterNetwork || address.IsIPv4MappedToIPv6))
        {
            ipAddress = address.IsIPv4MappedToIPv6 ? address.MapToIPv4().ToString() : address.ToString();
            return true;
        }
        
        return false;
    }

    private static readonly Regex regexIpV4 = new(@"^([12]{0,1}\d{1,2}.){3}[12]{0,1}\d{1,2}$", RegexOptions.Compiled);

    /// <summary>
    /// 判定两个IPv4的IP地址是否相同
    /// </summary>
    /// <param name="ip1">ip1</param>
    /// <param name="ip2">ip2</param>
    /// <returns>是否相同</returns>
    public static bool IpAddressEquals(string ip1, string ip2)
    {
        // Only ip1 is checked for IPv4. An ip2 that is not IPv4 converts to 0 through Ip2Long.
        return IsIpAddressV4(ip1) && Ip2Long(ip1) == Ip2Long(ip2);
    }

    public static long Ip2Long(string ipAddress)
    {
        return IsIpAddressV4(ipAddress, out var ipV4) ?
            ipV4.Split('.').Select((s, i) => long.Parse(s) << ((3 - i) << 3)).Sum() :
            0L;
    }

    public static string Long2Ip(long ipValue)
    {
        // Takes the four low bytes, most significant first, so 3232235777 gives 192.168.1.1. Bits
        // above the low 32 are dropped.
        return string.Join('.', new byte[] { (byte)((ipValue & 0xff000000) >> 24), (byte)((ipValue & 0x00ff0000) >> 16), (byte)((ipValue & 0x0000ff00) >> 8), (byte)(ipValue & 0x000000ff) });
    }
}
