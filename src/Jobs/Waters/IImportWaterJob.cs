/*
 * Contract for the background job that imports water records, taking a file id and a category id.
 */
using System;
using System.Threading.Tasks;

namespace BackGround.Hangfire.Jobs.Waters
{
    public interface IImportWaterJob
    {
        Task Execute(Guid fileId, int categoryId);
    }
}
