// Stand-in for the Hangfire.MySqlStorage package, which the package registry does not serve.
// It keeps the constructor that HangfireInjection calls, but job state lives in memory
// (Hangfire.InMemory), not in MySQL: queued jobs do not outlive the process.
using Hangfire.InMemory;
using Hangfire.Storage;

namespace Hangfire.MySql
{
    public class MySqlStorage : JobStorage
    {
        private readonly InMemoryStorage _storage = new InMemoryStorage();

        public MySqlStorage(string connectionString, MySqlStorageOptions options)
        {
        }

        public override IStorageConnection GetConnection()
        {
            return _storage.GetConnection();
        }

        public override IMonitoringApi GetMonitoringApi()
        {
            return _storage.GetMonitoringApi();
        }

        public override bool HasFeature(string featureId)
        {
            return _storage.HasFeature(featureId);
        }
    }
}
