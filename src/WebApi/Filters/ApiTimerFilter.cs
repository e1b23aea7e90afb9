using System.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Filters;
using net.syreRa.WebApi.Models;
using net.syreRa.WebApi.Repository;

namespace net.syreRa.WebApi.Filters
{
    /// <summary>
    /// API计时过滤器，记录每个Action的耗时并通过 <see cref="EventService"/> 发送 <see cref="EventData"/>
    /// </summary>
    public class ApiTimerFilter(EventService eventService, IWebHostEnvironment environment) : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var timer = Stopwatch.StartNew();
            await next();
            timer.Stop();
            context.ActionDescriptor.RouteValues.TryGetValue("controller", out var controller);
            context.ActionDescriptor.RouteValues.TryGetValue("action", out var action);
            await eventService.EmitAsync(new EventData
            {
                Service = environment.ApplicationName,
                Controller = controller,
                Action = action,
                Elapsed = timer.Elapsed,
            });
        }

        /// <summary>API计时事件数据</summary>
        public class EventData : IEventData
        {
            /// <summary>服务（应用程序名称）</summary>
            public string Service { get; set; }
            /// <summary>控制器</summary>
            public string Controller { get; set; }
            /// <summary>方法</summary>
            public string Action { get; set; }
            /// <summary>耗时</summary>
            public TimeSpan Elapsed { get; set; }
        }
    }
}
