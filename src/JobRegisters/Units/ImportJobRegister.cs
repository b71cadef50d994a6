/*
 * Queues the units import for an uploaded file as a Hangfire background job; the call and its file
 * id are stored, and Execute runs later on a worker.
 */
using BackGround.Hangfire.Jobs.Units;
using Infrastructure.Abstructions;
using System;

namespace BackGround.Hangfire.JobRegisters.Units
{
    public class ImportJobRegister : ITransientDependency
    {
        private readonly IImportUnitsJob _importUnitsJob;
        public ImportJobRegister(IImportUnitsJob importUnitsJob)
        {
            _importUnitsJob = importUnitsJob;
        }
        public void Register(Guid fileId)
        {
            global::Hangfire.BackgroundJob.Enqueue(() => _importUnitsJob.Execute(fileId));
        }
    }
}
