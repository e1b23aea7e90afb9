/*
 * Reports readiness by running every check in a static dictionary shared across the process. The
 * result is unhealthy as soon as one check returns false, and healthy when all checks pass or none
 * are registered. Checks can be added at any time through AddCheckList.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Collections.Concurrent;

namespace net.syreRa.WebApi.Repository
{
    /// <summary>知道系统启动完成的健康检查</summary>
    public class ReadyHealthCheck : IHealthCheck
    {
        private readonly IServiceProvider serviceProvider;
        static readonly private ConcurrentDictionary<string, Func<IServiceProvider, Task<bool>>> CheckList = new ConcurrentDictionary<string, Func<IServiceProvider, System.Threading.Tasks.Task<bool>>>();
        public ReadyHealthCheck(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }
        /// <summary>添加健康检查列表，监听重放队列准入状态</summary>
        /// <param name="key">检查键</param>
        /// <param name="check">检查条件</param>
        public static void AddCheckList(string key, Func<IServiceProvider, Task<bool>> check)
        {
            // Registering an existing key replaces its previous check.
            CheckList.AddOrUpdate(key, check, (k, ov) => check);
        }
        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            foreach (var kv in CheckList)
            {
                // Checks run one after another; the remaining ones are skipped after the first
                // false, and exceptions are not caught here.
                if (await kv.Value(serviceProvider) is false)
                {
                    return HealthCheckResult.Unhealthy("An unhealthy result.");
                }
            }
            return HealthCheckResult.Healthy("A healthy result.");
        }
    }
}
