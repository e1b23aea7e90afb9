using System.Text.RegularExpressions;

namespace net.syreRa.Helper;

public static class WebSocketHelper
{
    /// <summary>
    /// s{1,2} admits ws or wss; the host allows dots, letters, digits, colons and hyphens.
    /// </summary>
    private static readonly Regex regLocation = new(@"^ws{1,2}:\/\/[\.a-z0-9:-]+?(:\d{2,5})?(\/.+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// 当前地址是否是 WebSocket 地址
    /// </summary>
    /// <param name="location"></param>
    /// <returns></returns>
    public static bool IsWebSocketLocation(this string location)
    {
        return !string.IsNullOrWhiteSpace(location)
            && regLocation.IsMatch(location);
    }
}
