/*
 * Stand-in of the CMS host: content creation, URL segments, permanent links, access control, the
 * content type attributes and the blob base class. Only the members that the plug-in calls.
 */
using System.Text.RegularExpressions;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.FileProviders;

namespace EPiServer.Construction
{
    public interface IContentFactory
    {
        IContent CreateContent(ContentType contentType);
    }

    public class ContentFactory : IContentFactory
    {
        /// <summary>
        /// Only the model instance is created here; the CMS's factory also sets up the new
        /// content's type ID and properties, so ContentTypeID stays 0 unless the caller sets it.
        /// </summary>
        public IContent CreateContent(ContentType contentType) => (IContent)Activator.CreateInstance(contentType.ModelType);
    }
}

namespace EPiServer.Web
{
    public interface IUrlSegmentGenerator
    {
        string Create(string name);
    }

    /// <summary>Lowercases the name and replaces every run of other characters than a-z, 0-9, '.', '_' and '-' with '-'.</summary>
    public class UrlSegmentGenerator : IUrlSegmentGenerator
    {
        public string Create(string name) => Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9._-]+", "-");
    }

    public record PermanentLinkMap(Guid Guid, ContentReference ContentReference);

    public interface IPermanentLinkMapper
    {
        PermanentLinkMap Find(ContentReference contentReference);
    }

    /// <summary>Finds the guid of content whose reference the identity mapping store holds.</summary>
    public class PermanentLinkMapper(IdentityMappingService identityMappingService) : IPermanentLinkMapper
    {
        /// <summary>
        /// Only content that the identity mapping store holds gets a permanent link here, whereas
        /// the CMS's mapper finds the guid of any content.
        /// </summary>
        public PermanentLinkMap Find(ContentReference contentReference)
            => identityMappingService.Get(contentReference) is { } mapping ? new PermanentLinkMap(mapping.ContentGuid, contentReference) : null;
    }
}

namespace EPiServer.Security
{
    public enum AccessLevel
    {
        Read = 1,
    }

    public static class EveryoneRole
    {
        public const string RoleName = "Everyone";
    }

    public record AccessControlEntry(string Name, AccessLevel Access);

    public class AccessControlList
    {
        public List<AccessControlEntry> Entries { get; } = new();

        public void AddEntry(AccessControlEntry entry) => Entries.Add(entry);
    }
}

namespace EPiServer.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContentTypeAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string GUID { get; set; }
        public string Description { get; set; }
        public bool AvailableInEditMode { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AdministrationSettingsAttribute : Attribute
    {
        public bool Visible { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    {
    }
}

namespace EPiServer.Framework.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MediaDescriptorAttribute : Attribute
    {
        public string ExtensionString { get; set; }
    }
}

namespace EPiServer.Framework.Blobs
{
    public abstract class Blob(Uri id)
    {
        public Uri ID { get; } = id;

        public abstract Stream OpenRead();

        public abstract Task<IFileInfo> AsFileInfoAsync(DateTimeOffset? lastModified = default);
    }
}
