/*
 * Keeps DAM metadata stored on identity mappings in step with asset information from the library,
 * and removes mappings either by content or by original asset id. Each public save overload looks
 * up a mapped identity from a content reference or guid and does nothing when none exists. The
 * shared private overload merges the new info into the stored metadata, saves it, and evicts
 * cached content when the version token changes. DeleteByAssetId scans every mapping under the DAM
 * provider key and records which content links to each match before the mappings are deleted. It
 * then passes that map to an optional callback.
 */
using EPiServer.DataAbstraction;
using EPiServer.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    /// <summary>
    /// Provides methods for adding, removing, updating, deleting and getting DAM asset information.
    /// </summary>
    public class DamAssetService : IDAMAssetService
    {
        /// <summary>
        /// Owns the mapped identities and their JSON metadata; every read, save and delete in this
        /// class goes through it.
        /// </summary>
        private readonly IdentityMappingService _identityMappingService;
        /// <summary>
        /// Turns a mapped identity into a DAM asset identity and performs the metadata merge.
        /// </summary>
        private readonly IDAMAssetIdentityResolver _damAssetIdentityResolver;
        private readonly IContentSoftLinkRepository _contentSoftLinkRepository;
        /// <summary>
        /// Used only when a saved asset's version token differs from the stored one.
        /// </summary>
        private readonly IContentCacheRemover _contentCacheRemover;

        /// <summary>
        /// Initializes a new instance of the <see cref="DamAssetService"/> class.
        /// </summary>
        /// <param name="identityMappingService">The identity mapping service.</param>
        /// <param name="damAssetIdentityResolver">The DAM asset identity resolver.</param>
        /// <param name="contentSoftLinkRepository">The soft link repository.</param>
        /// <param name="contentCacheRemover">Removes cached content locally and sends remote removal messages between front-end instances.</param>
        public DamAssetService(
            IdentityMappingService identityMappingService, 
            IDAMAssetIdentityResolver damAssetIdentityResolver, 
            IContentSoftLinkRepository contentSoftLinkRepository,
            IContentCacheRemover contentCacheRemover)
        {
            _identityMappingService = identityMappingService;
            _damAssetIdentityResolver = damAssetIdentityResolver;
            _contentSoftLinkRepository = contentSoftLinkRepository;
            _contentCacheRemover = contentCacheRemover;
        }

        /// <inheritdoc />
        public IEnumerable<SoftLink> GetDamSoftLinks(ContentReference contentReference)
        {
            // The provider name comparison against DAMContentProvider.DAMProviderKey is
            // case-sensitive; a null from Load flows through as null, not as an empty sequence.
            var links = _contentSoftLinkRepository.Load(contentReference);
            return links?.Where(p => p.ReferencedContentLink.ProviderName == DAMContentProvider.DAMProviderKey);
        }

        /// <inheritdoc />
        public void SaveDamAssetInfo(ContentReference contentReference, DamAssetInfoBase damAssetInfo)
        {
            // With no mapping there is nothing to update, so the call returns without saving or
            // raising an error.
            var mappedIdentity = _identityMappingService.Get(contentReference);
            if (mappedIdentity != null)
            {
                SaveDamAssetInfo(mappedIdentity, damAssetInfo);
            }
        }

        /// <inheritdoc />
        public void SaveDamAssetInfo(ContentReference contentReference, DamAssetInfoBase damAssetInfo, string originalAssetId)
        {
            // Same lookup as the two-argument overload; originalAssetId travels on to
            // MergeMetadata, and HasMatchingOriginalAssetId later compares against a value of that
            // name in the stored metadata.
            var mappedIdentity = _identityMappingService.Get(contentReference);
            if (mappedIdentity != null)
            {
                SaveDamAssetInfo(mappedIdentity, damAssetInfo, originalAssetId);
            }
        }

        /// <inheritdoc />
        public void SaveDamAssetInfo(Guid contentGuid, DamAssetInfoBase damAssetInfo)
        {
            var mappedIdentity = _identityMappingService.Get(contentGuid);
            if (mappedIdentity != null)
            {
                SaveDamAssetInfo(mappedIdentity, damAssetInfo);
            }
        }

        /// <inheritdoc />
        public void Delete(ContentReference contentReference)
        {
            // Only the mapping is removed here; soft links and cached content are left untouched.
            var mappedIdentity = _identityMappingService.Get(contentReference);
            if (mappedIdentity != null)
            {
                _identityMappingService.Delete(new []{ mappedIdentity.ContentGuid});
            }
        }

        /// <inheritdoc />
        public void Delete(IEnumerable<Guid> contentGuids)
        {
            _identityMappingService.Delete(contentGuids);
        }

        /// <inheritdoc />
        public IReadOnlyDictionary<Guid, IReadOnlyList<ContentReference>> DeleteByAssetId(
            Guid assetId, 
            Action<IReadOnlyDictionary<Guid, IReadOnlyList<ContentReference>>> onDeleted = null)
        {
            // The "N" format is 32 hex digits without hyphens, which is the form compared
            // case-insensitively against OriginalAssetId.
            var assetIdString = assetId.ToString("N");
            // Every DAM mapping is listed and its metadata deserialised, so cost grows with the
            // number of DAM mappings; ToList fixes the matched set so the dictionary and the
            // delete see the same items.
            var mappedIdentities = _identityMappingService.List(DAMContentProvider.DAMProviderKey)
                .Where(m => HasMatchingOriginalAssetId(m, assetIdString))
                .ToList();

            // When nothing matched, no delete is issued and the callback is not invoked.
            if (mappedIdentities.Count == 0)
            {
                // Return empty dictionary if nothing was deleted
                return new Dictionary<Guid, IReadOnlyList<ContentReference>>();
            }

            // Map the deleted assets to the content that references them
            var deletedAssetsDictionary = mappedIdentities.ToDictionary(
                m => m.ContentGuid,
                m => _contentSoftLinkRepository.Load(m.ContentLink, true)
                    .Select(link => link.OwnerContentLink)
                    .Where(link => !ContentReference.IsNullOrEmpty(link))
                    .ToList() as IReadOnlyList<ContentReference>
            );

            // Delete the assets
            _identityMappingService.Delete(mappedIdentities.Select(m => m.ContentGuid));

            // The callback runs only when at least one mapping matched, and only after the delete
            // has been issued.
            onDeleted?.Invoke(deletedAssetsDictionary);

            return deletedAssetsDictionary;
        }

        /// <summary>
        /// Null, empty or malformed JSON metadata counts as no match instead of failing, so one bad
        /// row cannot stop the DeleteByAssetId scan.
        /// </summary>
        private static bool HasMatchingOriginalAssetId(MappedIdentity mappedIdentity, string assetId)
        {
            if (string.IsNullOrEmpty(mappedIdentity.Metadata))
            {
                return false;
            }

            try
            {
                var metadata = System.Text.Json.JsonSerializer.Deserialize<DAMMetadata>(mappedIdentity.Metadata);
                // The null check covers JSON that deserialises to null; a missing OriginalAssetId
                // never equals the non-null id string.
                return string.Equals(metadata?.OriginalAssetId, assetId, StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the resolver cannot map the identity.
        /// </summary>
        private void SaveDamAssetInfo(MappedIdentity mappedIdentity, DamAssetInfoBase assetInfo, string originalAssetId = null)
        {
            var damAssetIdentity = _damAssetIdentityResolver.Map(mappedIdentity);
            if (damAssetIdentity != null)
            {
                // Starts as the caller's object and is only ever replaced by a copy, so the
                // caller's info is never changed by the asset id override.
                var infoForMetadataMerge = assetInfo;
                // Asset id preference: the id already in stored metadata first, then one derived
                // from the DAM URI; either one overrides the incoming info's own AssetId.
                var assetId = damAssetIdentity.Metadata?.DAMAssetInfo?.AssetId;
                if (string.IsNullOrWhiteSpace(assetId))
                {
                    assetId = ResolveAssetIdFromDamUri(damAssetIdentity.DAMAssetUri);
                }

                // When neither source gives an id, the incoming info is merged as it is, with
                // whatever AssetId it carries.
                if (!string.IsNullOrWhiteSpace(assetId))
                {
                    infoForMetadataMerge = CreateAssetInfoForMetadataMerge(assetInfo, assetId);
                }

                var metaData = _damAssetIdentityResolver.MergeMetadata(mappedIdentity, infoForMetadataMerge, originalAssetId);

                // Saved before the cache check, so content reloaded after the eviction reads the
                // new metadata.
                _identityMappingService.SaveMetadata(mappedIdentity.ContentGuid, metaData);

                // The old token comes from metadata read before the merge. For example, a stored
                // VersionId "v1" and an incoming "v2" give different tokens and evict the content.
                // Identical info, or a mapping without a ContentLink, leaves the cache alone.
                if (!ContentReference.IsNullOrEmpty(mappedIdentity.ContentLink)
                    && DAMAssetVersionToken.Get(damAssetIdentity.Metadata?.DAMAssetInfo) != DAMAssetVersionToken.Get(infoForMetadataMerge))
                {
                    _contentCacheRemover.Remove(mappedIdentity.ContentLink);
                }
            }
        }

        /// <summary>
        /// Copies every field except AssetId; FocalPoint gets a fresh instance, while Renditions is
        /// assigned as it is.
        /// </summary>
        private static DamAssetInfoBase CreateAssetInfoForMetadataMerge(DamAssetInfoBase source, string assetId)
        {
            return new DamAssetInfoBase
            {
                AssetId = assetId,
                Title = source.Title,
                Url = source.Url,
                Width = source.Width,
                Height = source.Height,
                Description = source.Description,
                AltText = source.AltText,
                MimeType = source.MimeType,
                VersionId = source.VersionId,
                Renditions = source.Renditions,
                FocalPoint = source.FocalPoint == null
                    ? null
                    : new DamAssetFocalPoint
                    {
                        X = source.FocalPoint.X,
                        Y = source.FocalPoint.Y
                    }
            };
        }

        /// <summary>
        /// A last segment that parses as a guid is returned exactly as written, hyphens included.
        /// The base64 branch instead returns the 32-digit N form.
        /// </summary>
        private static string ResolveAssetIdFromDamUri(Uri damAssetUri)
        {
            if (damAssetUri.Segments.Length == 0)
            {
                return null;
            }

            // Trimming '/' makes ".../abc/" and ".../abc" give the same segment; a root-only path
            // becomes empty and returns null.
            var lastSegment = damAssetUri.Segments[^1].Trim('/');
            if (string.IsNullOrWhiteSpace(lastSegment))
            {
                return null;
            }

            if (Guid.TryParse(lastSegment, out _))
            {
                return lastSegment;
            }

            // Any other segment is read as base64 text of the form key=guid. Only the piece after
            // the first '=' is parsed. Text with no '=' or with a non-guid there ends with null.
            try
            {
                var decodedUriSegment = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(lastSegment));
                var assetNamespaceSegments = decodedUriSegment.Split('=');
                if (assetNamespaceSegments.Length >= 2 && Guid.TryParse(assetNamespaceSegments[1], out var assetNamespace))
                {
                    return assetNamespace.ToString("N");
                }
            }
            catch (FormatException)
            {
            }

            // Invalid base64 lands in the empty catch and also ends here with null.
            return null;
        }
    }
}
