using Domain.Models.FileUploads;
using EntityFramework;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NPOI.SS.UserModel;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackGround.Tests
{
    /// <summary>
    /// The program's own host, built by Program.CreateHost on the MariaDB database of
    /// appsettings.json, with its schema created and its Hangfire server started, as Main does.
    /// Hangfire's storage and client are process-wide, so every test shares this one host.
    /// </summary>
    public class HostFixture : IAsyncLifetime
    {
        private static readonly Random _random = new Random();

        public IHost Host { get; private set; }

        public async Task InitializeAsync()
        {
            Host = Program.CreateHost(new string[0]);
            Read(context => context.Database.EnsureCreated());
            await Host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
        }

        /// <summary>
        /// A uniacid that no earlier run used, so each test sees only its own rows.
        /// </summary>
        public int NewUniacid()
        {
            return _random.Next(1000000, int.MaxValue);
        }

        /// <summary>
        /// Adds the rows that a job needs: the uploaded file and its link to unit, uniacid and
        /// group.
        /// </summary>
        public Guid AddFile(string path, int uniacid)
        {
            var fileId = Guid.NewGuid();
            Read(context =>
            {
                context.UploadedFiles.Add(new UploadedFile { Id = fileId, Path = path });
                context.FileUnits.Add(new FileUnit { FileId = fileId, UnitId = uniacid, Uniacid = uniacid, GroupId = 1 });
                return context.SaveChanges();
            });
            return fileId;
        }

        /// <summary>
        /// Resolves the job in a scope of its own, as Hangfire does, and runs it.
        /// </summary>
        public async Task Run<TJob>(Func<TJob, Task> execute)
        {
            using (var scope = Host.Services.CreateScope())
            {
                await execute(scope.ServiceProvider.GetRequiredService<TJob>());
            }
        }

        public T Read<T>(Func<FireStationDbContext, T> read)
        {
            using (var scope = Host.Services.CreateScope())
            {
                return read(scope.ServiceProvider.GetRequiredService<FireStationDbContext>());
            }
        }

        /// <summary>
        /// Runs the action while the column holds at most 20 characters, as a stricter schema
        /// would, so that a longer value fails to save.
        /// </summary>
        public async Task WithShortColumn(string table, string column, Func<Task> action)
        {
            Read(c => c.Database.ExecuteSqlRaw("ALTER TABLE " + table + " MODIFY " + column + " varchar(20) NULL"));
            try
            {
                await action();
            }
            finally
            {
                Read(c => c.Database.ExecuteSqlRaw("ALTER TABLE " + table + " MODIFY " + column + " longtext NULL"));
            }
        }

        public static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        }

        /// <summary>
        /// Adds a sheet: the first row holds the headers and group headers, the second the
        /// members' headers under their group, then the data rows.
        /// </summary>
        public static void AddSheet(IWorkbook workbook, string name, params string[][] rows)
        {
            var sheet = workbook.CreateSheet(name);
            for (var i = 0; i < rows.Length; i++)
            {
                var row = sheet.CreateRow(i);
                for (var j = 0; j < rows[i].Length; j++)
                {
                    row.CreateCell(j).SetCellValue(rows[i][j]);
                }
            }
        }

        public static void Save(IWorkbook workbook, string path)
        {
            using (var stream = File.Create(path))
            {
                workbook.Write(stream);
            }
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
