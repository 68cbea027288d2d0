/*
 * Registers the asset library's content provider under the key "dam", a singleton asset identity
 * resolver and a singleton outgoing link rewriter. Initialize then starts that rewriter and
 * Uninitialize stops it, which relies on the container registrations being in place first.
 */
using System.Globalization;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;

namespace Microsoft.Extensions.DependencyInjection
{
    [InitializableModule]
    public class DAMCoreInitializable : IConfigurableModule, IInitializableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            context.Services.Configure<ContentOptions>(o =>
            {
                // The key check keeps an existing "dam" provider from being added a second time.
                if (!o.Providers.ContainsKey(DAMContentProvider.DAMProviderKey.ToLower(CultureInfo.InvariantCulture)))
                {
                    o.AddProvider<DAMContentProvider>(DAMContentProvider.DAMProviderKey.ToLower(CultureInfo.InvariantCulture), c => { });
                }
            });

            // TryAdd leaves any resolver registered earlier in place.
            context.Services.TryAdd<IDAMAssetIdentityResolver>(sp =>
                    new DAMAssetIdentityResolver(sp.GetInstance<IdentityMappingService>()),
                ServiceInstanceScope.Singleton);

            // As a singleton, the instance stopped in Uninitialize is the same one started in
            // Initialize.
            context.Services.AddSingleton<DAMOutgoingUrlRewriter>();
            context.Services.AddHttpClient<DAMContentProvider>();
        }

        public void Initialize(InitializationEngine context)
        {
            context.Locate.Advanced.GetInstance<DAMOutgoingUrlRewriter>().StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Uninitialize(InitializationEngine context)
        {
            context.Locate.Advanced.GetInstance<DAMOutgoingUrlRewriter>().StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
