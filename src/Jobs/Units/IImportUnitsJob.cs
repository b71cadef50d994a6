/*
 * Contract for the background job that imports units from one uploaded file.
 */
using System;
using System.Threading.Tasks;

namespace BackGround.Hangfire.Jobs.Units
{
    public interface IImportUnitsJob
    {
        Task Execute(Guid fileId);
    }
}
