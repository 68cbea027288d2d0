using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.DataAnnotations;
using System;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    /// <summary>
    /// Provides functionality for media within the CMS.
    /// </summary>
    [MediaDescriptor(ExtensionString = DAMContentProvider.DAMProviderKey)]
    [ContentType(DisplayName = "Image asset from DAM",
        Description = "Used by the DAM integration, cannot be edited",
        GUID = ContentTypeGuid,
        AvailableInEditMode = false)]
    [AdministrationSettings(Visible = false)]
    public class DAMImageAsset : ImageData, IDAMAsset
    {
        /// <summary>
        /// The Guid for the content type
        /// </summary>
        public const string ContentTypeGuid = "e00985c3-1b81-47a8-85bc-e9ece31f1409";

        /// <inheritdoc />
        [Ignore]
        public Uri DAMUrl { get; set; }
    }
}
