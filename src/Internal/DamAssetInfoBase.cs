/*
 * Asset details carried inside DAMMetadata and serialized with it. Width and Height are strings
 * here, unlike the integer sizes on renditions. Renditions and FocalPoint may be null.
 */
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.DataAnnotations;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal;

public class DamAssetInfoBase
{
    public string AssetId { get; set; }
    public string Title { get; set; }
    public string Url { get; set; }
    public string Width { get; set; }
    public string Height { get; set; }
    public string Description { get; set; }
    public string AltText { get; set; }
    public string MimeType { get; set; }
    public string VersionId { get; set; }
    public IEnumerable<DamAssetRenditionBase> Renditions { get; set; }
    public DamAssetFocalPoint FocalPoint { get; set; }
}
