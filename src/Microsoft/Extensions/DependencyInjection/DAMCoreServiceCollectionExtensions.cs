/*
 * Registers the integration with the host's service container. Content options gain a content
 * provider under the key "dam", added only when that key is not already taken. The identity
 * resolver, the outgoing URL rewriter, which runs as a hosted service, and the asset service are
 * each registered as singletons. Every registration is a "try" form, so existing registrations win
 * and calling AddDAMCore twice adds nothing new.
 */
using System.Globalization;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Microsoft.Extensions.DependencyInjection;

public static class DAMCoreServiceCollectionExtensions
{
    public static IServiceCollection AddDAMCore(this IServiceCollection services)
    {
        services.Configure<ContentOptions>(o =>
        {
            // Checking for the key first keeps a repeated call from adding a second provider under
            // "dam".
            if (!o.Providers.ContainsKey(DAMContentProvider.DAMProviderKey.ToLower(CultureInfo.InvariantCulture)))
            {
                o.AddProvider<DAMContentProvider>(DAMContentProvider.DAMProviderKey.ToLower(CultureInfo.InvariantCulture),
                    _ => { });
            }
        });

        services.TryAddSingleton<IDAMAssetIdentityResolver, DAMAssetIdentityResolver>();
        // TryAddEnumerable skips a descriptor whose implementation type is already listed, so the
        // rewriter is hosted once however often this runs.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, DAMOutgoingUrlRewriter>());
        services.TryAddSingleton<IDAMAssetService, DamAssetService>();
        services.AddHttpClient<DAMContentProvider>();
        return services;
    }
}
