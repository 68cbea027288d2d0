/*
 * Stand-in of the CMS host: the identity mapping store that maps external identifiers to content
 * guids and references, and the content type repository. Both keep their data in memory.
 */
using EPiServer.Core;

namespace EPiServer.DataAbstraction;

public class MappedIdentity
{
    public Guid ContentGuid { get; init; }
    public ContentReference ContentLink { get; init; }
    public Uri ExternalIdentifier { get; init; }
    public string Metadata { get; set; }

    /// <summary>An identifier whose host is the provider name and whose path is "/" + path.</summary>
    public static Uri ConstructExternalIdentifier(string providerName, string path) => new($"mapped://{providerName}/{path}");
}

public class IdentityMappingService
{
    private readonly List<MappedIdentity> _mappings = new();
    private int _lastId;

    public MappedIdentity Get(Uri externalIdentifier, bool createMissingMapping = false)
    {
        var mapping = _mappings.Find(m => m.ExternalIdentifier.AbsoluteUri == externalIdentifier.AbsoluteUri);
        return mapping ?? (createMissingMapping ? MapContent(externalIdentifier, Guid.NewGuid()) : null);
    }

    public MappedIdentity Get(Guid contentGuid) => _mappings.Find(m => m.ContentGuid == contentGuid);

    public MappedIdentity Get(ContentReference contentLink) => _mappings.Find(m => m.ContentLink == contentLink);

    public MappedIdentity SaveMetadata(Guid contentGuid, string metadata)
    {
        var mapping = Get(contentGuid);
        mapping.Metadata = metadata;
        return mapping;
    }

    public void Delete(IEnumerable<Guid> contentGuids)
    {
        var guids = contentGuids.ToHashSet();
        _mappings.RemoveAll(m => guids.Contains(m.ContentGuid));
    }

    public IEnumerable<MappedIdentity> List(string providerName)
        => _mappings.Where(m => m.ContentLink.ProviderName == providerName).ToList();

    public MappedIdentity MapContent(Uri externalIdentifier, Guid contentGuid)
    {
        var mapping = new MappedIdentity
        {
            ContentGuid = contentGuid,
            ContentLink = new ContentReference(++_lastId, externalIdentifier.Host),
            ExternalIdentifier = externalIdentifier,
        };
        _mappings.Add(mapping);
        return mapping;
    }
}

public class ContentType
{
    public int ID { get; init; }
    public Type ModelType { get; init; }
}

public interface IContentTypeRepository
{
    ContentType Load(Type modelType);
}

/// <summary>Gives each model type one content type with a stable ID.</summary>
public class ContentTypeRepository : IContentTypeRepository
{
    private readonly Dictionary<Type, ContentType> _contentTypes = new();

    public ContentType Load(Type modelType)
    {
        // Any model type gets a content type on first request in this stub, whereas the CMS's
        // repository returns only types that its model synchronization has registered and gives
        // null for others.
        if (!_contentTypes.TryGetValue(modelType, out var contentType))
        {
            contentType = new ContentType { ID = _contentTypes.Count + 1, ModelType = modelType };
            _contentTypes[modelType] = contentType;
        }

        return contentType;
    }
}
