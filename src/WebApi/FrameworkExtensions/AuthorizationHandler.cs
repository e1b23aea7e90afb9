/*
 * Decides whether an authenticated caller may reach a controller action, and holds the shared
 * permission check behind that decision. The handler reads the controller and action from the
 * route, lets system users through, and otherwise asks an injected IUserPermissionCheck, or the
 * remote "user/CheckUserPermission" endpoint when none is injected. The static CheckUserPermission
 * answers from a process-wide cache keyed per route, user and permission key, and only queries the
 * database on a miss or an expired entry. The two nested IUserPermissionCheck classes pick the
 * source: one calls the remote endpoint, the other wraps a database count delegate around the
 * static check.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using MySqlConnector;
using net.syreRa.Helper;
using net.syreRa.Models.json;
using static net.syreRa.Models.CommonConsts;
using net.syreRa.WebApi.Helper;
using net.syreRa.WebApi.Repository;

namespace net.syreRa.WebApi.FrameworkExtensions
{
    public class AuthorizationHandler : IAuthorizationHandler
    {
        private readonly IUserPermissionCheck permissionCheck;
        private readonly ApiCallerFactory callerFactory;

        public const string ClaimUserType = "userType";
        public const string ClaimUserName = "userName";

        /// <summary>
        /// Static, so every handler instance and both nested checkers share one cache for the life
        /// of the process; expired entries are overwritten on the next lookup, never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, UserPermissionItem> USER_PERMISSION_LIST = new ConcurrentDictionary<string, UserPermissionItem>();
        private static readonly object checkPermissionObj = new object();

        public AuthorizationHandler(IUserPermissionCheck permissionCheck, ApiCallerFactory callerFactory)
        {
            this.permissionCheck = permissionCheck;
            this.callerFactory = callerFactory;
        }

        /// <summary>
        /// This handler never calls Succeed; returning without Fail leaves the outcome to the
        /// handlers of the actual requirements, while Fail denies the request whatever other
        /// handlers decide.
        /// </summary>
        async Task IAuthorizationHandler.HandleAsync(AuthorizationHandlerContext context)
        {
            object resource=context.Resource;
            if (resource is DefaultHttpContext httpContext)
            {
                if (!httpContext.Request.RouteValues.TryGetValue("controller", out object controller))
                {
                    context.Fail();
                    return;
                }
                if (!httpContext.Request.RouteValues.TryGetValue("action", out object action))
                {
                    context.Fail();
                    return;
                }

                // Unauthenticated callers are neither passed nor failed here, so an anonymous
                // request is judged only by the other requirements.
                if (context.User.Identity?.IsAuthenticated ?? false)
                {
                    if(context.User.IsSystemUser() || await UserPermissionAsync(context.User.Identity.Name, controller?.ToString(), action?.ToString()))
                    {
                        return;
                    }
                    context.Fail();
                }
            }
            else if (resource is AuthorizationFilterContext filterContext)
            {
                if (!filterContext.RouteData.Values.TryGetValue("controller", out object controller))
                {
                    context.Fail();
                }
                if (!filterContext.RouteData.Values.TryGetValue("action", out object action))
                {
                    context.Fail();
                }

                if (context.User.Identity?.IsAuthenticated ?? false)
                {
                    if (context.User.IsSystemUser() || await UserPermissionAsync(context.User.Identity.Name, controller?.ToString(), action?.ToString()))
                    {
                        return;
                    }
                    context.Fail();
                }
            }

        }

        /// <summary>
        /// A user name that is not an integer leaves userId at 0, which is then checked like any
        /// other id.
        /// </summary>
        private async Task<bool> UserPermissionAsync(string strUserId, string controller, string action)
        {
            int.TryParse(strUserId, out int userId);
            if (permissionCheck != null)
            {
                return permissionCheck.CheckUserPermission(userId, controller, action, "A");
            }
            // Only used when no IUserPermissionCheck is injected; the body carries the user id,
            // controller and action but no permission key, and a success result grants access.
            var data = await callerFactory.GetTokenService().PostResultAsync<object>("user/CheckUserPermission", null, new { UserID = userId, Controller = controller, Action = action }, null, "");
            Console.WriteLine($"User/CheckUserPermission {strUserId}: {controller}/{action} = {data.Success}");
            if (data.Success)
            {
                return true;
            }
            return false;
        }

        public static bool CheckUserPermission(Func<string, MySqlParameter[], int> GetCount, int userId, string controller, string action, string permissionKey = "A")
        {
            if (string.IsNullOrEmpty(controller) || string.IsNullOrEmpty(action) )
            {
                return false;
            }
            // The key is built from text like "Order/List:42:A" for controller Order, action List,
            // user 42 and key "A", so the same route has a separate entry per user and permission
            // key.
            var cacheKey = Md5Helper.MD5Encrypt(controller + "/" + action + ":" + userId + ":" + permissionKey, 1);
            if (USER_PERMISSION_LIST.TryGetValue(cacheKey, out UserPermissionItem item))
            {
                if (item.ExpireTime > DateTime.UtcNow)
                {
                    return item.Data;
                }
            }
            // The same parameter array is passed to both queries below, so the delegate must
            // accept parameters it does not reference.
            var parameters = new[] {
                        new MySqlParameter("@UserID", userId),
                        new MySqlParameter("@Controller", controller),
                        new MySqlParameter("@Action", action),
                        new MySqlParameter("@PermissionKey", permissionKey)
                    };
            // The lock only covers the database round trips, so concurrent misses for different
            // keys queue up here while cache hits above never block.
            lock (checkPermissionObj)
            {
                var count = GetCount("SELECT COUNT(0) `COUNT` FROM SYS_MODULE WHERE CONTROLLER = @Controller AND ACTION = @Action ", parameters);
                // An action with no SYS_MODULE row is not under permission control and is allowed;
                // that answer is cached for five minutes so a newly registered module takes effect
                // soon.
                if (count < 1)
                {
                    USER_PERMISSION_LIST[cacheKey] = new UserPermissionItem { Data = true, ExpireTime = DateTime.UtcNow.AddMinutes(5) };
                    return true;
                }

                // Grants access only when one of the user's roles holds a permission with this key
                // on the module matching the controller and action.
                string RBACSql= @"SELECT count(0) `COUNT` FROM user_role ur
  JOIN role_permission rp ON ur.ROLE_ID = rp.ROLE_ID
  JOIN sys_module sm on rp.MODULE_ID = sm.MODULE_ID
  JOIN sys_permission sp on rp.PERMISSION_ID = sp.PERMISSION_ID
  WHERE ur.USER_ID = @UserID
          AND sm.CONTROLLER = @Controller
          AND sm.ACTION = @Action
          AND sp.PERMISSION_KEY = @PermissionKey";

                // Role-based answers, granted or denied, are cached for a day, so role changes may
                // not show until the entry expires or the process restarts.
                item = new UserPermissionItem { Data = GetCount(RBACSql, parameters) > 0, ExpireTime = DateTime.UtcNow.AddDays(1) };
            }
            USER_PERMISSION_LIST[cacheKey] = item;

            return item.Data;
        }

        public class UserPermissionCheck : IUserPermissionCheck
        {
            readonly ApiCallerFactory callerFactory;

            public UserPermissionCheck(ApiCallerFactory callerFactory)
            {
                this.callerFactory = callerFactory;
            }

            public bool CheckUserPermission(int userId, string controller, string action, string permissionKey = "A")
            {
                // Blocks on the remote call with .Result, since the interface method is
                // synchronous.
                var data = callerFactory.GetTokenService().PostResultAsync<object>("user/CheckUserPermission", null, new { UserID = userId, Controller = controller, Action = action }, null, "").Result;
                Console.WriteLine($"User/CheckUserPermission {userId}: {controller}/{action} = {data.Success}");
                return data.Success;
            }
        }

        public class CheckUserPermissionHandler : IUserPermissionCheck
        {
            readonly Func<string, MySqlParameter[], int> getCount;

            public CheckUserPermissionHandler(Func<string, MySqlParameter[], int> GetCount)
            {
                getCount = GetCount;
            }

            public bool CheckUserPermission(int userId, string controller, string action, string permissionKey = "A")
            {
                return AuthorizationHandler.CheckUserPermission(getCount, userId, controller, action, permissionKey);
            }
        }

        /// <summary>
        /// Being a struct, a cache miss leaves item as the default value, which is why the expiry
        /// check only runs after TryGetValue succeeds.
        /// </summary>
        private struct UserPermissionItem
        {
            public DateTime ExpireTime { get; set; }
            public bool Data { get; set; }
        }
    }
}
