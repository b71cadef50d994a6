/*
 * Queues the fire hydrant import for an uploaded file as a Hangfire fire-and-forget job; Hangfire
 * stores the call with its file id and runs Execute later.
 */
using BackGround.Hangfire.Jobs.FireHydrant;
using Infrastructure.Abstructions;
using System;

namespace BackGround.Hangfire.JobRegisters.FireHydrant
{
    public class ImportFireHydrantsJobRegister : ITransientDependency
    {
        private readonly IImportFireHydrantsJob _job;
        public ImportFireHydrantsJobRegister(IImportFireHydrantsJob job)
        {
            _job = job;
        }
        public void Register(Guid fileId)
        {
            global::Hangfire.BackgroundJob.Enqueue(() => _job.Execute(fileId));
        }
    }
}
