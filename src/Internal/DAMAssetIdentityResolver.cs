/*
 * Resolves content identities for external assets by looking up mapped identities in the CMS
 * identity mapping store. It turns them into DAMAssetIdentity through the resolver extension
 * methods. A lookup by asset address also brings the stored metadata up to date and saves it.
 */
using System.Text.Json;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal;

internal class DAMAssetIdentityResolver : IDAMAssetIdentityResolver
{
    private readonly IdentityMappingService _identityMappingService;

    public DAMAssetIdentityResolver(IdentityMappingService identityMappingService)
    {
        _identityMappingService = identityMappingService;
    }

    public DAMAssetIdentity Get(Guid contentGuid)
    {
        return this.Map(_identityMappingService.Get(contentGuid));
    }

    public DAMAssetIdentity Get(ContentReference contentLink)
    {
        return this.Map(_identityMappingService.Get(contentLink));
    }

    public DAMAssetIdentity Get(Uri damAssetUri, string dAMMetadata = null, bool createIfNotExist = true)
    {
        // The address is encoded into a "dam" external identifier; with createIfNotExist true a
        // missing mapping is created, otherwise null may come back.
        var identity = _identityMappingService.Get(this.ToMappedIdentityUrl(damAssetUri.ToString()), createIfNotExist);
        if (identity != null)
        {
            // Raw JSON strings are compared ignoring case, so any textual difference triggers a
            // merge and save. When no trackings are stored, MergeMetadata returns the incoming
            // string, or the stored one when the incoming string is null or blank.
            if (identity.Metadata == null || !identity.Metadata.Equals(dAMMetadata, StringComparison.OrdinalIgnoreCase))
            {
                string mergedMetadata = this.MergeMetadata(identity, dAMMetadata);
                MappedIdentity newIdentity = _identityMappingService.SaveMetadata(identity.ContentGuid, mergedMetadata);
                return this.Map(newIdentity);
            }

            return this.Map(identity);
        }

        return null;
    }
}
