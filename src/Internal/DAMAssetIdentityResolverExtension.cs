/*
 * Converts between an asset's own address and the external identifier of its mapped identity,
 * builds DAMAssetIdentity from a stored identity, and merges metadata JSON. ToMappedIdentityUrl
 * URL-encodes the whole address into the identifier and ToDAMAssetUrl decodes it back, so the
 * address survives a round trip. Both MergeMetadata overloads keep the stored tracking list. A
 * non-blank incoming OriginalAssetId replaces the stored one.
 */
using System.Net;
using System.Text.Json;
using EPiServer.DataAbstraction;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal;

public static class DAMAssetIdentityResolverExtension
{
    public static string RemoveLeadingSlash(this IDAMAssetIdentityResolver damAssetIdentityResolver, string url)
    {
        // The url must be non-empty, because reading its first character from an empty string
        // throws.
        var startCharacter = url[0];
        return startCharacter != '/' ? url : url[1..];
    }

    /// <summary>
    /// Unescapes a system level MappedIdentity 'external identifier' and removes the leading '/' character.
    /// </summary>
    public static Uri ToDAMAssetUrl(this IDAMAssetIdentityResolver damAssetIdentityResolver, Uri mappedIdentityUrl)
    {
        string urlDecoded = WebUtility.UrlDecode(damAssetIdentityResolver.RemoveLeadingSlash(mappedIdentityUrl
            .GetComponents(UriComponents.Path | UriComponents.Fragment, UriFormat.SafeUnescaped)));

        return new Uri(urlDecoded);
    }

    /// <summary>
    /// Builds a system level MappedIdentity 'external identifier' from the Content Asset Url to the External Asset Url.
    /// </summary>
    public static Uri ToMappedIdentityUrl(this IDAMAssetIdentityResolver damAssetIdentityResolver, string damAssetUri)
    {
        return MappedIdentity.ConstructExternalIdentifier(DAMContentProvider.DAMProviderKey,
            WebUtility.UrlEncode(damAssetUri));
    }

    /// <summary>
    /// Maps a <see cref="MappedIdentity"/> to a <see cref="DAMAssetIdentity"/>.
    /// </summary>
    /// <returns>
    /// Returns null if mappedIdentity is null,
    /// otherwise returns a DAMAssetIdentity.
    /// </returns>
    public static DAMAssetIdentity Map(this IDAMAssetIdentityResolver damAssetIdentityResolver,
        MappedIdentity mappedIdentity)
    {
        DAMMetadata metadata = null;
        if (mappedIdentity != null && mappedIdentity.Metadata != null)
        {
            // A null stored metadata string leaves metadata null, so a non-null DAMAssetIdentity
            // can still carry null Metadata.
            metadata = JsonSerializer.Deserialize<DAMMetadata>(mappedIdentity.Metadata);
        }

        if (mappedIdentity == null)
        {
            return null;
        }

        return new DAMAssetIdentity(
            mappedIdentity.ContentGuid,
            mappedIdentity.ContentLink,
            damAssetIdentityResolver.ToDAMAssetUrl(mappedIdentity.ExternalIdentifier),
            metadata);
    }

    public static string MergeMetadata(this IDAMAssetIdentityResolver damAssetIdentityResolver,
        MappedIdentity mappedIdentity, string mergingMetadata = null)
    {
        DAMMetadata metadata = null;
        if (mappedIdentity != null && mappedIdentity.Metadata != null)
        {
            metadata = JsonSerializer.Deserialize<DAMMetadata>(mappedIdentity.Metadata);
        }

        // With nothing stored, or no trackings stored, the incoming string is returned as is; a
        // null or blank one returns the stored string, which is then kept.
        if (metadata == null || metadata.Trackings == null || !metadata.Trackings.Any())
        {
            return string.IsNullOrWhiteSpace(mergingMetadata) ? mappedIdentity?.Metadata : mergingMetadata;
        }

        DAMMetadata newMetadata = null;
        if (!string.IsNullOrWhiteSpace(mergingMetadata))
        {
            newMetadata = JsonSerializer.Deserialize<DAMMetadata>(mergingMetadata);
        }

        // A blank incoming string leaves the stored metadata unchanged; it is only re-serialized.
        if (newMetadata != null)
        {
            string originalAssetId = !string.IsNullOrWhiteSpace(newMetadata.OriginalAssetId)
                ? newMetadata.OriginalAssetId
                : metadata.OriginalAssetId;
            // Title, Type and DAMAssetInfo are taken from the incoming metadata even when they are
            // null there; only Trackings are kept from the stored metadata. Example: stored {Title
            // "A", Trackings [t1], OriginalAssetId "7"} merged with incoming {Title "B",
            // OriginalAssetId ""} gives Title "B", Trackings [t1], OriginalAssetId "7".
            metadata = new DAMMetadata(newMetadata.Title, newMetadata.Type, metadata.Trackings, newMetadata.DAMAssetInfo)
                {OriginalAssetId = originalAssetId};
        }

        return JsonSerializer.Serialize(metadata);
    }

    public static string GetAssetName(this IDAMAssetIdentityResolver damAssetIdentityResolver,
        DAMAssetIdentity assetIdentity)
    {
        if (assetIdentity == null || assetIdentity.Metadata == null)
        {
            return string.Empty;
        }

        return assetIdentity.Metadata.Title ?? Path.GetFileName(assetIdentity.DAMAssetUri.AbsolutePath);
    }

    public static string MergeMetadata(this IDAMAssetIdentityResolver damAssetIdentityResolver,
        MappedIdentity mappedIdentity, DamAssetInfoBase damAssetInfo, string originalAssetId = null)
    {
        // The identity and its Metadata must be non-null, since deserializing a null string
        // throws. A stored JSON "null" yields null, which is replaced with empty metadata below.
        DAMMetadata metadata = JsonSerializer.Deserialize<DAMMetadata>(mappedIdentity.Metadata);
        if (metadata == null)
        {
            metadata = new DAMMetadata();
        }

        string originalAssetIdForMerge = !string.IsNullOrWhiteSpace(originalAssetId)
            ? originalAssetId
            : metadata.OriginalAssetId;
        // Title, Type and Trackings are kept, and the asset info is replaced by the argument, even
        // when that argument is null.
        DAMMetadata mergedMetadata = new DAMMetadata(metadata.Title, metadata.Type, metadata.Trackings, damAssetInfo)
            {OriginalAssetId = originalAssetIdForMerge};
        return JsonSerializer.Serialize(mergedMetadata);
    }
}
