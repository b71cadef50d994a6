// Stand-in for the options of the Hangfire.MySqlStorage package: it holds the options that
// HangfireInjection sets; the in-memory storage behind MySqlStorage has no use for them.
using System;
using System.Transactions;

namespace Hangfire.MySql
{
    public class MySqlStorageOptions
    {
        public IsolationLevel TransactionIsolationLevel { get; set; }
        public TimeSpan QueuePollInterval { get; set; }
        public TimeSpan JobExpirationCheckInterval { get; set; }
        public TimeSpan CountersAggregateInterval { get; set; }
        public bool PrepareSchemaIfNecessary { get; set; }
        public int DashboardJobListLimit { get; set; }
        public TimeSpan TransactionTimeout { get; set; }
    }
}
