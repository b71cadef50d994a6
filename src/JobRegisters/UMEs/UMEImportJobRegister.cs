/*
 * Queues the import of an uploaded file through ImportUMEsJob as a Hangfire background job;
 * Hangfire records the call with the file id and runs it later.
 */
using Infrastructure.Abstructions;
using System;

namespace BackGround.Hangfire.JobRegisters.UMEs
{
    public class UMEImportJobRegister : ITransientDependency
    {
        private readonly Jobs.UMEs.ImportUMEsJob _job;
        public UMEImportJobRegister(Jobs.UMEs.ImportUMEsJob job)
        {
            _job = job;
        }

        public void Register(Guid fileId)
        {
            global::Hangfire.BackgroundJob.Enqueue(() => _job.Execute(fileId));
        }
    }
}
