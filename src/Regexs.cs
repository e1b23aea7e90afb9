/*
 * Source-generated regex that captures the four hex digits after %u, ignoring case.
 */
using System.Text.RegularExpressions;
public partial class Regexs
{
    [GeneratedRegex("%u([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    public static partial Regex UnicodeNotation();
}
