using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Xunit;

namespace DAMCore.Tests;

public class ContentTests
{
    [Fact]
    public void AddDAMCoreRegistersOnceHoweverOftenItRuns()
    {
        IServiceCollection services = null;
        // The collection is captured so the descriptors themselves can be counted; a duplicate
        // registration would still resolve to one instance through GetRequiredService, so checking
        // only the container would miss it.
        using var host = new EPiServer.CmsHost(s => services = s.AddDAMCore().AddDAMCore());
        var container = host.Services;

        // Providers is keyed by name, so this checks that the single "dam" entry creates a
        // DAMContentProvider.
        Assert.Equal(typeof(DAMContentProvider), Assert.Single(container.GetRequiredService<IOptions<ContentOptions>>().Value.Providers, p => p.Key == "dam").Value.ProviderType);
        Assert.IsType<DAMOutgoingUrlRewriter>(Assert.Single(container.GetServices<IHostedService>()));
        Assert.Single(services, s => s.ServiceType == typeof(IDAMAssetIdentityResolver) && s.Lifetime == ServiceLifetime.Singleton);
        Assert.Single(services, s => s.ServiceType == typeof(IDAMAssetService) && s.Lifetime == ServiceLifetime.Singleton);
    }

    [Theory]
    [InlineData(DAMAssetType.Image, typeof(DAMImageAsset))]
    [InlineData(DAMAssetType.Video, typeof(DAMVideoAsset))]
    [InlineData(DAMAssetType.RawFile, typeof(DAMAsset))]
    public void AssetLoadsAsReadOnlyPublishedMedia(DAMAssetType type, Type contentType)
    {
        using var host = TestHost.Start();
        var url = "http://library.test/files/My_Photo.jpg";
        var identity = host.Map(url, new DAMMetadata(Type: type));

        var content = (MediaData)host.Get<IContentLoader>().Get<IContent>(identity.ContentLink);

        Assert.IsType(contentType, content);
        Assert.True(content.IsReadOnly);
        Assert.Equal(VersionStatus.Published, content.Status);
        Assert.Equal(new AccessControlEntry(EveryoneRole.RoleName, AccessLevel.Read), Assert.Single(content.GetContentSecurityDescriptor().Entries));
        // The route segment comes from the host's segment generator: "My_Photo.jpg" is lowercased
        // to "my_photo.jpg", and since '_' and '.' are allowed characters no '-' is inserted.
        Assert.Equal(("My_Photo.jpg", "my_photo.jpg", identity.ContentGuid), (content.Name, content.RouteSegment, content.ContentGuid));
        Assert.Equal(new Uri(url), ((IDAMAsset)content).DAMUrl);
        // No version or hash segment sits between the container path and the file name, the same
        // shape as the last case of the blob-ID test.
        Assert.Equal($"{content.BinaryDataContainer.AbsolutePath}/My_Photo.jpg", content.BinaryData.ID.AbsolutePath);
        // The first DAMMetadata argument, "Titled" here, becomes the content name in place of the
        // file name taken from the URL.
        Assert.Equal("Titled", host.Get<IContentLoader>().Get<IContent>(host.Map("http://library.test/x.jpg", new DAMMetadata("Titled", type)).ContentLink).Name);
    }

    [Fact]
    public void UntypedAssetThrowsAndUnknownReferenceGivesNull()
    {
        using var host = TestHost.Start();
        var loader = host.Get<IContentLoader>();

        // A URL mapped without metadata has no asset type, and loading it throws rather than
        // giving a default media class.
        Assert.Throws<InvalidOperationException>(() => loader.Get<IContent>(host.Map("http://library.test/bare.jpg").ContentLink));
        // An unmapped reference under the "dam" provider gives false from TryGet instead of an
        // exception.
        Assert.False(loader.TryGet<IContent>(new ContentReference(999, "dam"), out _));
    }

    [Fact]
    public void BlobIdCarriesTheVersionIdElseAHashOfTheUrl()
    {
        var container = new Uri("blob://media/abc");

        // The version id is trimmed and its inner space escaped: " v 2 " gives the segment
        // "v%202".
        Assert.Equal("/abc/v%202/a.jpg", DAMContentProvider.CreateBinaryDataId(container, "a.jpg", new DamAssetInfoBase { VersionId = " v 2 " }).AbsolutePath);
        // Without a version id, a 16-hex-digit segment derived from the URL takes its place.
        Assert.Matches("^/abc/[0-9a-f]{16}/a.jpg$", DAMContentProvider.CreateBinaryDataId(container, "a.jpg", new DamAssetInfoBase { Url = "http://x/a.jpg" }).AbsolutePath);
        Assert.Equal("/abc/a.jpg", DAMContentProvider.CreateBinaryDataId(container, "a.jpg", new DamAssetInfoBase()).AbsolutePath);
    }

    [Fact]
    public async Task BlobReadsTheAssetBytesFromTheLibrary()
    {
        using var server = new AssetServer();
        using var host = TestHost.Start();
        var blob = LoadBlob(host, server.Base + "photo.jpg");

        using var stream = new MemoryStream();
        blob.OpenRead().CopyTo(stream);
        var file = await blob.AsFileInfoAsync();
        var types = (await blob.ResolveContentType(), await blob.ResolveContentType());

        Assert.Equal(AssetServer.Body, stream.ToArray());
        Assert.Equal(("photo.jpg", AssetServer.Body.LongLength), (file.Name, file.Length));
        Assert.Equal((AssetServer.ContentType, AssetServer.ContentType), types);
        // Two ResolveContentType calls and one HEAD request show that later lookups reuse the
        // first answer instead of asking the server again.
        Assert.Equal(1, server.HeadRequests);
    }

    [Fact]
    public async Task ErrorStatusFromTheLibraryThrows()
    {
        using var server = new AssetServer();
        using var host = TestHost.Start();
        var blob = LoadBlob(host, server.Base + "missing/photo.jpg");

        // Each of the three ways of reading the blob surfaces the library's error status as an
        // HttpRequestException rather than empty data.
        Assert.Throws<HttpRequestException>(() => blob.OpenRead());
        await Assert.ThrowsAsync<HttpRequestException>(() => blob.AsFileInfoAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => blob.ResolveContentType());
    }

    [Fact]
    public void AssetLinksPointAtTheLibraryWhileTheRewriterRuns()
    {
        // Not in a using block, because the test disposes the host partway through to see links
        // after the rewriter has stopped.
        var host = TestHost.Start();
        var url = "http://library.test/files/photo.jpg";
        var asset = host.Map(url, new DAMMetadata(Type: DAMAssetType.Image)).ContentLink;
        var resolver = host.Get<UrlResolver>();

        Assert.Equal(url, resolver.GetUrl(asset));
        // A reference the rewriter does not handle keeps the host's own link, with the trailing
        // slash the URL resolver appends.
        Assert.Equal("/link/1000/", resolver.GetUrl(new ContentReference(1000)));
        var gone = host.Map("http://library.test/files/gone.jpg", new DAMMetadata(Type: DAMAssetType.Image)).ContentLink;
        host.Get<IDAMAssetService>().Delete(gone);
        // After Delete, the asset's link falls back to the host's own URL.
        Assert.Equal($"/link/{gone}/", resolver.GetUrl(gone));
        host.Dispose();
        // Dispose stops the hosted services, so the rewriter no longer changes links even for an
        // asset that is still mapped.
        Assert.Equal($"/link/{asset}/", resolver.GetUrl(asset));
    }

    private static DAMBlob LoadBlob(EPiServer.CmsHost host, string url) =>
        (DAMBlob)((MediaData)host.Get<IContentLoader>().Get<IContent>(host.Map(url, new DAMMetadata(Type: DAMAssetType.Image)).ContentLink)).BinaryData;
}
