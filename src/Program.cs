using BackGround.Hangfire.JobRegisters.FireHydrant;
using BackGround.Hangfire.JobRegisters.UMEs;
using BackGround.Hangfire.JobRegisters.Units;
using BackGround.Hangfire.JobRegisters.Water;
using EntityFramework;
using Infrastructure.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading.Tasks;

namespace BackGround
{
    public class Program
    {
        /// <summary>
        /// Creates the schema, starts the Hangfire server and, where the arguments name a job,
        /// queues it: units|hydrants|umes &lt;fileId&gt;, or water &lt;fileId&gt; &lt;categoryId&gt;.
        /// Then runs until stopped.
        /// </summary>
        public static async Task Main(string[] args)
        {
            using (var host = CreateHost(args))
            {
                using (var scope = host.Services.CreateScope())
                {
                    scope.ServiceProvider.GetRequiredService<FireStationDbContext>().Database.EnsureCreated();
                }
                // BackgroundJob.Enqueue needs the storage that starting the server sets.
                await host.StartAsync();
                using (var scope = host.Services.CreateScope())
                {
                    var services = scope.ServiceProvider;
                    switch (args.Length > 1 ? args[0] : null)
                    {
                        case "units":
                            services.GetRequiredService<ImportJobRegister>().Register(Guid.Parse(args[1]));
                            break;
                        case "water":
                            services.GetRequiredService<ImportWaterJobRegister>().Register(Guid.Parse(args[1]), int.Parse(args[2]));
                            break;
                        case "hydrants":
                            services.GetRequiredService<ImportFireHydrantsJobRegister>().Register(Guid.Parse(args[1]));
                            break;
                        case "umes":
                            services.GetRequiredService<UMEImportJobRegister>().Register(Guid.Parse(args[1]));
                            break;
                    }
                }
                await host.WaitForShutdownAsync();
            }
        }

        /// <summary>
        /// Builds the host: appsettings.json beside the program (overridden by the environment,
        /// e.g. ConnectionStrings__default), the database, the ITransientDependency classes and
        /// the Hangfire server.
        /// </summary>
        public static IHost CreateHost(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            var connectionString = builder.Configuration.GetConnectionString("default");
            builder.Services.AddDbContext<FireStationDbContext>(options =>
                options.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString)));
            builder.Services.AddTransientDependencies(typeof(Program).Assembly);
            builder.Services.IntegrateHangfire(builder.Configuration);
            return builder.Build();
        }
    }
}
