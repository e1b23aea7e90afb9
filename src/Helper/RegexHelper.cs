using System.Text.RegularExpressions;

namespace net.syreRa.Helper;

public static class RegexHelper
{
	/// <summary>
	/// 检查输入字符串 <paramref name="input"/> 是否匹配 <paramref name="pattern"/>
	/// </summary>
	/// <param name="input">输入字符串</param>
	/// <param name="pattern">模式</param>
	/// <param name="ignoreCase">忽略大小写</param>
	/// <returns>匹配返回 <c>true</c>,不匹配返回 <c>false</c></returns>
	public static bool IsMatch(this string input, string pattern, bool ignoreCase = false)
	{
		var options = RegexOptions.Compiled;
		if (ignoreCase)
		{
			options |= RegexOptions.IgnoreCase;
		}

		return Regex.IsMatch(input, pattern, options);
	}
	/// <inheritdoc cref="IsMatchs(Regex, string, out MatchCollection)"/>
	public static bool IsMatch(this Regex regex, string input, out Match match)
	{
		match = regex.Match(input);
		return match.Success;
	}
	/// <summary>
	/// 匹配所有
	/// </summary>
	/// <param name="regex"></param>
	/// <param name="matchs"></param>
	/// <param name="input"></param>
	/// <returns>如果匹配项有任一数量则返回 <c>true</c>,否则返回 <c>false</c></returns>
	public static bool IsMatchs(this Regex regex, string input, out MatchCollection matchs)
	{
		matchs = regex.Matches(input);
		return matchs.Any();
	}

	/// <summary>
	/// 检查输入字符串 <paramref name="input"/> 是否匹配任意一项 <paramref name="pattern"/>
	/// </summary>
	/// <param name="input"></param>
	/// <param name="pattern"></param>
	/// <returns></returns>
	public static bool IsMatch(this string input, IEnumerable<string> pattern, bool ignoreCase = false)
	{
		foreach (var item in pattern)
		{
			if (ignoreCase ? input.Contains(item, StringComparison.OrdinalIgnoreCase) : input.Contains(item))
			{
				return true;
			}
		}
		return false;
	}
}
