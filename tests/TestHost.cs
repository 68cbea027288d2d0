/*
 * What the tests share: the stand-in host started with AddDAMCore (and, where asked, the plug-in's
 * initialization modules), and a loopback asset library that serves a few bytes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EPiServer;
using EPiServer.Cms.WelcomeIntegration.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The host keeps the service locator and the transfer registration in statics, as the CMS does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DAMCore.Tests;

internal static class TestHost
{
    public static CmsHost Start(bool withModules = false) => withModules
        ? new CmsHost(services => services.AddDAMCore(), typeof(DAMCoreInitializable).Assembly)
        : new CmsHost(services => services.AddDAMCore());

    public static T Get<T>(this CmsHost host) => host.Services.GetRequiredService<T>();

    public static DAMAssetIdentity Map(this CmsHost host, string url, DAMMetadata metadata = null) =>
        host.Get<IDAMAssetIdentityResolver>().Get(new Uri(url), metadata is null ? null : JsonSerializer.Serialize(metadata));
}

/// <summary>Serves Body with ContentType on 127.0.0.1 at a free port; paths under /missing get 404.</summary>
internal sealed class AssetServer : IDisposable
{
    public static readonly byte[] Body = "asset bytes"u8.ToArray();
    public const string ContentType = "image/png";

    private readonly HttpListener _listener = new();

    public AssetServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Base);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string Base { get; }

    public int HeadRequests { get; private set; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var response = context.Response;
            if (context.Request.HttpMethod == "HEAD")
            {
                HeadRequests++;
            }

            if (context.Request.Url!.AbsolutePath.StartsWith("/missing"))
            {
                response.StatusCode = 404;
            }
            else
            {
                response.ContentType = ContentType;
                response.ContentLength64 = Body.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    await response.OutputStream.WriteAsync(Body);
                }
            }

            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
