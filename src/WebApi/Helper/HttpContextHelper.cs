/*
 * Helpers that read the caller's identity and turn ResponseData results into MVC action results.
 * IsSystemUser compares the identity Name with CommonConsts.SystemUserId, and GetUserId parses
 * that Name as an integer id. The GetActionResult family wraps responses in a 200 OkObjectResult.
 * The exception is a successful response whose Data already is an action result: that result is
 * returned directly, so a service can hand back a file or custom result through the same path.
 * FixBatchResultAsync unwraps single-item batch outcomes. The error-handler overloads run a side
 * effect on failure without changing the response.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using net.syreRa.Models.json;

namespace net.syreRa.WebApi.Helper;

public static class HttpContextHelper
{
    public static bool IsSystemUser(this HttpContext context)
    {
        return IsSystemUser(context.User);
    }
    
    public static bool IsSystemUser(this ClaimsPrincipal contextUser)
    {
        // Compares the identity Name with == against CommonConsts.SystemUserId. A missing identity
        // yields a null name here.
        return contextUser.Identity?.Name == net.syreRa.Models.CommonConsts.SystemUserId;
    }
    
    public static bool IsSystemUser(this AuthorizationHandlerContext authorizationContext)
    {
        return IsSystemUser(authorizationContext.User);
    }

    /// <summary>
    /// Same parsing as ControllerHelper.GetCurrentUserId: it returns -1 for a missing identity, an
    /// empty name or a non-integer name.
    /// </summary>
    public static int GetUserId(this HttpContext httpContext)
    {
        if (httpContext?.User?.Identity != null &&
            !string.IsNullOrEmpty(httpContext.User.Identity.Name) &&
            int.TryParse(httpContext.User.Identity.Name, out var userId))
        {
            return userId;
        }

        return -1;
    }

    public static IActionResult GetActionResult<T>(this ResponseData<T> responseData)
    {
        // The status is always 200 whatever Success says, so failures are reported only inside the
        // body.
        return new OkObjectResult(responseData);
    }

    public static IActionResult GetActionResult(this ResponseData responseData)
    {
        return new OkObjectResult(responseData);
    }

    public static async Task<IActionResult> GetActionResultAsync<T>(this Task<ResponseData<T>> responseData)
    {
        var result = await responseData;
        if (result.Success)
        {
            // A successful response whose Data is an IActionResult, such as a FileStreamResult, is
            // returned as that result instead of being serialized. A failed response is always
            // wrapped, even when its Data is an action result.
            if (result.Data is IActionResult ar)
            {
                return ar;
            }
        }
        return new OkObjectResult(result);
    }

    public static async Task<ActionResult<ResponseData<T>>> GetResultAsync<T>(this Task<ResponseData<T>> responseData)
    {
        var result = await responseData;
        if (result.Success)
        {
            // Only Data of type ActionResult<ResponseData<T>> is returned directly. Other data
            // falls through to a 200 that wraps the whole response, and that OkObjectResult
            // converts implicitly to the return type.
            if (result.Data is ActionResult<ResponseData<T>> ar)
            {
                return ar;
            }
        }
        return new OkObjectResult(result);
    }

    public static async Task<IActionResult> FixBatchResultAsync<T>(this Task<ResponseData<ResponseData.Batch<T>>> responseData)
    {
        var result = await responseData;
        if (result.Success)
        {
            // A success with no failures and exactly one succeeded item is flattened into a plain
            // success of that item. Any other mix, such as two successes or one success plus a
            // failure, returns the whole batch.
            if ((result.Data.Fails?.Any() != true) && (result.Data.Success?.Count() == 1))
            {
                var item = result.Data.Success.FirstOrDefault();
                return new OkObjectResult(ResponseData.Ok(item));
            }
            return new OkObjectResult(result);
        }
        else
        {
            // On failure, an empty batch, or one with no Fails list, yields an error from the
            // outer message and code, with the batch attached as data.
            if (result.Data.IsEmpty || result.Data.Fails == null)
            {
                return new OkObjectResult(ResponseData.Error(result.Message ?? "未知错误", result.Data, result.Code));
            }
            else if (result.Data.Fails.Count() == 1)
            {
                var item = result.Data.Fails.FirstOrDefault();
                return new OkObjectResult(ResponseData.Error(item!.Message ?? "未知错误", null, item!.Code));
            }
            else
            {
                return new OkObjectResult(result);
            }
        }
    }

    public static async Task<IActionResult> GetActionResultAsync(this Task<ResponseData<FileStreamResult>> responseData)
    {
        var result = await responseData;
        if (result.Success)
        {
            if (result.Data is IActionResult ar)
            {
                return ar;
            }
        }
        return new OkObjectResult(result);
    }

    public static async Task<IActionResult> GetActionResultAsync(this Task<ResponseData> responseData)
    {
        var result = await responseData;
        if (result.Success)
        {
            if (result.Data is IActionResult ar)
            {
                return ar;
            }
        }
        return new OkObjectResult(result);
    }

    public static async Task<IActionResult> GetActionResultAsync(this Task<ResponseData> responseData, Action<ResponseData> errHandler)
    {
        var result = await responseData;
        if (result.Success)
        {
            if (result.Data is IActionResult ar)
            {
                return ar;
            }
        }
        // The handler runs only on failure, after the response is settled. Any exception it throws
        // is swallowed, so the caller still gets the 200 result.
        if (!result.Success)
        {
            try
            {
                errHandler(result);
            }
            catch { }
        }
        return new OkObjectResult(result);
    }

    public static async Task<IActionResult> GetActionResultAsync(this Task<ResponseData> responseData, Func<ResponseData, Task> errHandler)
    {
        var data = await responseData;
        if (data.Success)
        {
            if (data.Data is IActionResult ar)
            {
                return ar;
            }
        }
        if (!data.Success)
        {
            try
            {
                // Exceptions from the awaited handler, including ones raised after its first
                // await, are discarded in the same way.
                await errHandler(data);
            }
            catch { }
        }
        return new OkObjectResult(data);
    }
}
