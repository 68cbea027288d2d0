/*
 * Stand-in of the CMS host: outgoing URL generation. The URL resolver builds the host's own URL for
 * a content link, lets the GeneratingUrl handlers change it, and gives back the result.
 */
using EPiServer.Core;

namespace EPiServer.Core.Routing;

public class UrlBuilder(Uri uri)
{
    public override string ToString() => uri.ToString();
}

public enum RoutingState
{
    NotDone,
    Done,
}

public class UrlGeneratorContext
{
    public ContentReference ContentLink { get; init; }
    public UrlBuilder Url { get; set; }
}

public class UrlGeneratorEventArgs(UrlGeneratorContext context) : EventArgs
{
    public UrlGeneratorContext Context { get; } = context;
    public bool AppendTrailingSlash { get; set; } = true;
    public RoutingState State { get; set; }
}

public interface IContentUrlGeneratorEvents
{
    event EventHandler<UrlGeneratorEventArgs> GeneratingUrl;
}

public class UrlResolver : IContentUrlGeneratorEvents
{
    public event EventHandler<UrlGeneratorEventArgs> GeneratingUrl;

    public string GetUrl(ContentReference contentLink)
    {
        var args = new UrlGeneratorEventArgs(new UrlGeneratorContext
        {
            ContentLink = contentLink,
            Url = new UrlBuilder(new Uri($"/link/{contentLink}", UriKind.Relative)),
        });
        GeneratingUrl?.Invoke(this, args);
        var url = args.Context.Url.ToString();
        return args.AppendTrailingSlash && !url.EndsWith('/') ? url + "/" : url;
    }
}
