/*
 * Makes links to DAM content point straight at the asset library. While the hosted service runs,
 * it handles every URL generation event. For content from the DAM provider, it loads the item and
 * replaces the generated URL with its DAMUrl. Other content, and DAM content that is not found or
 * has no URL, keeps the normal URL.
 */
using EPiServer.Core;
using EPiServer.Core.Routing;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    /// <summary>
    /// Provides rewriting of outgoing DAM asset urls
    /// </summary>
    internal class DAMOutgoingUrlRewriter : IHostedService
    {
        private readonly IContentUrlGeneratorEvents _contentUrlGeneratorEvents;
        private readonly IContentLoader _contentLoader;

        /// <summary>
        /// Initializes a new <see cref="DAMOutgoingUrlRewriter"/> instance
        /// </summary>
        public DAMOutgoingUrlRewriter(IContentUrlGeneratorEvents contentUrlGeneratorEvents, IContentLoader contentLoader)
        {
            _contentUrlGeneratorEvents = contentUrlGeneratorEvents;
            _contentLoader = contentLoader;
        }

        /// <summary>
        /// Subscribes to the <see cref="IContentUrlGeneratorEvents"/>
        /// </summary>
        /// <param name="cancellationToken">Required by IHostedService</param>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The handler stays attached until StopAsync removes it.
            _contentUrlGeneratorEvents.GeneratingUrl += GenerateDAMUrl;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the subscription to the <see cref="IContentUrlGeneratorEvents"/>
        /// </summary>
        /// <param name="cancellationToken">Required by IHostedService</param>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _contentUrlGeneratorEvents.GeneratingUrl -= GenerateDAMUrl;

            return Task.CompletedTask;
        }

        private void GenerateDAMUrl(object sender, UrlGeneratorEventArgs e)
        {
            // A case-insensitive check on the provider name runs before any content is loaded; a
            // null link also returns here.
            if (!string.Equals(e.Context.ContentLink?.ProviderName, DAMContentProvider.DAMProviderKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Each generated DAM link loads its item; content that is not found, is not an
            // IDAMAsset, or has a null DAMUrl, is left unchanged.
            if (!_contentLoader.TryGet<IContent>(e.Context.ContentLink, out var content) || (content as IDAMAsset)?.DAMUrl is not { } damUrl)
            {
                return;
            }

            // Rewrite the url
            e.Context.Url = new UrlBuilder(damUrl);
            // The external URL is used exactly as stored, with no slash appended to its path.
            e.AppendTrailingSlash = false;

            // It is safe to assume here that no other Url generator is being used at this point (EPiServer > CMS12.9.4)
            e.State = RoutingState.Done;
        }
    }
}
