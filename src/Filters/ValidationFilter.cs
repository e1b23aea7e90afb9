/*
 * A result filter that replaces the pending result with a 400 when ModelState holds errors, then
 * always lets the pipeline continue.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using net.syreRa.Models.json;

namespace net.syreRa.Filters;

public class ValidationFilter : IAsyncResultFilter
{
    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        // This runs after the action, so whatever result the controller produced is overridden
        // here.
        if (!context.ModelState.IsValid)
        {
            //获取验证失败的模型字段 
            var errors = context.ModelState.Where(x => x.Value?.Errors.Count > 0).Select(err =>
            {
                var field = err.Key;
                var value = err.Value?.RawValue;
                var message = err.Value?.Errors.Select(e => e.ErrorMessage);
                return new { field, value, message };
            }).ToArray();
            // Data is an array with one entry per failing key, holding its raw value and every
            // error message.
            var errResult = new ResponseData<object>
            {
                Success = false,
                Code = 400,
                Message = "输入参数错误",
                Data = errors,
            };

            //设置返回内容 
            context.Result = new BadRequestObjectResult(errResult);
        }

        //继续往下走 
        await next();
    }
}
