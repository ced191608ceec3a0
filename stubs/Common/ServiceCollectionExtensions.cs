// Stands in for the outside Common library's service registration.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Reflection;

namespace Common
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers every concrete IHostedService of the entry assembly as a hosted service.
        /// </summary>
        public static IServiceCollection BatchRegisterServices(this IServiceCollection services)
        {
            foreach (var type in Assembly.GetEntryAssembly().GetTypes())
            {
                if (type.IsClass && !type.IsAbstract && typeof(IHostedService).IsAssignableFrom(type))
                {
                    services.AddSingleton(typeof(IHostedService), type);
                }
            }

            return services;
        }
    }
}
