/*
 * Registers an import job for a file id that matches no stored file, using the register resolved
 * from the test host's dependency injection container. It then polls Hangfire's monitoring API
 * until that job shows a failed state, and checks that the failure message names the missing id.
 */
using BackGround.Hangfire.JobRegisters.FireHydrant;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BackGround.Tests
{
    [Collection("host")]
    public class StartTests
    {
        private readonly HostFixture _fixture;

        public StartTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task RegisteredJobIsRunByTheHangfireServerThroughDependencyInjection()
        {
            // A fresh random id means no file record can exist for it, so the job is expected to
            // fail.
            var fileId = Guid.NewGuid();
            using (var scope = _fixture.Host.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<ImportFireHydrantsJobRegister>().Register(fileId);
            }

            // The job fails, so Hangfire records the failure and schedules a retry.
            var monitoring = JobStorage.Current.GetMonitoringApi();
            string message = null;
            // Polls at most 300 times at 100 ms each, which is about 30 seconds, and stops as soon
            // as a failure message is found.
            for (var i = 0; i < 300 && message == null; i++)
            {
                await Task.Delay(100);
                // Finds scheduled jobs whose first argument is this run's id, then reads each
                // job's state history for a Failed entry's exception message.
                message = monitoring.ScheduledJobs(0, 1000)
                    .Where(job => fileId.Equals(job.Value.Job.Args[0]))
                    .SelectMany(job => monitoring.JobDetails(job.Key).History)
                    .Where(state => state.StateName == "Failed")
                    .Select(state => state.Data["ExceptionMessage"])
                    .FirstOrDefault();
            }
            Assert.Equal($"没有找到id为{fileId}的文件", message);
        }
    }
}
