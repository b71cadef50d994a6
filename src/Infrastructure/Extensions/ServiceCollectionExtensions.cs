using Infrastructure.Abstructions;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Reflection;

namespace Infrastructure.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds every non-abstract class of the assembly that implements ITransientDependency as
        /// transient, as itself and as each of its other interfaces.
        /// </summary>
        public static IServiceCollection AddTransientDependencies(this IServiceCollection services, Assembly assembly)
        {
            var types = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(ITransientDependency).IsAssignableFrom(t));
            foreach (var type in types)
            {
                services.AddTransient(type);
                foreach (var contract in type.GetInterfaces().Where(i => i != typeof(ITransientDependency)))
                {
                    services.AddTransient(contract, type);
                }
            }
            return services;
        }
    }
}
