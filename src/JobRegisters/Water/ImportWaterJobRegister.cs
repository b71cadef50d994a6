/*
 * Queues the water import for an uploaded file and a category id as a Hangfire background job;
 * both arguments are stored with the call and passed to Execute later.
 */
using BackGround.Hangfire.Jobs.Waters;
using Infrastructure.Abstructions;
using System;

namespace BackGround.Hangfire.JobRegisters.Water
{
    public class ImportWaterJobRegister : ITransientDependency
    {
        private readonly IImportWaterJob _job;
        public ImportWaterJobRegister(IImportWaterJob job)
        {
            _job = job;
        }

        public void Register(Guid fileId, int categoryId)
        {
            global::Hangfire.BackgroundJob.Enqueue(() => _job.Execute(fileId, categoryId));
            
        }

    }
}
