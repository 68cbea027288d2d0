/*
 * Checks how DAM asset mappings travel through the CMS data transfer. The plug-in's initialization
 * modules hook in a handler that writes each referenced asset's GUID, URL and metadata into a zip
 * entry named after the handler type. On import, the handler maps those GUIDs back to their URLs.
 * Most tests start hosts with the modules so the handler is registered. Entry and Package build
 * packages by hand for import edge cases: a missing URL, a URL already mapped, and a malformed
 * GUID.
 */
using System.IO.Compression;
using EPiServer;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DAMCore.Tests;

public class TransferTests
{
    private const string PhotoUrl = "http://library.test/photo.jpg";
    private const string VideoUrl = "http://library.test/clip.mp4";
    /// <summary>
    /// The handler's zip entry is named by its full type name, so tests find or build the entry
    /// with this string.
    /// </summary>
    private static readonly string HandlerEntry = typeof(DAMAssetDataTransferHandler).FullName;

    [Fact]
    public void InitializationModulesHookTheHandlerAndTheRewriterUntilUninitialized()
    {
        // Not wrapped in using, because the test disposes it partway through to check that the
        // hooks are removed.
        var host = new CmsHost(_ => { }, typeof(DAMCoreInitializable).Assembly);
        var asset = host.Map(PhotoUrl, new DAMMetadata(Type: DAMAssetType.Image));
        var page = new ContentReference(1000);
        host.Get<IContentSoftLinkRepository>().Save(page, new List<SoftLink> { new(page, asset.ContentLink) });
        var transfer = host.Get<DataTransfer>();
        var urls = host.Get<UrlResolver>();

        Assert.Contains(asset.ContentGuid.ToString("N"), HandlerData(Export(transfer, page)));
        // While the modules are active, an asset reference resolves to its library URL.
        Assert.Equal(PhotoUrl, urls.GetUrl(asset.ContentLink));
        host.Dispose();
        // After disposal the export has no handler entry and the URL falls back to the permanent
        // link form.
        Assert.Null(Export(transfer, page).GetEntry(HandlerEntry));
        Assert.Equal($"/link/{asset.ContentLink}/", urls.GetUrl(asset.ContentLink));
    }

    [Fact]
    public void ExportTakesAssetsOutOfTheQueueAndWritesTheirMappings()
    {
        using var host = TestHost.Start(withModules: true);
        var (photo, clip, package) = ExportPageWithAssets(host, out var context);

        var data = HandlerData(package);

        // Only the non-asset reference 2000 stays among the implicit contents; the two asset
        // references leave the queue and are written as mappings instead.
        Assert.Equal(new[] { new ContentReference(2000) }, context.ImplicitContents.Select(source => source.ContentLink));
        foreach (var (identity, title) in new[] { (photo, "Photo"), (clip, "Clip") })
        {
            Assert.Contains($"<ContentGuid>{identity.ContentGuid:N}</ContentGuid>", data);
            Assert.Contains($"<DAMAssetUri>{identity.DAMAssetUri}</DAMAssetUri>", data);
            Assert.Contains($"<Title>{title}</Title>", data);
            // Each exported GUID maps to itself in the link map.
            Assert.Equal(identity.ContentGuid, context.LinkGuidMap[identity.ContentGuid]);
        }
    }

    [Fact]
    public void ImportMapsTheAssetsUnderTheirGuids()
    {
        MemoryStream package;
        DAMAssetIdentity photo, clip;
        // Export runs in a host that is disposed before import, so the importing host must rebuild
        // the mappings from the package alone.
        using (var source = TestHost.Start(withModules: true))
        {
            (photo, clip, package) = ExportPageWithAssets(source, out _);
        }

        using var host = TestHost.Start(withModules: true);
        host.Get<DataTransfer>().Import(package);

        var resolver = host.Get<IDAMAssetIdentityResolver>();
        // Each GUID resolves to its original URL, title and type.
        Assert.Equal((photo.DAMAssetUri, "Photo", DAMAssetType.Image), Describe(resolver.Get(photo.ContentGuid)));
        Assert.Equal((clip.DAMAssetUri, "Clip", DAMAssetType.Video), Describe(resolver.Get(clip.ContentGuid)));
    }

    [Fact]
    public void ImportSkipsEntriesWithoutUrlAndLeavesMappedGuidsAlone()
    {
        using var host = TestHost.Start(withModules: true);
        var guid = Guid.NewGuid();
        // The first record has no URL and is skipped; the second maps guid to PhotoUrl.
        var package = Package(Entry(Guid.NewGuid().ToString(), null) + Entry(guid.ToString(), PhotoUrl));
        host.Get<DataTransfer>().Import(package);
        // Changing the title between imports shows whether the second import overwrites an
        // existing mapping.
        host.Map(PhotoUrl, new DAMMetadata("Changed"));

        package.Position = 0;
        host.Get<DataTransfer>().Import(package);

        // Still one mapping under the imported GUID, and the changed title survives.
        Assert.Equal(guid, Assert.Single(host.Get<IdentityMappingService>().List("dam")).ContentGuid);
        Assert.Equal("Changed", host.Get<IDAMAssetIdentityResolver>().Get(guid).Metadata.Title);
    }

    [Fact]
    public void ImportRedirectsAGuidWhoseUrlIsMappedElsewhere()
    {
        using var host = TestHost.Start(withModules: true);
        var existing = host.Map(PhotoUrl);
        var imported = Guid.NewGuid();

        // The imported GUID names a URL that is already mapped, so no second mapping is made and
        // the link map redirects it to the existing GUID.
        var context = host.Get<DataTransfer>().Import(Package(Entry(imported.ToString(), PhotoUrl)));

        Assert.Equal(existing.ContentGuid, context.LinkGuidMap[imported]);
        Assert.Single(host.Get<IdentityMappingService>().List("dam"));
    }

    [Fact]
    public void ImportRefusesABadGuid()
    {
        using var host = TestHost.Start(withModules: true);

        // A ContentGuid that does not parse makes Import throw ArgumentException.
        Assert.Throws<ArgumentException>(() => host.Get<DataTransfer>().Import(Package(Entry("not-a-guid", PhotoUrl))));
    }

    /// <summary>
    /// Maps a photo and a clip, soft-links a page to both and to non-asset reference 2000, exports
    /// the page and rewinds the package for reading.
    /// </summary>
    private static (DAMAssetIdentity, DAMAssetIdentity, MemoryStream) ExportPageWithAssets(CmsHost host,
        out EPiServer.Enterprise.Transfer.IContentTransferContext context)
    {
        var photo = host.Map(PhotoUrl, new DAMMetadata("Photo", DAMAssetType.Image));
        var clip = host.Map(VideoUrl, new DAMMetadata("Clip", DAMAssetType.Video));
        var page = new ContentReference(1000);
        host.Get<IContentSoftLinkRepository>().Save(page, new List<SoftLink>
        {
            new(page, photo.ContentLink), new(page, new ContentReference(2000)), new(page, clip.ContentLink),
        });
        var package = new MemoryStream();
        context = host.Get<DataTransfer>().Export(new[] { page }, package);
        package.Position = 0;
        return (photo, clip, package);
    }

    private static ZipArchive Export(DataTransfer transfer, ContentReference page)
    {
        var package = new MemoryStream();
        transfer.Export(new[] { page }, package);
        return new ZipArchive(package);
    }

    /// <summary>
    /// leaveOpen true keeps the package stream usable after the archive is read.
    /// </summary>
    private static string HandlerData(MemoryStream package) => HandlerData(new ZipArchive(package, ZipArchiveMode.Read, true));

    private static string HandlerData(ZipArchive archive) => new StreamReader(archive.GetEntry(HandlerEntry)!.Open()).ReadToEnd();

    /// <summary>
    /// Builds one handler record; a null url omits the DAMAssetUri element, producing a record
    /// without a URL.
    /// </summary>
    private static string Entry(string guid, string url) =>
        $"<DAMAssetIdentityExportData><ContentGuid>{guid}</ContentGuid>{(url is null ? "" : $"<DAMAssetUri>{url}</DAMAssetUri>")}" +
        "<Metadata><Title>Imported</Title><Type>0</Type></Metadata></DAMAssetIdentityExportData>";

    /// <summary>
    /// Writes the records into the handler entry under an objects root, leaving the stream open and
    /// rewound so Import reads from the start.
    /// </summary>
    private static MemoryStream Package(string entries)
    {
        var package = new MemoryStream();
        using (var archive = new ZipArchive(package, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry(HandlerEntry).Open()))
        {
            writer.Write($"<objects>{entries}</objects>");
        }

        package.Position = 0;
        return package;
    }

    private static (Uri, string, DAMAssetType?) Describe(DAMAssetIdentity identity) =>
        (identity.DAMAssetUri, identity.Metadata.Title, identity.Metadata.Type);
}
