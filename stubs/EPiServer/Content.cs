/*
 * Stand-in for the CMS's content model (namespaces EPiServer, EPiServer.Core and EPiServer.Security),
 * which is not served here: content references, pages and media items that the host gives and that
 * are kept in memory, loading by reference, and access checks against the access entries (a user
 * name or a role, with its level) that each item holds.
 */
using EPiServer.Core;
using EPiServer.Security;
using System.Security.Principal;

namespace EPiServer.Core
{
    /// <summary>Points at a content item; equal by value.</summary>
    public record ContentReference(int ID, string? ProviderName = null)
    {
        public static bool IsNullOrEmpty(ContentReference? contentLink) => contentLink is null || contentLink.ID == 0;
    }

    public interface IContent
    {
        ContentReference ContentLink { get; }

        string Name { get; }
    }

    public interface IContentMedia : IContent
    {
    }

    /// <summary>A page, as the host's settings give it.</summary>
    public class BasicContent : IContent
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public Dictionary<string, AccessLevel> Access { get; set; } = new();

        public ContentReference ContentLink => new(Id);
    }

    public class MediaData : BasicContent, IContentMedia
    {
    }
}

namespace EPiServer
{
    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContent;
    }

    /// <summary>Holds the content the host gives.</summary>
    public class ContentStore(IEnumerable<BasicContent> content) : IContentLoader
    {
        private readonly Dictionary<ContentReference, BasicContent> _content = content.ToDictionary(c => c.ContentLink);

        public T Get<T>(ContentReference contentLink) where T : IContent => (T)(IContent)_content[contentLink];

        public BasicContent? Find(ContentReference contentLink) => _content.GetValueOrDefault(contentLink);
    }
}

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Edit = 2
    }

    public interface IContentAccessEvaluator
    {
        bool HasAccess(IContent content, IPrincipal principal, AccessLevel access);
    }

    /// <summary>Grants a level when an access entry of the content names the user, or one of its roles, with that level.</summary>
    public class ContentAccessEvaluator : IContentAccessEvaluator
    {
        public bool HasAccess(IContent content, IPrincipal principal, AccessLevel access) =>
            content is BasicContent item && item.Access.Any(entry =>
                entry.Value.HasFlag(access) && (entry.Key == principal.Identity?.Name || principal.IsInRole(entry.Key)));
    }
}
