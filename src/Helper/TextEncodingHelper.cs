using System.Text.RegularExpressions;

namespace net.syreRa.Helper;

public static partial class TextEncodingHelper
{
    /// <summary>
    /// 文字编码支持（如 GB2312）
    /// System.Net.Http.Content.ReadAsStringAsync 可能会引发此错误，因此在使用该方法之前应先调用本方法
    /// </summary>
    public static void RegisterProvider()
    => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

    [GeneratedRegex(@"%u([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled, "zh-CN")]
    private static partial Regex UnicodeRegex();

    /// <summary>
    /// 解析 Unicode 编码的字符串，"%u9AD8%u4E2D" 转换成 "高中"
    /// 这些编码会被反映在网址里
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    public static string Unicode2String(this string source)
    {
        return UnicodeRegex().Replace(source, x =>
        string.Empty + Convert.ToChar(Convert.ToUInt16(x.Result("$1"), 16))
        );
    }
}
