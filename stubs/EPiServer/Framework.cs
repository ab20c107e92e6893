/*
 * Stand-in for the CMS's initialization and service location (EPiServer.Framework,
 * EPiServer.Framework.Initialization, EPiServer.ServiceLocation), which is not served here. The
 * engine runs as a hosted service: at host start it creates and initializes every type marked
 * [InitializableModule], internal ones included, in the loaded assemblies that use this stand-in,
 * and at shutdown it uninitializes them.
 */
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Reflection;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);

        void Uninitialize(InitializationEngine context);
    }
}

namespace EPiServer.Framework.Initialization
{
    public class InitializationEngine(IServiceProvider services) : IHostedService
    {
        private readonly List<IInitializableModule> _modules = new();

        public ServiceLocationHelper Locate { get; } = new(services);

        public Task StartAsync(CancellationToken cancellationToken)
        {
            ServiceLocator.Current = services;
            var stubs = typeof(IInitializableModule).Assembly.GetName().Name;
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == stubs))
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsDefined(typeof(InitializableModuleAttribute)) && typeof(IInitializableModule).IsAssignableFrom(t)))
            {
                var module = (IInitializableModule)Activator.CreateInstance(type, nonPublic: true)!;
                module.Initialize(this);
                _modules.Add(module);
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _modules.ForEach(m => m.Uninitialize(this));
            return Task.CompletedTask;
        }
    }
}

namespace EPiServer.ServiceLocation
{
    public class ServiceLocationHelper(IServiceProvider advanced)
    {
        public IServiceProvider Advanced => advanced;
    }

    public static class ServiceLocator
    {
        /// <summary>The application's services, set when the host starts.</summary>
        public static IServiceProvider Current { get; set; } = null!;

        public static T GetInstance<T>(this IServiceProvider services) where T : notnull => services.GetRequiredService<T>();
    }

    /// <summary>Resolves T when read: from the current request's services, else from the application's.</summary>
    public struct Injected<T> where T : notnull
    {
        public readonly T Service => (new HttpContextAccessor().HttpContext?.RequestServices ?? ServiceLocator.Current).GetRequiredService<T>();
    }
}
