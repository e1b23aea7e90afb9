/*
 * Extension methods that read and rewrite the path and query of Uri and UriBuilder values, using
 * ASP.NET Core's QueryString and QueryCollection as the working form. AddQuery only appends, so an
 * existing key gains another occurrence. SetQuery replaces values by key: the Uri goes through
 * GetQuery into a decoded QueryCollection, then SetQuery on that collection, then
 * QueryString.Create, then UriBuilder. Methods returning a Uri build a new one, while the
 * UriBuilder overloads change the builder they receive and return it. EncodePath uses
 * IsDefaultPort to drop a scheme's default port.
 */
namespace net.syreRa.Helper;

/// <summary>
/// Uri 类的工具集
/// </summary>
public static class UriHelper
{
    /// <summary>
    /// 设置路径部分，原有的会被删除
    /// </summary>
    /// <param name="uri"></param>
    /// <param name="newPath"></param>
    /// <returns></returns>
    public static Uri SetPath(this Uri uri, string newPath)
    {
        // Only the path is replaced; scheme, host, port, query and fragment are carried over from
        // the original Uri.
        return new UriBuilder(uri)
        {
            Path = newPath
        }.Uri;
    }

    /// <summary>
    /// 清除已有的查询
    /// </summary>
    /// <param name="uri"></param>
    /// <returns></returns>
    public static Uri ClearQuery(this Uri uri)
    {
        return new UriBuilder(uri)
        {
            Query = string.Empty
        }.Uri;
    }

    /// <summary>
    /// 追加查询（已有的查询不会被删除）
    /// </summary>
    /// <param name="uri"></param>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static Uri AddQuery(this Uri uri, string key, string value)
    {
        // QueryString.FromUriComponent takes the existing query as-is, and the append keeps every
        // existing pair; adding a=2 to "?a=1" gives "?a=1&a=2".
        var qs = Microsoft.AspNetCore.Http.QueryString.FromUriComponent(uri);
        qs = qs.AddQuery(key, value);
        return new UriBuilder(uri)
        {
            Query = qs.ToString()
        }.Uri;
    }

    /// <summary>
    /// 追加查询（已有的查询不会被删除）
    /// </summary>
    /// <param name="uri"></param>
    /// <param name="dict"></param>
    /// <returns></returns>
    public static Uri AddQuery(this Uri uri, IDictionary<string, string> dict)
    {
        var qs = Microsoft.AspNetCore.Http.QueryString.FromUriComponent(uri);
        qs = qs.AddQuery(dict);
        return new UriBuilder(uri)
        {
            Query = qs.ToString()
        }.Uri;
    }

    /// <summary>
    /// 追加查询（已有的查询不会被删除）
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static UriBuilder AddQuery(this UriBuilder builder, string key, string value)
    {
        // builder.Uri reflects the builder's current state, so queries set earlier on the same
        // builder are kept, and the builder itself is changed.
        var qs = Microsoft.AspNetCore.Http.QueryString.FromUriComponent(builder.Uri);
        qs = qs.AddQuery(key, value);
        builder.Query = qs.ToString();
        return builder;
    }

    /// <summary>
    /// 追加查询（已有的查询不会被删除）
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="dict"></param>
    /// <returns></returns>
    public static UriBuilder AddQuery(this UriBuilder builder, IDictionary<string, string> dict)
    {
        var qs = Microsoft.AspNetCore.Http.QueryString.FromUriComponent(builder.Uri);
        qs = qs.AddQuery(dict);
        builder.Query = qs.ToString();
        return builder;
    }

    /// <summary>
    /// 追加查询（已有的查询不会被删除）
    /// </summary>
    /// <param name="qs"></param>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static Microsoft.AspNetCore.Http.QueryString AddQuery(this Microsoft.AspNetCore.Http.QueryString qs, string key, string value)
    {
        // QueryString is an immutable value, so Add returns a new instance that must be
        // reassigned; the key and value are URL-encoded by Add.
        qs = qs.Add(key, value);
        return qs;
    }

    /// <summary>
    /// 设置 Uri 的查询
    /// </summary>
    /// <param name="uriStr">Uri字符串</param>
    /// <param name="query">查询参数，如果查询在 Uri 中存在，则替换原有的查询参数</param>
    /// <returns>设置查询后的地址</returns>
    public static string SetQuery(this string uriStr, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Relative or unparsable strings throw ArgumentException, because the result is taken from
        // AbsoluteUri, which needs an absolute Uri.
        bool success = Uri.TryCreate(uriStr, UriKind.RelativeOrAbsolute, out var uri);
        if (!success || !uri!.IsAbsoluteUri)
            throw new ArgumentException("无效的地址", nameof(uriStr));

        return SetQuery(uri, query).AbsoluteUri;
    }

    /// <summary>
    /// 设置该 Uri 查询
    /// </summary>
    public static Uri SetQuery(this Uri uri, IEnumerable<KeyValuePair<string, string>> query)
    {
        // The existing query is decoded into a collection, each pair overwrites or adds its key,
        // and the collection is re-encoded; keys not named in query survive unchanged.
        var qc = SetQuery(uri.GetQuery(), query);
        return new UriBuilder(uri)
        {
            Query = Microsoft.AspNetCore.Http.QueryString.Create(qc).ToString()
        }.Uri;
    }

    /// <summary>
    /// 设置该 Uri 查询
    /// </summary>
    public static Uri SetQuery(this Uri uri, string key, string value)
    {
        // A single key replaces all of its existing values: setting a=3 on "?a=1&a=2&b=4" yields
        // a=3 and b=4.
        var qc = SetQuery(uri.GetQuery(), key, value);
        return new UriBuilder(uri)
        {
            Query = Microsoft.AspNetCore.Http.QueryString.Create(qc).ToString(),
        }.Uri;
    }


    /// <summary>
    /// 设置该 Uri 查询
    /// </summary>
    public static Uri SetQuery(this Uri uri, string key, int value)
    {
        return uri.SetQuery(key, value.ToString());
    }

    /// <summary>
    /// 设置该 Uri 查询
    /// </summary>
    public static Uri SetQuery(this Uri uri, string queryString)
    {
        string[] items = queryString.Split('?', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        string qs = items.Length == 1 ? "?" + items[0] : "?" + items.Last();
        return new UriBuilder(uri)
        {
            Query = Microsoft.AspNetCore.Http.QueryString.FromUriComponent(qs).ToString(),
        }.Uri;
    }

    /// <summary>
    /// 从 Uri 中获取查询
    /// </summary>
    public static Microsoft.AspNetCore.Http.QueryCollection GetQuery(this Uri uri)
    {
        var qs = Microsoft.AspNetCore.Http.QueryString.FromUriComponent(uri);
        // The leading '?' is stripped, pairs are split on '&', and each pair is split only at its
        // first '='. For example "?a=1&b=x%20y&c" becomes [a,1], [b,x y] and [c]; a segment with
        // no '=' stays a one-element array.
        var query = qs.HasValue
            ? (qs.Value!.StartsWith('?') ? qs.Value[1..] : qs.Value).Split("&")
                .Select(s => s.Split('=', 2))
                .Select(a => a.Length <= 1 ? a : new string[] { a[0], System.Net.WebUtility.UrlDecode(a[1]) })
                .ToArray()
            : Array.Empty<string[]>();
        // Repeated keys are merged rather than overwritten: "?a=1&a=2" gives a with values 1 and
        // 2, and a key with no '=' gets an empty string.
        var dict = new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>();
        foreach (var kv in query)
        {
            string key = System.Net.WebUtility.UrlDecode(kv[0]);
            string value = kv.Length > 1 ? kv[1] : string.Empty;
            if (!dict.ContainsKey(key))
            {
                dict.Add(key, value);
            }
            else
            {
                dict[key] = Microsoft.Extensions.Primitives.StringValues.Concat(dict[key], value);
            }
        }
        return new Microsoft.AspNetCore.Http.QueryCollection(dict);
    }

    /// <summary>
    /// 设置查询参数，不存在时添加
    /// </summary>
    /// <param name="qc"></param>
    /// <param name="key">查询参数项</param>
    /// <param name="value">查询参数值</param>
    public static Microsoft.AspNetCore.Http.QueryCollection SetQuery(this Microsoft.AspNetCore.Http.QueryCollection qc, string key, Microsoft.Extensions.Primitives.StringValues value)
    {
        // The input collection is copied, so it is never modified; ToDictionary uses the default
        // case-sensitive comparer, so "A" and "a" stay separate keys.
        var dict = qc.ToDictionary(k => k.Key, k => k.Value);
        if (!dict.TryAdd(key, value))
        {
            dict[key] = value;
        }
        return new Microsoft.AspNetCore.Http.QueryCollection(dict);
    }

    /// <summary>
    /// 设置查询参数，不存在时添加
    /// </summary>
    /// <param name="qc"></param>
    /// <param name="query">查询参数</param>
    public static Microsoft.AspNetCore.Http.QueryCollection SetQuery(this Microsoft.AspNetCore.Http.QueryCollection qc, IEnumerable<KeyValuePair<string, string>> query)
    {
        // Pairs are applied in order, so when query names the same key twice, the later value
        // wins.
        foreach (var kv in query)
        {
            qc = qc.SetQuery(kv.Key, kv.Value);
        }
        return qc;
    }

    /// <summary>
    /// 追加查询
    /// </summary>
    public static Microsoft.AspNetCore.Http.QueryString AddQuery(this Microsoft.AspNetCore.Http.QueryString qs, IDictionary<string, string> dict)
    {
        // Every entry is appended regardless of keys already in qs, so duplicates accumulate.
        var query = dict.Select(i => new KeyValuePair<string, string>(i.Key, i.Value));
        qs += Microsoft.AspNetCore.Http.QueryString.Create(query!);
        return qs;
    }

    /// <summary>
    /// 将 Url 中的路径部分逐段编码，其中的“+”编码为“%2b”；相对地址原样返回
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public static string EncodePath(this string url)
    {
        bool success = Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var oldUri);
        if (!success || !oldUri!.IsAbsoluteUri)
            return url;
        // LocalPath is the unescaped path. Each '/'-separated segment is path-encoded and every
        // '+' becomes "%2b", so "/a b/c+d" becomes "/a%20b/c%2bd".
        string path = ArrayHelper.JoinBy(oldUri!.LocalPath
            .Split('/')
            .Select(pathPart => ArrayHelper.JoinBy(
                System.Web.HttpUtility.UrlPathEncode(pathPart).Split('+'),
                "%2b"
            ))
            , '/');
        return new UriBuilder(oldUri)
        {
            Port = oldUri.IsDefaultPort(out _) ? -1 : oldUri.Port,
            Path = path
        }.ToString();
    }

    /// <summary>
    /// 检查是否是 *.Scheme 规定的标准端口
    /// </summary>
    /// <param name="uri"></param>
    /// <param name="defaultPort">该 Scheme 规定的默认端口，未知的 Scheme 为 -1</param>
    /// <returns>true=具有上述 Scheme 规定的端口，false=其他</returns>
    public static bool IsDefaultPort(this Uri uri, out int defaultPort)
    {
        // Only ftp, http, https and nntp are known; any other scheme reports -1 and false.
        if (uri.Scheme == Uri.UriSchemeFtp)
        {
            defaultPort = 21;
            return 21 == uri.Port;
        }
        else if (uri.Scheme == Uri.UriSchemeHttp)
        {
            defaultPort = 80;
            return 80 == uri.Port;
        }
        else if (uri.Scheme == Uri.UriSchemeHttps)
        {
            defaultPort = 443;
            return 443 == uri.Port;
        }
        else if (uri.Scheme == Uri.UriSchemeNntp)
        {
            defaultPort = 119;
            return 119 == uri.Port;
        }

        defaultPort = -1;
        return false;
    }

    /// <summary>
    /// 将一个地址转换为 Uri
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public static Uri? ToUri(this string url)
    {
        // Relative strings also parse, so the result may be a relative Uri; null comes back only
        // when parsing fails.
        bool success = Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri);
        if (success)
        {
            return uri;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// 清除 query 和 fragment 部分
    /// </summary>
    /// <param name="uri"></param>
    /// <returns></returns>
    public static Uri Prune(this Uri uri)
    {
        // Scheme, host, port and path are kept.
        return new UriBuilder(uri)
        {
            Query = string.Empty,
            Fragment = string.Empty
        }.Uri;
    }
}
