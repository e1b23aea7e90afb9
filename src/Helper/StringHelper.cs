namespace net.syreRa.Helper;

/// <summary>
/// 字符串处理扩展方法集合
/// </summary>
public static class StringHelper
{
    /// <summary>
    /// 字符串的替换
    /// </summary>
    /// <param name="s"></param>
    /// <param name="begin">从0开始</param>
    /// <param name="length"></param>
    /// <returns></returns>
    public static string Mask(this string s, int begin, int length)
    {
        //用*隐藏特殊位置的内容
        string begSrt = s.Substring(0, begin);
        string endSrt = "".PadLeft(length, '*');
        s = begSrt + endSrt + s.Substring(begin + length, s.Length - (begin + length));
        return s;
    }

    /// <summary>
    /// 可以为 null，返回传入的值
    /// </summary>
    /// <param name="input"></param>
    /// <param name="dv"></param>
    /// <returns></returns>
    public static string Get(this string input, string dv)
    {
        return string.IsNullOrWhiteSpace(input) ? dv : input;
    }

    /// <summary>
    /// 通过指定编码，将字节转换为字符串
    /// </summary>
    /// <param name="body"></param>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static string GetMessage(this ReadOnlyMemory<byte> body, System.Text.Encoding encoding)
    => encoding.GetString(body.ToArray());

    /// <summary>
    /// 将字节按照指定编码，否则使用 UTF-8 编码，转换为字符串
    /// </summary>
    /// <param name="body"></param>
    /// <param name="encodingName">编码，为空则使用 UTF-8，无效的编码将引发异常</param>
    /// <returns></returns>
    public static string GetMessage(this ReadOnlyMemory<byte> body, string encodingName = "utf-8")
    => System.Text.Encoding.GetEncoding(encodingName).GetString(body.ToArray());

    /// <summary>
    /// 以 UTF-8 编码，将字节转换为字符串
    /// </summary>
    /// <param name="body"></param>
    /// <returns></returns>
    public static string GetMessage(this ReadOnlyMemory<byte> body)
    => System.Text.Encoding.UTF8.GetString(body.ToArray());

    /// <summary>
    /// 以 UTF-8 编码，将字节转换为字符串
    /// </summary>
    /// <typeparam name="T">JSON字符串转换为的图类型</typeparam>
    /// <param name="body">要转换的字节查询</param>
    /// <param name="dv">默认值</param>
    public static T? GetMessage<T>(this ReadOnlyMemory<byte> body, T? dv = default)
        => JsonHelper.TryDeserialize<T>(body.GetMessage(), dv);

    /// <summary>
    /// 检查字符串是否以列表中任意一个字符串结尾
    /// </summary>
    /// <param name="str"></param>
    /// <param name="list">不区分大小写</param>
    /// <returns></returns>
    public static bool EndsWithAny(this string str, IEnumerable<string> list)
        => list.Any(s => str.EndsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 校验电子邮箱格式是否有效
    /// </summary>
    /// <param name="email">待校验的电子邮箱</param>
    /// <returns>true=有效，false=无效</returns>
    public static bool VerifyEmail(this string email)
    {
        string regexStr = @"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9_-]+(\.[a-zA-Z0-9_-]+)+$";
        return System.Text.RegularExpressions.Regex.IsMatch(
            email,
            regexStr
        );
    }

    /// <summary>
    /// 校验手机格式是否有效
    /// </summary>
    /// <param name="mobile">待校验的手机号</param>
    /// <returns>true=有效，false=无效</returns>
    public static bool VerifyMobile(this string mobile)
    {
        string regexStr = @"^\d{11}$";
        return System.Text.RegularExpressions.Regex.IsMatch(
            mobile,
            regexStr
        );
    }

    /// <summary>
    /// 校验密码是否只包含 ASCII 字符
    /// </summary>
    /// <param name="password">待校验的密码</param>
    /// <returns>true=有效，false=无效</returns>
    public static bool VerifyPassword(this string password)
    {
        // 检查每个字符是否都是ASCII字符（1-127）
        foreach (char c in password)
        {
            if (c > 0 && c <= 127)
            {
                continue;
            }
            else
            {
                return false;
            }
        }
        return true;
    }
}
