/*
 * Validates shipping phone numbers and postal codes by country code, returning true or false and
 * handing back a Chinese error text through the out parameter msg. The two entry points,
 * IsValidPhone(countryCode, phone, out msg) and IsValidZip(countryCode, zip, out msg), switch on
 * the code and forward to per-country checkers. Most of those checkers are regular-expression
 * matches, made either through RegexHelper.IsMatch or through the Regex overload of IsValidZip.
 * Most checkers fill msg before they know the outcome, so msg is only meaningful as the reason for
 * a false result.
 */
namespace net.syreRa.Helper;

public static class ShippingHelper
{
    /// <summary>
    /// 电话/手机格式检查
    /// </summary>
    /// <param name="countryCode"></param>
    /// <param name="phone"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static bool IsValidPhone(string? countryCode, string? phone, out string msg)
    {
        // A null, empty or whitespace-only code or number fails here before any country rule runs,
        // so through this overload the per-country phone checkers only ever see non-blank text.
        if (string.IsNullOrWhiteSpace(countryCode)
            || string.IsNullOrWhiteSpace(phone))
        {
            msg = "国家代码或者电话号码错误";
            return false;
        }

        // Matching is exact and case-sensitive: "US", "JP" and "CN" get their own rules, while any
        // other value, including "us", falls to the generic check.
        switch (countryCode)
        {
            case "US": return IsValidUsPhone(phone, out msg);
            // The Japan checker accepts any number and leaves msg empty, so every JP number that
            // got past the blank check passes.
            case "JP": return IsValidJpPhone(phone, out msg);
            // China expects a mobile number made of 1 followed by ten more digits, with no spaces
            // or prefix; for example 13800138000 passes and +8613800138000 fails.
            case "CN": return IsValidCnPhone(phone, out msg);
            // Unlisted countries only need an optional '+' and four or more digits or spaces.
            default: return IsValidPhone(phone, out msg);
        }
    }

    /// <summary>
    /// 电话/手机格式检查
    /// </summary>
    /// <param name="phone"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static bool IsValidPhone(string? phone, out string msg)
    {
        msg = "号码错误，只能包含数字和“+”";
        // The pattern allows at most one leading '+', then at least four characters that are each
        // a digit or a space. For example "+44 20" passes with six such characters after the '+',
        // "12-34" fails on the hyphen, and "123" is too short. Spaces count toward the four, and
        // this overload makes no blank check of its own.
        return RegexHelper.IsMatch(phone, @"^\+{0,1}[0-9 ]{4,}$");
    }

    /// <summary>
    /// 检查美国电话号是否正确
    /// </summary>
    /// <example>+1 (703)-674-1409</example>
    /// <example>703674 1409</example>
    /// <param name="phone"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static bool IsValidUsPhone(string? phone, out string msg)
    {
        msg = "号码错误，10位数字（可以分段）";
        // Four layouts are tried in order and the first match wins. They are "703 674 1409" (3-3-4
        // digits with single optional spaces), "7036741409" or "17036741409" (10 or 11 digits,
        // optional " ext. 12"), "+1 7036741409" or "1-7036741409" (a 1 then ten digits), and "+1
        // 703-674-1409" (dashed groups with optional "+1 " and extension).
        return RegexHelper.IsMatch(phone, @"^\d{3} ?\d{3} ?\d{4}$")
            || RegexHelper.IsMatch(phone, @"^\d{10,11}( ext\. \d+){0,1}$")
            || RegexHelper.IsMatch(phone, @"^\+{0,1}1[ -]\d{10}( ext\. \d+){0,1}$")
            || RegexHelper.IsMatch(phone, @"^(\+1 ){0,1}\d{3}-\d{3}-\d{4}( ext\. \d+){0,1}$", true);
    }

    /// <summary>
    /// 检查日本电话号是否正确
    /// </summary>
    /// <param name="phone"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static bool IsValidJpPhone(string? phone, out string msg)
    {
        msg = "";
        return true;
    }

    /// <summary>
    /// 检查中国手机号是否正确
    /// </summary>
    /// <param name="phone"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static bool IsValidCnPhone(string? phone, out string msg)
    {
        msg = "电话号码必须是1开头的11位数";
        // A blank number returns false with the message already set; this check makes direct calls
        // behave like calls through the country dispatcher.
        if (string.IsNullOrWhiteSpace(phone))
        {
            return false;
        }
        // The whole string must be '1' plus exactly ten digits, eleven characters in total.
        return RegexHelper.IsMatch(phone, @"^1\d{10}$");
    }

    /// <summary>
    /// 检查美国邮编是否正确
    /// </summary>
    /// <param name="zip"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static bool IsValidUsZip(string? zip, out string msg)
    {
        msg = "邮编必须是“5位数字”或者“5位数字-4位数字”，例如：“12345”、“12345-1234”";
        // Blank US zips are rejected, whereas the CN and CA checkers below accept a blank zip.
        if (string.IsNullOrWhiteSpace(zip))
        {
            return false;
        }
        // The five-digit form "12345" is tried first and the ZIP+4 form "12345-1234" is the
        // fallback; anything else, such as "1234" or "12345-12", fails.
        if (RegexHelper.IsMatch(zip, @"^\d{5}$"))
        {
            return true;
        }
        return RegexHelper.IsMatch(zip, @"^\d{5}-\d{4}$");
    }

    /// <summary>
    /// 检查日本邮编是否正确
    /// </summary>
    /// <param name="zip"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static bool IsValidJpZip(string? zip, out string msg)
    {
        msg = "邮编必须是“3位数字-4位数字”，例如：“123-1234”";
        // A blank zip fails; otherwise the zip must be three digits, an ASCII hyphen and four
        // digits, e.g. "100-0005", while "1000005" without the hyphen fails.
        if (string.IsNullOrWhiteSpace(zip))
        {
            return false;
        }
        return RegexHelper.IsMatch(zip, @"^\d{3}-\d{4}$");
    }

    /// <summary>
    /// 检查中国邮编是否正确
    /// </summary>
    /// <param name="zip"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static bool IsValidCnZip(string? zip, out string msg)
    {
        msg = "邮编必须是“6位数字”例如：“123456";
        // A missing zip counts as valid for China, so true comes back with the error text still in
        // msg.
        if (string.IsNullOrWhiteSpace(zip))
        {
            return true;
        }
        // A non-blank value must be exactly six digits, e.g. "100000".
        return RegexHelper.IsMatch(zip, @"^\d{6}$");
    }

    /// <summary>
    /// 检查加拿大邮编是否正确
    /// </summary>
    /// <param name="zip"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public static bool IsValidCaZip(string? zip, out string msg)
    {
        msg = "邮编必须为三加三共六个字母及数字混用编号，其中奇数位为A-Z字母，偶数位为0-9数字。例如：“V0T 1H0”";
        // As with China, a blank Canadian zip passes.
        if (string.IsNullOrWhiteSpace(zip))
        {
            return true;
        }
        // Matching is case-sensitive: letter-digit-letter, one space, then digit-letter-digit. So
        // "V0T 1H0" passes, while "v0t 1h0" and "V0T1H0" fail.
        return RegexHelper.IsMatch(zip, @"^[A-Z][0-9][A-Z] [0-9][A-Z][0-9]$");
    }

    /// <summary>
    /// Shared helper for the country branches of IsValidZip. msg always becomes errmsg, even on
    /// success, and a null zip fails without calling the regex. An empty or whitespace zip is
    /// simply run through the pattern, and every pattern passed in needs at least one non-space
    /// character, so it fails too.
    /// </summary>
    public static bool IsValidZip(string? zip, System.Text.RegularExpressions.Regex test, out string msg, string errmsg)
    {
        msg = errmsg;
        return zip != null && test.IsMatch(zip);
    }

    /// <summary>
    /// 检查邮编是否正确
    /// </summary>
    /// <param name="countryCode"></param>
    /// <param name="zip"></param>
    /// <param name="msg"></param>
    /// <returns>false 错误，true 正确或者跳过校验</returns>
    public static bool IsValidZip(string? countryCode, string? zip, out string msg)
    {
        // msg starts empty, so branches that return true without validating leave no error text
        // behind.
        msg = "";
        // Only the country code is blank-checked here; a blank zip is left to each country's rule.
        // It fails for US, JP and the regex-driven branches, but passes for CN, CA and every
        // branch that returns true directly.
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            msg = "国家代码或者邮编错误";
            return false;
        }
        switch (countryCode)
        {
            case "US": return IsValidUsZip(zip, out msg);
            case "JP": return IsValidJpZip(zip, out msg);
            case "CN": return IsValidCnZip(zip, out msg);
            case "CA": return IsValidCaZip(zip, out msg);

            case "GB":
                // "GIR 0AA" is accepted by literal comparison before the regex and leaves msg
                // empty. The pattern ignores case and wants one or two letters, a digit,
                // optionally a second digit or a letter, a space, then a digit and two letters.
                // For example "M2 5BQ", "DN16 9AA", "EC1A 1HQ" and "ec1a 1hq" all pass.
                return zip == "GIR 0AA" || IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^(?:([a-z]\d \d[a-z]{2})|([a-z]\d{2} \d[a-z]{2})|([a-z]{2}\d \d[a-z]{2})|([a-z]{2}\d{2} \d[a-z]{2})|([a-z]\d[a-z] \d[a-z]{2})|([a-z]{2}\d[a-z] \d[a-z]{2}))$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "英国邮政编码由6到8字母或者数字组成，例如：“M2 5BQ”、“M34 4AB”、“CR0 2YR”、“DN16 9AA”、“W1A 4ZZ”、“EC1A 1HQ”"
                        );
            case "FR":
                // The zip must have three or five digits, because the optional group adds exactly
                // two digits; "987" and "28039" pass but four-digit "9870" fails.
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{3}(\d{2}){0,1}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "法国邮政编码由3位或5位数字组成，例如：987、28039"
                        );
            case "ES":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{5}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "西班牙邮政编码由5位数字组成，例如：28039"
                        );
            // Russia, Belarus and Romania all use the same six-digit pattern.
            case "RU":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{6}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "俄罗斯邮政编码由6位数字组成，例如：125075"
                        );
            case "DE":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{5}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "德国邮政编码由5位数字组成，例如：26133"
                        );
            case "IT":
                // An optional lower-case "i-" or "it-" prefix may precede the five digits, e.g.
                // "it-00144"; the pattern is case-sensitive, so "IT-00144" fails.
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^(i-|it-){0,1}\d{5}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "意大利邮政编码由5位数字组成，例如：00144"
                        );
            // AU, CH, LV, AL, AT, BE, BG, MK, DK, NO and HU all use a plain four-digit pattern, so
            // a leading zero as in "0800" is fine.
            case "AU":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "澳大利亚邮政编码由4位数字组成，例如：2060"
                        );
            case "CH":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "瑞士邮政编码由4位数字组成，例如：2544"
                        );
            case "LV":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "拉脱维亚邮政编码由4位数字组成，例如：1073"
                        );
            case "SK":
            // Slovakia and the Czech Republic share one rule, three digits, a single space and two
            // digits, as in "150 00"; "15000" fails.
            case "CZ":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{3} \d{2}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由3位数字+空格+2位数字，例如：150 00"
                        );
            case "AL":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "阿尔巴尼亚邮政编码由4位数字组成，例如： 1001"
                        );
            case "IE":
                // Four case-sensitive patterns are tried in turn, and the first match returns
                // true. They accept a full code like "T37 F8HK", a bare key like "T37", "D6W"
                // alone, and "D6W" plus a space and four letters or digits. "D6W" needs its own
                // patterns because its third character is a letter, which [A-Z]\d{2} rejects. Each
                // call sets msg to the same text.
                if (IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^[A-Z]\d{2} [A-Z0-9]{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由数字和字母混合的7位字符组成，例如：T37 F8HK"
                        ))
                {
                    return true;
                }
                if (IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^[A-Z]\d{2}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由数字和字母混合的7位字符组成，例如：T37 F8HK"
                        ))
                {
                    return true;
                }
                if (IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^D6W$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由数字和字母混合的7位字符组成，例如：T37 F8HK"
                        ))
                {
                    return true;
                }
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^D6W [A-Z0-9]{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由数字和字母混合的7位字符组成，例如：T37 F8HK"
                        );
            case "EE":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{5}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "爱沙尼亚邮政编码由5位数字组成，例如： 69501"
                        );
            case "AD"://未收录
                return true;
            case "AT":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "奥地利邮政编码由4位数字组成，例如： 1001"
                        );
            case "BY":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{6}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由6位数字组成，例如： 220050"
                        );
            case "BE":
            case "BG":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由4位数字组成，例如： 1001"
                        );
            case "IS":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{3}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由3位数字组成，例如： 220"
                        );
            // The zip must be two digits, an ASCII hyphen and three digits, e.g. "00-950".
            case "PL":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{2}-\d{3}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由5位数字组成，前两位和后三位之间有中横线字符，例如： 00-950"
                        );
            case "BA"://未收录
                return true;
            case "DK":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由4位数字组成，例如： 1001"
                        );
            case "VA"://未收录
                return true;
            case "FI":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{5}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由5位数字组成，例如： 12001"
                        );
            // The zip must be four digits, one space and two upper-case letters; "1234 ab" and
            // "1234AB" fail.
            case "NL":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4} [A-Z]{2}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由4位数字加2位字母组成，中间有1个空格，例如： 1234 AB"
                        );
            case "HR"://未收录
                return true;
            // The literal upper-case prefix "LT-" is required, so a plain "04340" fails.
            case "LT":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^LT-\d{5}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由5位数字组成，前面加上“LT-”，例如： LT-04340"
                        );
            // Only four-digit codes starting with 94 pass, e.g. "9485"; "9385" fails.
            case "LI":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^94\d{2}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由4位数字组成，例如： 9485 前2位固定为94"
                        );
            case "LU":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^L-\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由4位数字组成，并且由L开头，例如： L-4750"
                        );
            case "RO":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{6}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由6位数字组成，例如： 123001"
                        );
            // The zip must be three upper-case letters, a space, three digits, a space and one
            // digit, e.g. "MLH 204 2".
            case "MT":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^[A-Z]{3} \d{3} \d$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码共7位，前3位是字母，后4位是数字，例如： MLH 204 2"
                        );
            case "MK":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由4位数字组成，例如： 1001"
                        );
            case "MD":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^MD-\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由4位数字组成，前面加上国家代码“MD-”，例如： MD-1001"
                        );
            case "MC":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{5}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由5位数字组成，例如： 12001"
                        );
            case "NO":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由4位数字组成，例如： 1001"
                        );
            // The zip must be four digits, an ASCII hyphen '-' and three digits, e.g. "2725-079".
            case "PT":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}-\d{3}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由7位数字组成，例如： 2725–079"
                        );
            // Sweden is accepted without any check, like the codes returning true around it, and
            // msg stays empty.
            case "SE":
                return true;
            case "SI"://未收录
            case "SM"://未收录
                return true;
            case "UA":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{5}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由5位数字组成，例如： 12001"
                        );
            // Greece uses the same shape as SK/CZ: three digits, a space and two digits.
            case "GR":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{3} \d{2}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由5位数字组成，第三位和第四位数字之间有个空格，例如： 151 24"
                        );
            case "HU":
                return IsValidZip(zip,
                        new System.Text.RegularExpressions.Regex(@"^\d{4}$", System.Text.RegularExpressions.RegexOptions.Compiled),
                        out msg,
                        "邮政编码由4位数字组成，例如： 1001"
                        );
            // Any code not listed, including a lower-case spelling of a listed one, skips zip
            // validation and returns true with an empty msg.
            default:
                return true;
        }
    }
}
