/*
 * Stand-in of the CMS host program: registers its services in memory, runs the plug-in's
 * initialization modules and the site's start-up, builds the container and starts the hosted
 * services; Dispose shuts it all down again.
 */
using System.Reflection;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace EPiServer;

public sealed class CmsHost : IDisposable
{
    private readonly InitializationEngine _engine;
    private readonly ServiceProvider _container;

    public CmsHost(Action<IServiceCollection> startup, params Assembly[] moduleAssemblies)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IdentityMappingService>();
        services.AddSingleton<ContentLoader>();
        services.AddSingleton<IContentLoader>(sp => sp.GetRequiredService<ContentLoader>());
        services.AddSingleton<IContentCacheRemover>(sp => sp.GetRequiredService<ContentLoader>());
        services.AddSingleton<IContentSoftLinkRepository, ContentSoftLinkRepository>();
        services.AddSingleton<IContentTypeRepository, ContentTypeRepository>();
        services.AddSingleton<IContentFactory, ContentFactory>();
        services.AddSingleton<IUrlSegmentGenerator, UrlSegmentGenerator>();
        services.AddSingleton<IPermanentLinkMapper, PermanentLinkMapper>();
        services.AddSingleton<UrlResolver>();
        services.AddSingleton<IContentUrlGeneratorEvents>(sp => sp.GetRequiredService<UrlResolver>());
        services.AddSingleton<DataExportEvents>();
        services.AddSingleton<IDataExportEvents>(sp => sp.GetRequiredService<DataExportEvents>());
        services.AddSingleton<DataTransfer>();
        services.AddOptions();

        _engine = new InitializationEngine(services, moduleAssemblies);
        startup(services);
        _container = services.BuildServiceProvider();
        _engine.Initialize(_container);
        foreach (var hostedService in _container.GetServices<IHostedService>())
        {
            hostedService.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
    }

    public IServiceProvider Services => _container;

    public void Dispose()
    {
        foreach (var hostedService in _container.GetServices<IHostedService>().Reverse())
        {
            hostedService.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        _engine.Uninitialize();
        _container.Dispose();
    }
}
