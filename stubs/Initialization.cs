/*
 * Stand-in of the CMS host: service location and the initialization engine that runs the
 * [InitializableModule] classes of the assemblies it is given.
 */
using System.Reflection;
using EPiServer.Framework.Initialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope
    {
        Transient,
        Singleton,
    }

    public class ServiceConfigurationContext(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }

    public class ServiceLocationHelper(IServiceProvider advanced)
    {
        public IServiceProvider Advanced { get; } = advanced;
    }

    public static class ServiceLocator
    {
        public static IServiceProvider Current { get; set; }
    }

    public static class ServiceLocationExtensions
    {
        public static T GetInstance<T>(this IServiceProvider serviceProvider) => serviceProvider.GetRequiredService<T>();

        public static IServiceCollection TryAdd<T>(this IServiceCollection services, Func<IServiceProvider, T> factory,
            ServiceInstanceScope scope) where T : class
        {
            services.TryAdd(new ServiceDescriptor(typeof(T), factory,
                scope == ServiceInstanceScope.Singleton ? ServiceLifetime.Singleton : ServiceLifetime.Transient));
            return services;
        }
    }
}

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }
}

namespace EPiServer.Framework.Initialization
{
    using EPiServer.ServiceLocation;

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);

        void Uninitialize(InitializationEngine context);
    }

    public interface IConfigurableModule : IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }

    /// <summary>
    /// Creates the modules and lets the configurable ones register services before the container is
    /// built; Initialize runs them on the built container, which becomes ServiceLocator.Current.
    /// </summary>
    public class InitializationEngine
    {
        private readonly List<IInitializableModule> _modules;

        public InitializationEngine(IServiceCollection services, IEnumerable<Assembly> assemblies)
        {
            // Modules run in the order their types are found, without the sorting by
            // ModuleDependency attributes that the CMS's engine applies.
            _modules = assemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.IsDefined(typeof(InitializableModuleAttribute)) && typeof(IInitializableModule).IsAssignableFrom(type))
                .Select(type => (IInitializableModule)Activator.CreateInstance(type))
                .ToList();
            foreach (var module in _modules.OfType<IConfigurableModule>())
            {
                module.ConfigureContainer(new ServiceConfigurationContext(services));
            }
        }

        public ServiceLocationHelper Locate { get; private set; }

        public void Initialize(IServiceProvider container)
        {
            ServiceLocator.Current = container;
            Locate = new ServiceLocationHelper(container);
            _modules.ForEach(module => module.Initialize(this));
        }

        public void Uninitialize()
        {
            Enumerable.Reverse(_modules).ToList().ForEach(module => module.Uninitialize(this));
        }
    }
}
