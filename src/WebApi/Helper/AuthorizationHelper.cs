using System.Security.Claims;
using System.Security.Principal;

namespace net.syreRa.WebApi.Helper
{
    /// <summary>授权助手，用于获取授权用户的一些信息</summary>
    public static class AuthorizationHelper
    {
        /// <summary>获取授权用户的唯一标志</summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static string? GetSid(this ClaimsPrincipal user)
        {
            return user.FindFirstValue(ClaimTypes.Sid);
        }
        /// <summary>检查授权数值信息</summary>
        /// <param name="user"></param>
        /// <param name="claimType"></param>
        /// <param name="dv"></param>
        /// <returns></returns>
        public static int GetIntValue(this ClaimsPrincipal user, string claimType, int dv)
        {
            var val = user.FindFirstValue(claimType);
            if (string.IsNullOrWhiteSpace(val) is true) return dv;
            if (int.TryParse(val, out var v) is false) return dv;
            return v;
        }
    }
}
