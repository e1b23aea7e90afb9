/*
 * Continuation helpers that await a Task of ResponseData and act on its Success flag, so service
 * calls can be chained without explicit branching. The ThenAsync overloads run on success and let
 * failures pass, while CatchAsync runs only on failure. The IsSuccessAsync overloads hand the Data
 * payload, rather than the whole response, to the callback. The mapping overloads rebuild a
 * failure as a new typed response through ResponseData<T>.Error.
 */
using net.syreRa.Models.json;

namespace net.syreRa.WebApi.Helper;

public static class FlowHelper
{
    public static async Task<ResponseData> ThenAsync(this Task<ResponseData> taskData, Action<ResponseData> action)
    {
        var data = await taskData;
        if (data.Success)
        {
            // The callback runs only on success, and the awaited response is returned as is either
            // way.
            action(data);
        }
        return data;
    }

    public static async Task<ResponseData<T>> ThenAsync<T>(this Task<ResponseData<T>> taskData, Action<ResponseData<T>> action)
    {
        var data = await taskData;
        if (data.Success)
        {
            action(data);
        }
        return data;
    }

    public static async Task<ResponseData<Tout>> ThenAsync<Tin, Tout>(this Task<ResponseData<Tin>> taskData, Func<ResponseData<Tin>, ResponseData<Tout>> action)
    {
        var data = await taskData;
        // A failure skips the mapper and is rebuilt as a ResponseData<Tout> from the failed
        // response and its original Code, because a Tin payload cannot become Tout.
        return data.Success ? action(data) : ResponseData<Tout>.Error(data, data.Code);
    }

    public static async Task<Tout?> ThenAsync<Tin, Tout>(this Task<ResponseData<Tin>> taskData, Func<ResponseData<Tin>, Tout?> action)
    {
        var data = await taskData;
        if (data.Success)
        {
            return action(data);
        }
        else
        {
            // On failure the caller gets default(Tout), which is null for reference types, and the
            // error message and code are not passed on.
            return default;
        }
    }

    public static async Task<ResponseData> CatchAsync(this Task<ResponseData> taskData, Action<ResponseData> action)
    {
        var data = await taskData;
        if (!data.Success)
        {
            action(data);
        }
        return data;
    }

    public static ResponseData<T> GetSuccessResult<T>(this T data) where T : new()
    {
        return ResponseData.Ok(data);
    }

    public static async Task<ResponseData<T>> GetSuccessResultAsync<T>(this Task<T> data) where T : new()
    {
        // The task is awaited before wrapping, so a faulted task throws here rather than turning
        // into a failed response.
        return ResponseData.Ok(await data);
    }

    public static async Task<bool> IsSuccessAsync<T>(this Task<ResponseData<T>> responseData)
    {
        var result = await responseData;
        return result.Success;
    }

    public static async Task<ResponseData<TOut>> IsSuccessAsync<TOut, TIn>(this Task<ResponseData<TIn>> data, Func<TIn, TOut> action)
    {
        var result = await data;
        if (result.Success)
        {
            // The mapper's return value is wrapped as a new success. A failure is rebuilt with
            // code -1 instead of its original Code.
            return ResponseData<TOut>.Ok(action(result.Data));
        }

        return ResponseData<TOut>.Error(result, -1);
    }

    public static async Task<ResponseData<TIn>> IsSuccessAsync<TIn>(this Task<ResponseData<TIn>> data, Action<TIn> action)
    {
        var result = await data;
        if (result.Success)
        {
            // The action sees only Data. The same response is returned whether or not it
            // succeeded.
            action(result.Data);
            return result;
        }
        return result;
    }

    public static async Task<ResponseData<TOut>> IsEmptyAsync<TOut>(this Task<ResponseData<TOut>> data, ResponseData<TOut> result)
    {
        var resultData = await data;
        // When IsEmpty is true, the supplied fallback is returned in place of the awaited
        // response, whatever Success says.
        return resultData.IsEmpty ? result : resultData;
    }
}
