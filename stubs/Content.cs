/*
 * Stand-in of the CMS host: content references, media content, content providers and the content
 * loader with its cache. Only the members that the plug-in calls, doing plain in-memory work.
 */
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.Core;

public record ContentReference(int ID, string ProviderName = null)
{
    public bool IsExternalProvider => !string.IsNullOrEmpty(ProviderName);

    public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink is null || contentLink.ID == 0;

    public override string ToString() => IsExternalProvider ? $"{ID}_{ProviderName}" : $"{ID}";
}

public interface IContent
{
    Guid ContentGuid { get; set; }
    ContentReference ContentLink { get; set; }
    string Name { get; set; }
}

public enum VersionStatus
{
    NotCreated,
    Published,
}

public class MediaData : IContent
{
    private readonly AccessControlList _securityDescriptor = new();

    public Guid ContentGuid { get; set; }
    public ContentReference ContentLink { get; set; }
    public string Name { get; set; }
    public VersionStatus Status { get; set; }
    public DateTime? StartPublish { get; set; }
    public DateTime Saved { get; set; }
    public int ContentTypeID { get; set; }
    public string RouteSegment { get; set; }
    public Blob BinaryData { get; set; }
    public Uri BinaryDataContainer => new($"blob://media/{ContentGuid:N}");
    public bool IsReadOnly { get; private set; }

    public void MakeReadOnly() => IsReadOnly = true;

    public AccessControlList GetContentSecurityDescriptor() => _securityDescriptor;
}

public class ImageData : MediaData
{
}

public class VideoData : MediaData
{
}

public interface ILanguageSelector
{
}

/// <summary>Serves the content of one provider name; the host's loader calls LoadContent.</summary>
public abstract class ContentProvider
{
    protected internal abstract IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector);
}

public class ContentOptions
{
    public Dictionary<string, (Type ProviderType, Action<ContentProvider> Configure)> Providers { get; } = new();

    public void AddProvider<T>(string name, Action<T> configure) where T : ContentProvider
        => Providers.Add(name, (typeof(T), provider => configure((T)provider)));
}

public interface IContentLoader
{
    T Get<T>(ContentReference contentLink) where T : IContent;

    bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent;
}

public class ContentNotFoundException(ContentReference contentLink) : Exception($"Content {contentLink} was not found.");

public interface IContentCacheRemover
{
    void Remove(ContentReference contentLink);
}

/// <summary>
/// Sends a reference to the provider registered under its provider name, created once from the
/// container, and caches what it loads until Remove evicts it.
/// </summary>
public class ContentLoader(IServiceProvider services, IOptions<ContentOptions> options) : IContentLoader, IContentCacheRemover
{
    private readonly Dictionary<string, ContentProvider> _providers = new();
    private readonly Dictionary<ContentReference, IContent> _cache = new();

    /// <summary>
    /// Content of another type than T fails in the cast with InvalidCastException, whereas the
    /// CMS's loader throws its TypeMismatchException.
    /// </summary>
    public T Get<T>(ContentReference contentLink) where T : IContent
        => (T)(Load(contentLink) ?? throw new ContentNotFoundException(contentLink));

    public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent
    {
        content = Load(contentLink) is T found ? found : default;
        return content is not null;
    }

    private IContent Load(ContentReference contentLink)
    {
        if (!_cache.TryGetValue(contentLink, out var content))
        {
            content = Provider(contentLink.ProviderName)?.LoadContent(contentLink, null);
            if (content is not null)
            {
                _cache[contentLink] = content;
            }
        }

        return content;
    }

    public void Remove(ContentReference contentLink) => _cache.Remove(contentLink);

    private ContentProvider Provider(string name)
    {
        // A reference with no provider name loads nothing in this stub, so it ends in
        // ContentNotFoundException from Get, while the CMS serves such references from its own
        // default provider.
        if (name is null || !options.Value.Providers.TryGetValue(name, out var registration))
        {
            return null;
        }

        if (!_providers.TryGetValue(name, out var provider))
        {
            provider = (ContentProvider)ActivatorUtilities.GetServiceOrCreateInstance(services, registration.ProviderType);
            registration.Configure(provider);
            _providers[name] = provider;
        }

        return provider;
    }
}

public record SoftLink(ContentReference OwnerContentLink, ContentReference ReferencedContentLink);

public interface IContentSoftLinkRepository
{
    IList<SoftLink> Load(ContentReference contentLink, bool reversed = false);

    void Save(ContentReference ownerContentLink, IList<SoftLink> softLinks);
}

/// <summary>Keeps the soft links of each owner in memory.</summary>
public class ContentSoftLinkRepository : IContentSoftLinkRepository
{
    private readonly Dictionary<ContentReference, IList<SoftLink>> _links = new();

    public IList<SoftLink> Load(ContentReference contentLink, bool reversed = false) => reversed
        ? _links.Values.SelectMany(links => links).Where(link => link.ReferencedContentLink == contentLink).ToList()
        : _links.GetValueOrDefault(contentLink, new List<SoftLink>());

    public void Save(ContentReference ownerContentLink, IList<SoftLink> softLinks) => _links[ownerContentLink] = softLinks;
}
