/*
 * Immutable pairing of a content identity with its asset address and parsed metadata.
 */
using EPiServer.Core;

namespace EPiServer.Cms.WelcomeIntegration.Core;

public record DAMAssetIdentity(Guid ContentGuid, ContentReference ContentLink, Uri DAMAssetUri,
    DAMMetadata Metadata);
