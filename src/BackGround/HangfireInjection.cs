/*
 * Registers Hangfire with MySQL job storage built from the "default" connection string, and starts
 * an in-process server that runs the queued jobs. Call it once during service setup. It returns
 * the same collection so calls can be chained.
 */
using Hangfire;
using Hangfire.MySql;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace BackGround
{
    public static class HangfireInjection
    {
        public static IServiceCollection IntegrateHangfire(this IServiceCollection services, IConfiguration configuration)
        {
            // Storage queries use ReadCommitted transactions with a one-minute timeout.
            // PrepareSchemaIfNecessary creates Hangfire's tables on first start, and workers poll
            // the queue every 15 seconds, so a new job may wait that long.
            services.AddHangfire(config => config
                .SetDataCompatibilityLevel(CompatibilityLevel.Version_170)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseRecommendedSerializerSettings()
                .UseStorage(new MySqlStorage(configuration.GetConnectionString("default"), new MySqlStorageOptions
                {
                    TransactionIsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                    QueuePollInterval = TimeSpan.FromSeconds(15),
                    JobExpirationCheckInterval = TimeSpan.FromHours(1),
                    CountersAggregateInterval = TimeSpan.FromMinutes(5),
                    PrepareSchemaIfNecessary = true,
                    DashboardJobListLimit = 50000,
                    TransactionTimeout = TimeSpan.FromMinutes(1),
                })));

            // With ten workers, at most ten jobs run at once in this process.
            services.AddHangfireServer(opt => opt.WorkerCount = 10);
            return services;
        }
    }
}
