/*
 * Exercises how DAM asset URLs map to content identities under the "dam" provider. Each test
 * starts its own host, so no mappings carry over between tests. The tests look identities up by
 * URL, GUID or reference, then merge later metadata and asset info into what is already stored.
 * They also check that a changed version evicts cached content, that soft links are filtered to
 * assets, and that mappings can be deleted by reference, by GUID or by asset id. TestHost.Map
 * serializes the DAMMetadata to JSON before handing it to the resolver.
 */
using System.Text.Json;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Xunit;

namespace DAMCore.Tests;

public class IdentityTests
{
    /// <summary>
    /// Single asset URL for tests that need one mapping; tests needing a second identity use a
    /// different path so it gets its own GUID.
    /// </summary>
    private const string Url = "http://library.test/assets/photo.jpg";

    [Fact]
    public void AssetUrlMapsToOneIdentityWithItsMetadata()
    {
        using var host = TestHost.Start();

        var identity = host.Map(Url, new DAMMetadata("Photo", DAMAssetType.Image));
        // Mapping the same URL again must return the existing GUID and reference rather than add a
        // mapping, which the single entry in the mapping list confirms below.
        var again = host.Map(Url, new DAMMetadata("Photo", DAMAssetType.Image));

        Assert.NotEqual(Guid.Empty, identity.ContentGuid);
        Assert.Equal("dam", identity.ContentLink.ProviderName);
        Assert.Equal(new Uri(Url), identity.DAMAssetUri);
        Assert.Equal(("Photo", DAMAssetType.Image), (identity.Metadata.Title, identity.Metadata.Type));
        Assert.Equal((identity.ContentGuid, identity.ContentLink), (again.ContentGuid, again.ContentLink));
        Assert.Single(host.Get<IdentityMappingService>().List("dam"));
        Assert.Equal("Photo", host.Get<IDAMAssetIdentityResolver>().Get(new Uri(Url)).Metadata.Title);
        // With the third argument false, an unmapped URL gives null instead of a new identity.
        Assert.Null(host.Get<IDAMAssetIdentityResolver>().Get(new Uri("http://library.test/other.jpg"), null, false));
    }

    [Fact]
    public void IdentityIsFoundByGuidAndByReferenceWithItsUrlDecoded()
    {
        using var host = TestHost.Start();
        var resolver = host.Get<IDAMAssetIdentityResolver>();
        // The space and query check that the URI read back by GUID equals the one that was mapped.
        var url = new Uri("http://library.test/a b/report.pdf?x=1&y=2#page");
        // Metadata can also be passed as a JSON string; only Type is set here, so there is no
        // title.
        var mapped = resolver.Get(url, JsonSerializer.Serialize(new DAMMetadata(Type: DAMAssetType.RawFile)));

        Assert.Equal(url, resolver.Get(mapped.ContentGuid).DAMAssetUri);
        Assert.Equal(DAMAssetType.RawFile, resolver.Get(mapped.ContentLink).Metadata.Type);
        // Without a title the name comes from the last path segment, here report.pdf; with a
        // title, as on the next line, the title is used.
        Assert.Equal("report.pdf", resolver.GetAssetName(mapped));
        Assert.Equal("Report", resolver.GetAssetName(host.Map(Url, new DAMMetadata("Report"))));
        // Unknown GUIDs and unknown dam references both resolve to null rather than throwing.
        Assert.Null(resolver.Get(Guid.NewGuid()));
        Assert.Null(resolver.Get(new ContentReference(999, "dam")));
    }

    [Fact]
    public void NewMetadataKeepsStoredTrackingsAndOriginalAssetId()
    {
        using var host = TestHost.Start();
        var trackings = new List<TrackingData> { new("usage", "content", "tracking") };
        // The stored metadata holds trackings and OriginalAssetId 7; the update supplies no
        // trackings and only a whitespace id.
        host.Map(Url, new DAMMetadata("Old", DAMAssetType.Image, trackings) { OriginalAssetId = "7" });

        var merged = host.Map(Url, new DAMMetadata("New", DAMAssetType.Video) { OriginalAssetId = " " }).Metadata;

        // Title and Type take the new values, while OriginalAssetId keeps 7 because the incoming
        // value is blank.
        Assert.Equal(("New", DAMAssetType.Video, "7"), (merged.Title, merged.Type, merged.OriginalAssetId));
        Assert.Equal(trackings, merged.Trackings);
    }

    [Fact]
    public void SaveDamAssetInfoMergesTheInfoUnderTheAssetIdOfTheUrl()
    {
        using var host = TestHost.Start();
        var service = host.Get<IDAMAssetService>();
        var assetGuid = Guid.NewGuid();
        // The URL ends in a GUID, which is what the stored asset id is expected to become.
        var identity = host.Map($"http://library.test/assets/{assetGuid}", new DAMMetadata("Photo", DAMAssetType.Image));

        // The incoming AssetId is replaced by the GUID from the URL, the info's Title is stored
        // under DAMAssetInfo, and the mapping's own Title stays Photo.
        service.SaveDamAssetInfo(identity.ContentLink, new DamAssetInfoBase { AssetId = "incoming", Title = "Info" });

        var metadata = host.Get<IDAMAssetIdentityResolver>().Get(identity.ContentGuid).Metadata;
        Assert.Equal(("Photo", "Info", assetGuid.ToString()), (metadata.Title, metadata.DAMAssetInfo.Title, metadata.DAMAssetInfo.AssetId));
    }

    [Fact]
    public void AssetIdComesFromStoredInfoElseFromTheUrlElseFromTheIncomingInfo()
    {
        using var host = TestHost.Start();
        var service = host.Get<IDAMAssetService>();
        var resolver = host.Get<IDAMAssetIdentityResolver>();
        var assetGuid = Guid.NewGuid();
        // Base64 of ns= followed by a GUID, used as the last URL segment; the expected asset id is
        // that GUID in N format, without hyphens.
        var encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"ns={assetGuid}"));
        // Three mappings, one per rule: an already stored AssetId, a base64 segment carrying a
        // GUID, and a plain file name that yields no id.
        var stored = host.Map(Url, new DAMMetadata(DAMAssetInfo: new DamAssetInfoBase { AssetId = "stored" }));
        var base64 = host.Map($"http://library.test/assets/{encoded}", new DAMMetadata());
        var plain = host.Map("http://library.test/assets/plain.jpg", new DAMMetadata());

        service.SaveDamAssetInfo(stored.ContentGuid, new DamAssetInfoBase { AssetId = "incoming" });
        service.SaveDamAssetInfo(base64.ContentGuid, new DamAssetInfoBase { AssetId = "incoming" });
        service.SaveDamAssetInfo(plain.ContentGuid, new DamAssetInfoBase { AssetId = "incoming" });

        string AssetId(DAMAssetIdentity identity) => resolver.Get(identity.ContentGuid).Metadata.DAMAssetInfo.AssetId;
        Assert.Equal("stored", AssetId(stored));
        Assert.Equal(assetGuid.ToString("N"), AssetId(base64));
        // plain.jpg has no stored id and no GUID in its URL, so the incoming id is kept.
        Assert.Equal("incoming", AssetId(plain));
    }

    [Fact]
    public void ChangedVersionEvictsCachedContentAndTheSameVersionDoesNot()
    {
        using var host = TestHost.Start();
        var loader = host.Get<IContentLoader>();
        var identity = host.Map(Url, new DAMMetadata(Type: DAMAssetType.Image));
        // First load, held for comparison with the loads after the version changes.
        var first = loader.Get<IContent>(identity.ContentLink);

        // A new VersionId evicts the cached item, so the next load returns a fresh instance whose
        // binary URI contains the version.
        host.Get<IDAMAssetService>().SaveDamAssetInfo(identity.ContentLink, new DamAssetInfoBase { VersionId = "v1" });
        var second = loader.Get<IContent>(identity.ContentLink);
        // Saving the same VersionId again must not evict, which the Assert.Same below checks.
        host.Get<IDAMAssetService>().SaveDamAssetInfo(identity.ContentLink, new DamAssetInfoBase { VersionId = "v1" });

        Assert.NotSame(first, second);
        Assert.Same(second, loader.Get<IContent>(identity.ContentLink));
        Assert.Contains("/v1/", ((MediaData)second).BinaryData.ID.AbsolutePath);
    }

    [Fact]
    public void DeleteRemovesMappingsByReferenceAndByGuid()
    {
        using var host = TestHost.Start();
        var service = host.Get<IDAMAssetService>();
        var byReference = host.Map(Url);
        var byGuid = host.Map("http://library.test/assets/other.jpg");

        // One overload deletes by content reference, the other by a set of GUIDs; together they
        // must leave the provider with no mappings.
        service.Delete(byReference.ContentLink);
        service.Delete(new[] { byGuid.ContentGuid });

        Assert.Empty(host.Get<IdentityMappingService>().List("dam"));
    }

    [Fact]
    public void DeleteByAssetIdDeletesMatchesAndReportsTheContentThatReferencesThem()
    {
        using var host = TestHost.Start();
        var service = host.Get<IDAMAssetService>();
        var assetId = Guid.NewGuid();
        var page = new ContentReference(1000);
        var match = host.Map(Url, new DAMMetadata());
        var other = host.Map("http://library.test/assets/other.jpg", new DAMMetadata());
        // The third argument sets the asset id that DeleteByAssetId matches, written in N format.
        service.SaveDamAssetInfo(match.ContentLink, new DamAssetInfoBase(), assetId.ToString("N"));
        // A mapping with malformed JSON metadata must be passed over without making the search
        // fail.
        host.Get<IdentityMappingService>().SaveMetadata(host.Map("http://library.test/bad.jpg").ContentGuid, "{bad");
        // The page soft-links to the matching asset, so the result lists that page against the
        // asset's GUID.
        host.Get<IContentSoftLinkRepository>().Save(page, new List<SoftLink> { new(page, match.ContentLink) });
        var calls = new List<IReadOnlyDictionary<Guid, IReadOnlyList<ContentReference>>>();

        // The callback receives the same dictionary that is returned; the second call finds
        // nothing left, returns empty and does not call back, so calls ends with one entry.
        var deleted = service.DeleteByAssetId(assetId, calls.Add);
        var none = service.DeleteByAssetId(assetId, calls.Add);

        Assert.Equal(new[] { page }, deleted[match.ContentGuid]);
        Assert.Single(deleted);
        Assert.Same(deleted, Assert.Single(calls));
        Assert.Empty(none);
        Assert.Null(host.Get<IDAMAssetIdentityResolver>().Get(match.ContentGuid));
        Assert.NotNull(host.Get<IDAMAssetIdentityResolver>().Get(other.ContentGuid));
    }

    [Fact]
    public void DamSoftLinksAreTheLinksThatPointAtAssets()
    {
        using var host = TestHost.Start();
        var page = new ContentReference(1000);
        var asset = host.Map(Url).ContentLink;
        // Of the two links, only the one pointing at a mapped asset is returned; the link to 1001
        // is dropped.
        host.Get<IContentSoftLinkRepository>().Save(page, new List<SoftLink> { new(page, asset), new(page, new ContentReference(1001)) });

        var links = host.Get<IDAMAssetService>().GetDamSoftLinks(page);

        Assert.Equal(asset, Assert.Single(links).ReferencedContentLink);
    }
}
