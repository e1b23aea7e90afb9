/*
 * Pings Redis through the client's database and reports unhealthy when the ping throws or takes
 * longer than 60 seconds; otherwise it reports healthy.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Collections.Concurrent;
using syreRa.Redis.Extension;

namespace net.syreRa.WebApi.Repository
{
    public class RedisHealthCheck : IHealthCheck
    {
        private readonly RedisClient redisClient;
        public RedisHealthCheck(RedisClient redisClient)
        {
            this.redisClient = redisClient;
        }
        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            var database = redisClient.Database;
            try
            {
                var val = await database.PingAsync();
                // The ping result is its round-trip time, so only a reply slower than 60 seconds
                // fails this test.
                if (val.TotalSeconds > 60)
                {
                    return HealthCheckResult.Unhealthy("An unhealthy result.");
                }
            }
            catch
            {
                return HealthCheckResult.Unhealthy("An unhealthy result.");
            }
            return HealthCheckResult.Healthy("A healthy result.");
        }
    }
}
