/*
 * Extension methods for ASP.NET Core controllers. They register a global validation filter, read
 * the numeric user id from the authenticated identity's Name, and wrap results in anonymous bodies
 * that carry an IsSuccess flag. Success and Error build those bodies directly. GetActionResult
 * routes a ResponseData either to Ok, with the whole response as the body, or to Error, using its
 * message and code.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using net.syreRa.Filters;

namespace net.syreRa.WebApi.Helper;

public static class ControllerHelper
{
    /// <summary>
    /// 为所有控制器注册 <see cref="ValidationFilter"/>：无效的模型不进入 action，由它改写框架返回的400内容
    /// </summary>
    public static IServiceCollection SetupMvc(this IServiceCollection services)
    {
        // Adding the filter to MvcOptions.Filters makes it apply to every controller action, not
        // only to actions that opt in.
        services.Configure<MvcOptions>(options => options.Filters.Add<ValidationFilter>());
        return services;
    }

    /// <summary>
    /// Returns the identity Name parsed as an int. It returns -1 when the context, user or identity
    /// is null, when the name is blank, or when the name is not an integer; e.g. "42" gives 42 and
    /// "abc" gives -1.
    /// </summary>
    public static int GetCurrentUserId(this HttpContext httpContext)
    {
        if (httpContext?.User?.Identity != null &&
            !string.IsNullOrWhiteSpace(httpContext.User.Identity.Name) &&
            int.TryParse(httpContext.User.Identity.Name, out var userId))
        {
            return userId;
        }

        return -1;
    }

    public static int GetCurrentUserId(this ClaimsPrincipal user)
    {
        // A whitespace-only name passes this check, but int.TryParse rejects it, so the result is
        // still -1.
        if (user?.Identity != null && !string.IsNullOrEmpty(user.Identity.Name))
        {
            var userIdText = user.Identity.Name;
            // Writes the raw name to standard output on every call, before parsing.
            Console.WriteLine($"GetCurrentUserId {userIdText}");
            if (int.TryParse(userIdText, out var userId))
            {
                return userId;
            }
        }

        return -1;
    }

    /// <summary>
    /// A null result counts as a failure and becomes status 500 with IsSuccess false. Any other
    /// value gives a 200 with the value under Result. For a non-nullable value type T the result
    /// can never be null, so the Ok branch is always taken.
    /// </summary>
    public static IActionResult Success<T>(this ControllerBase controller, T result) =>
        result == null ?
        controller.StatusCode(500, new
        {
            IsSuccess = false,
            Message = "服务错误",
        }) :
        controller.Ok(new
        {
            IsSuccess = true,
            Result = result
        });



    public static IActionResult GetActionResult<T>(this ControllerBase controller, net.syreRa.Models.json.ResponseData<T> response)
    {
        if (!response.Success)
        {
            // A null Message falls back to a default text, and the response's Code chooses the
            // status through Error.
            return controller.Error(response.Message ?? "内部错误", response.Code);
        }

        return controller.Ok(response);
    }
    public static IActionResult Error(this ControllerBase controller, string message, int code = 200)
    {
        // Only 200, 400, 401 and 403 keep the caller's message. Code 200 still sends IsSuccess
        // false in its body. Any other code, e.g. 404, becomes a 500 whose message names the code
        // instead of using the caller's text.
        return code switch
        {
            200 => controller.Ok(new
            {
                IsSuccess = false,
                Message = message
            }),
            400 => controller.StatusCode(400, new
            {
                IsSuccess = false,
                Message = message,
            }),
            401 => controller.StatusCode(401, new
            {
                IsSuccess = false,
                Message = message,
            }),
            403 => controller.StatusCode(403, new
            {
                IsSuccess = false,
                Message = message,
            }),
            _ => controller.StatusCode(500, new
            {
                IsSuccess = false,
                Message = $"错误的code={code}",
            }),
        };
    }
}
