/*
 * Request-reading helpers for controllers: host checks, header and query lookups with defaults and
 * type conversion, form-file access, and User-Agent parsing through UAParser. The typed query
 * getters all go through GetQueryValue on IQueryCollection, which turns a missing key into an
 * empty string. As a result, an absent value and an unparsable value both end at the supplied
 * default. GetClientInfo parses the User-Agent header, and GetDevice reduces the parsed result to
 * a label, recognizing entries of ZendavikDeviceList.
 */
using Microsoft.AspNetCore.Http;
using net.syreRa.Helper;
using UAParser;

namespace net.syreRa.WebApi.Helper;

public static class RequestHelper
{
    /// <summary>
    /// 本地和服务器支持互转的网址（如https://localhost/abc，只要域名满足条件就为true）
    /// </summary>
    /// <param name="request">本地请求</param>
    /// <returns></returns>
    public static bool IsLocal(this HttpRequest request)
    {
        if (!request.Host.HasValue || (request.Host.Host != "127.0.0.1" && request.Host.Host.ToLower() != "localhost"))
        {
            return false;
        }

        return true;
    }

    public static string GetHeader(this HttpRequest request, string name, string dv)
    {
        if (request.Headers.TryGetValue(name, out var value))
        {
            // StringValues.ToString joins repeated header values with commas.
            return value.ToString();
        }
        else
        {
            return dv;
        }
    }

    public static int GetHeader(this HttpRequest request, string name, int dv)
    {
        if (request.Headers.TryGetValue(name, out var value))
        {
            // A present header goes through NumericHelper.GetInt with dv passed along. A missing
            // header returns dv directly.
            return NumericHelper.GetInt(value.ToString(), dv);
        }
        else
        {
            return dv;
        }
    }

    public static IFormFileCollection? GetFiles(this HttpRequest request)
    {
        // The form is read only when the request declares a positive Content-Length. A null or 0
        // length returns null without touching Form.
        return (request.ContentLength > 0 ? request.Form.Files : null);
    }

    static readonly string[] ZendavikDeviceList =
    [
        "ZendavikOrderTools", "IxsatiaApiTool"
    ];

    public static ClientInfo? GetClientInfo(this HttpRequest request)
    {
        var userAgent = GetHeader(request, "User-Agent", string.Empty);

        // A blank or missing User-Agent yields null instead of being parsed.
        return string.IsNullOrWhiteSpace(userAgent) ? null : Parser.GetDefault().Parse(userAgent);
    }

    public static ClientInfo? ParseUserAgent(this HttpRequest request, string ua)
    {
        return string.IsNullOrWhiteSpace(ua) ? null : Parser.GetDefault().Parse(ua);
    }

    public static string GetDevice(this ClientInfo? info)
    {
        if (info != null)
        {
            // A raw User-Agent that contains any listed entry gets the fixed label. Otherwise the
            // parsed user-agent part is returned as text.
            if (ZendavikDeviceList.Any(s => info.String.Contains(s)))
            {
                return "IxsatiaApiTool";
    }
            else
            {
                return info.UA.ToString();
            }
        }
        else
        {
            return string.Empty;
        }
    }

// Helper: check if the request host equals the host of the given URI
public static bool HostIsEquals(this HttpRequest request, string uri)
{
    // Only host names are compared; the port and scheme play no part.
    return IsEquals(request.Host, uri);
}

public static bool IsEquals(this HostString host, string? uri)
{
    // A null uri fails TryCreate. A relative uri such as "/path" parses but is rejected by the Uri
    // overload, so it never matches.
    return host.HasValue && Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out var u) && IsEquals(host, u);
}

public static bool IsEquals(this HostString host, Uri uri)
{
    // The comparison is ordinal and ignores case, so "Example.com" matches "example.com".
    return uri.IsAbsoluteUri && host.Host.Equals(uri.Host, StringComparison.OrdinalIgnoreCase);
}

    public static string? GetQueryValue(this HttpRequest request, string name, string? dv = null)
{
        return GetQueryValue(request.Query, name, dv);
}

    public static int GetIntFromQuery(this HttpRequest request, string name, int? dv = null)
    {
        return GetIntFromQuery(request.Query, name, dv);
    }

    public static long GetLongFromQuery(this HttpRequest request, string name, long? dv = null)
    {
        return GetLongFromQuery(request.Query, name, dv);
    }

    public static float GetFloatFromQuery(this HttpRequest request, string name, float? dv = null)
    {
        return GetFloatFromQuery(request.Query, name, dv);
    }

    public static bool GetBooleanFromQuery(this HttpRequest request, string name, bool? dv = null)
    {
        return GetBooleanFromQuery(request.Query, name, dv);
    }

    public static string? GetQueryValue(this IQueryCollection query, string name, string? dv = null)
{
        // Only the first of repeated values is used, e.g. ?a=1&a=2 gives "1". A missing key takes
        // dv, and a null dv becomes an empty string.
        var res = query.TryGetValue(name, out var values) ? values.First() : dv;
    return res ?? string.Empty;
}

    public static int GetIntFromQuery(this IQueryCollection query, string name, int? dv = null)
    {
        // Missing, empty or malformed values, and numbers outside the int range, all return dv or
        // 0.
        if (!int.TryParse(GetQueryValue(query, name), out var value))
        {
            return dv ?? 0;
        }
        return value;
    }

    public static long GetLongFromQuery(this IQueryCollection query, string name, long? dv = null)
    {
        if (!long.TryParse(GetQueryValue(query, name), out var value))
        {
            return dv ?? 0L;
        }
        return value;
    }

    public static float GetFloatFromQuery(this IQueryCollection query, string name, float? dv = null)
    {
        // float.TryParse here uses the current culture, so the accepted decimal separator follows
        // the server's culture settings.
        if (!float.TryParse(GetQueryValue(query, name), out var value))
        {
            return dv ?? 0F;
        }
        return value;
    }

    public static bool GetBooleanFromQuery(this IQueryCollection query, string name, bool? dv = null)
    {
        // Accepted spellings are tried in order: true or false in any case, then yes or on, then
        // no or off, then any integer where nonzero means true. For example, "1" gives true, "0"
        // gives false, and "maybe" falls back to dv or false.
        var res = GetQueryValue(query, name, null);
        if (string.IsNullOrWhiteSpace(res))
        {
            return dv ?? false;
        }

        if (bool.TryParse(res, out var value))
        {
            return value;
        }

        if (
            res.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
            res.Equals("on", StringComparison.OrdinalIgnoreCase)
            )
        {
            return true;
        }
        if (
            res.Equals("no", StringComparison.OrdinalIgnoreCase) ||
            res.Equals("off", StringComparison.OrdinalIgnoreCase)
            )
        {
            return false;
        }
        if (int.TryParse(res, out var iv))
        {
            return (iv != 0);
        }

        return (dv ?? false);
    }
}
