/*
 * Grants the system-user requirement when the authorization context reports a system user, and
 * otherwise leaves it unmet without failing it, so other handlers or requirements decide the
 * result.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using net.syreRa.WebApi.Helper;

namespace net.syreRa.WebApi.FrameworkExtensions
{
    public class SystemUserHandler : AuthorizationHandler<SystemUserHandler.SystemUserRequirement>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, SystemUserRequirement requirement)
        {
            if (context == null)
                return Task.CompletedTask;

            // If the current user is a system user, it is set as successful
            if (context.IsSystemUser())
            {
                context.Succeed(requirement);
            }

            return Task.CompletedTask;
        }

        public class SystemUserRequirement:IAuthorizationRequirement
        {

        }
    }
}
