/*
 * Plays the host's part: starts the stand-in host with the plug-in's initialization modules and
 * AddDAMCore, then maps, loads, reads and links each asset URL given as TYPE=URL (TYPE a
 * DAMAssetType name) or as a bare URL, which is mapped with no metadata.
 */
using System.Text.Json;
using EPiServer;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Core;
using EPiServer.Core.Routing;
using Microsoft.Extensions.DependencyInjection;

using var host = new CmsHost(services => services.AddDAMCore(), typeof(DAMCoreInitializable).Assembly);
var resolver = host.Services.GetRequiredService<IDAMAssetIdentityResolver>();
var loader = host.Services.GetRequiredService<IContentLoader>();
var urls = host.Services.GetRequiredService<UrlResolver>();

foreach (var arg in args)
{
    var parts = arg.Split('=', 2);
    var identity = parts.Length == 2 && Enum.TryParse<DAMAssetType>(parts[0], out var type)
        ? resolver.Get(new Uri(parts[1]), JsonSerializer.Serialize(new DAMMetadata(Type: type)))
        : resolver.Get(new Uri(arg));
    Console.WriteLine(arg);
    try
    {
        var content = (MediaData)loader.Get<IContent>(identity.ContentLink);
        var file = await content.BinaryData.AsFileInfoAsync();
        file.CreateReadStream().Dispose();
        using var bytes = new MemoryStream();
        using (var stream = content.BinaryData.OpenRead())
        {
            stream.CopyTo(bytes);
        }

        Console.WriteLine($"  class:        {content.GetType().Name}");
        Console.WriteLine($"  name:         {content.Name}");
        Console.WriteLine($"  content link: {content.ContentLink}");
        Console.WriteLine($"  DAMUrl:       {((EPiServer.Cms.WelcomeIntegration.Core.Internal.IDAMAsset)content).DAMUrl}");
        Console.WriteLine($"  blob id:      {content.BinaryData.ID}");
        Console.WriteLine($"  file info:    {file.Name}, {file.Length} bytes");
        Console.WriteLine($"  read:         {bytes.Length} bytes");
        Console.WriteLine($"  link:         {urls.GetUrl(content.ContentLink)}");
    }
    catch (InvalidOperationException e)
    {
        Console.WriteLine($"  not loaded:   {e.Message}");
    }
}
