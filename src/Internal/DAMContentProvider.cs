/*
 * Serves DAM assets as read-only CMS media that are built on each load. The identity resolver
 * supplies guid, link, URI and metadata for a reference. The metadata type picks the image, video
 * or raw-file content type, and the content factory creates an instance that is filled in and then
 * frozen. Binary data is a DAMBlob that downloads from the asset URL. Its blob id carries the
 * version token, so a changed asset gets a new id.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Web;
using System;
using System.IO;
using System.Net.Http;
using EPiServer.Construction;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    /// <summary>
    /// <see cref="ContentProvider"/> for resolving assets managed by the DAM
    /// </summary>
    internal class DAMContentProvider : ContentProvider
    {
        private readonly IDAMAssetIdentityResolver _identityResolver;
        private readonly IContentFactory _contentFactory;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IUrlSegmentGenerator _urlSegmentGenerator;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// The provider key for the DAM provider
        /// </summary>
        public const string DAMProviderKey = "dam";

        /// <summary>
        /// Initializes a new <see cref="DAMContentProvider"/>
        /// </summary>
        public DAMContentProvider(IDAMAssetIdentityResolver identityResolver, IContentFactory contentFactory, IContentTypeRepository contentTypeRepository, IUrlSegmentGenerator urlSegmentGenerator, HttpClient httpClient)
        {
            _identityResolver = identityResolver;
            _contentFactory = contentFactory;
            _contentTypeRepository = contentTypeRepository;
            _urlSegmentGenerator = urlSegmentGenerator;
            _httpClient = httpClient;
        }

        /// <inheritdoc />
        protected override IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector)
        {
            // An unknown reference yields null rather than an exception.
            var assetIdentity = _identityResolver.Get(contentLink);
            if (assetIdentity == null)
            {
                return null;
            }

            // Missing metadata, or a type other than the three listed, throws
            // InvalidOperationException.
            return assetIdentity.Metadata?.Type switch
            {
                DAMAssetType.Image => CreateContent<DAMImageAsset>(assetIdentity, assetIdentity.Metadata.Title),
                DAMAssetType.Video => CreateContent<DAMVideoAsset>(assetIdentity, assetIdentity.Metadata.Title),
                DAMAssetType.RawFile => CreateContent<DAMAsset>(assetIdentity, assetIdentity.Metadata.Title),
                _ => throw new InvalidOperationException("Unexpected metadata type argument.")
            };
        }

        private IContent CreateContent<T>(DAMAssetIdentity assetIdentity, string assetName)
            where T : MediaData, IDAMAsset
        {
            var contentType = _contentTypeRepository.Load(typeof(T));
            var content = (T)_contentFactory.CreateContent(contentType);
            AssignProperties(assetIdentity, contentType, content, assetName);
            // Properties cannot be assigned after this call, so AssignProperties must complete
            // first.
            content.MakeReadOnly();

            return content;
        }

        private void AssignProperties<T>(DAMAssetIdentity assetIdentity, ContentType contentType, T asset, string assetName)
            where T : MediaData, IDAMAsset
        {
            // Grants read access to the Everyone role on every loaded asset.
            asset.GetContentSecurityDescriptor().AddEntry(new AccessControlEntry(EveryoneRole.RoleName, AccessLevel.Read));
            asset.Status = VersionStatus.Published;
            // Published status with a start date of today lets the item be shown as published;
            // Saved also takes today's date.
            asset.StartPublish = asset.Saved = DateTime.Today;
            asset.ContentGuid = assetIdentity.ContentGuid;
            asset.ContentLink = assetIdentity.ContentLink;
            // The metadata title is used first, else the file name from the URI path, e.g.
            // .../files/report.pdf gives report.pdf.
            asset.Name = assetName ?? Path.GetFileName(assetIdentity.DAMAssetUri.AbsolutePath);
            asset.ContentTypeID = contentType.ID;
            asset.RouteSegment = _urlSegmentGenerator.Create(asset.Name);
            asset.DAMUrl = assetIdentity.DAMAssetUri;
            // The blob id encodes the version token while the blob downloads from DAMUrl.
            asset.BinaryData = new DAMBlob(_httpClient, CreateBinaryDataId(asset.BinaryDataContainer, asset.Name, assetIdentity.Metadata?.DAMAssetInfo),  asset.DAMUrl);
        }

        /// <summary>
        /// Example: container path /BinaryData/abc, name photo.jpg and VersionId "v 2" give
        /// /BinaryData/abc/v%202/photo.jpg; without VersionId or Url it is
        /// /BinaryData/abc/photo.jpg. The path is absolute, so it replaces the container's path but
        /// keeps its scheme and host.
        /// </summary>
        internal static Uri CreateBinaryDataId(Uri container, string name, DamAssetInfoBase assetInfo)
        {
            var version = DAMAssetVersionToken.Get(assetInfo);
            var path = version is null
                ? $"{container.AbsolutePath}/{name}"
                : $"{container.AbsolutePath}/{version}/{name}";

            return new Uri(container, path);
        }
    }
}
