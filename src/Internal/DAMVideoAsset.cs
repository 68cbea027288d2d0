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
    [ContentType(DisplayName = "Video asset from DAM",
        Description = "Used by the DAM integration, cannot be edited",
        GUID = ContentTypeGuid,
        AvailableInEditMode = false)]
    [AdministrationSettings(Visible = false)]
    public class DAMVideoAsset : VideoData, IDAMAsset
    {
        /// <summary>
        /// The Guid for the content type
        /// </summary>
        public const string ContentTypeGuid = "4b965a17-ab29-4e3a-b3b4-1bfa5a8b1559";

        /// <inheritdoc />
        [Ignore]
        public Uri DAMUrl { get; set; }
    }
}
