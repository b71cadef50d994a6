/*
 * Contract for the background job that imports fire hydrants from one uploaded file.
 */
using System;

using System.Threading.Tasks;

namespace BackGround.Hangfire.Jobs.FireHydrant
{
    public interface IImportFireHydrantsJob
    {
        Task Execute(Guid fileId);
    }
}
