/*
 * Resolves an asset identity by content guid, by content reference or by asset URL; the URL lookup
 * takes an optional metadata string and a flag that defaults to true.
 */
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;
using System;

namespace EPiServer.Cms.WelcomeIntegration.Core
{
    public interface IDAMAssetIdentityResolver
    {
        DAMAssetIdentity Get(Guid contentGuid);
        DAMAssetIdentity Get(ContentReference contentLink);
        DAMAssetIdentity Get(Uri damAssetUri, string dAMMetadata = null, bool createIfNotExist = true);
    }
}
