/*
 * Grants the backend requirement when the caller's userType claim, read as an integer, has the
 * BACKEND flag; otherwise it leaves the requirement unmet without failing it.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using net.syreRa.Helper;
using static net.syreRa.Models.CommonConsts;

namespace net.syreRa.WebApi.FrameworkExtensions
{
    public class BackendUserHandler : AuthorizationHandler<BackendUserHandler.BackendRequirement>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, BackendRequirement requirement)
        {
            if (context == null)
                return Task.CompletedTask;

            if (context.User.HasClaim(m => m.Type == AuthorizationHandler.ClaimUserType))
            {

                // A missing or non-numeric claim value becomes 0, and GetEnum falls back to GUEST,
                // so such callers are never treated as backend users.
                var userType = int.TryParse(context.User.FindFirstValue(AuthorizationHandler.ClaimUserType), out int i) ? i : 0;
                var userTypeEnum = userType.GetEnum(UserType.GUEST);
                if (userTypeEnum.HasFlag(UserType.BACKEND))
                {
                    context.Succeed(requirement);
                }
            }
            return Task.CompletedTask;
        }

        public class BackendRequirement : IAuthorizationRequirement
        {



        }


    }
}
