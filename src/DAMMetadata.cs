/*
 * Asset metadata stored as JSON on a mapped identity. Every part is optional, and OriginalAssetId
 * can be set only through an initializer.
 */
using System.Text.Json;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;

namespace EPiServer.Cms.WelcomeIntegration.Core;

public record DAMMetadata(string Title = null, DAMAssetType? Type = default, IList<TrackingData> Trackings = null,
    DamAssetInfoBase DAMAssetInfo = null)
{
    public string OriginalAssetId { get; init; }
}

public record TrackingData(string ContentUsageGuid, string ContentUri, string TrackingId);
