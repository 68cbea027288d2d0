/*
 * Content type that stands for an external asset inside the CMS. It is hidden from edit mode and
 * from administration, and it claims the "dam" media extension.
 */
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.DataAnnotations;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal;

[ContentType(DisplayName = "Asset from DAM",
    GUID = ContentTypeGuid, Description = "Used by the DAM integration, cannot be edited", AvailableInEditMode = false)]
[AdministrationSettings(Visible = false)]
[MediaDescriptor(ExtensionString = DAMContentProvider.DAMProviderKey)]
public class DAMAsset : MediaData, IDAMAsset
{
    public const string ContentTypeGuid = "3b5b0f7c-2627-41ac-b89d-70a12f01a4ec";

    /// <summary>
    /// [Ignore] keeps DAMUrl out of the stored content properties, so it lives only on the loaded
    /// instance.
    /// </summary>
    [Ignore]
    public Uri DAMUrl { get; set; }
}
