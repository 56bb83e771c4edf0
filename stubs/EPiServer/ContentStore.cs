// Stand-in for the CMS host's API: loading and storing content. One in-memory store keeps every
// item with one version per language; loads and saves copy, so only Save changes what is stored.
using System.Globalization;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.DataAnnotations;
using EPiServer.Security;

namespace EPiServer;

/// <summary>
/// Keeps all content in one in-process store with a single stored version per language, whereas the
/// CMS keeps a version history for each language.
/// </summary>
public interface IContentLoader
{
    /// <summary>The master language version.</summary>
    T Get<T>(ContentReference contentLink) where T : IContentData;

    bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData;

    IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
}

public interface IContentRepository : IContentLoader
{
    /// <summary>A new, unsaved instance under <paramref name="parentLink"/> without a language.</summary>
    T GetDefault<T>(ContentReference parentLink) where T : IContentData;

    T GetDefault<T>(ContentReference parentLink, CultureInfo language) where T : IContentData;

    /// <summary>Stores new content under the next id, or replaces the saved item's version in the content's language.</summary>
    ContentReference Save(IContent content, SaveAction action, AccessLevel access);

    /// <summary>An unsaved version of the item in <paramref name="language"/>: its shared values, no culture-specific ones.</summary>
    T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language) where T : IContentData;

    ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess);

    /// <summary>Deletes the item and everything below it.</summary>
    void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access);
}

internal sealed class ContentStore : IContentRepository
{
    private readonly ContentTypeRepository _types;
    private readonly IContentDataBuilder _builder;
    private readonly object _lock = new();
    private readonly SortedDictionary<int, Entry> _entries = [];
    private int _lastId;

    public ContentStore(ContentTypeRepository types, IContentDataBuilder builder)
    {
        _types = types;
        _builder = builder;
        AddSystemItem(new PageData { Name = "Root" }, ContentReference.Empty);
        AddSystemItem(new PageData { Name = "Recycle Bin" }, ContentReference.RootPage);
        AddSystemItem(new ContentFolder { Name = "For All Sites" }, ContentReference.RootPage);
    }

    public T Get<T>(ContentReference contentLink) where T : IContentData => Load<T>(contentLink);

    public bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData
    {
        lock (_lock)
        {
            var found = Find(contentLink, language);
            content = found is T ? (T)(object)found.CreateWritableClone() : default!;
            return found is T;
        }
    }

    public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData => Children<T>(contentLink);

    public T GetDefault<T>(ContentReference parentLink) where T : IContentData =>
        GetDefault<T>(parentLink, CultureInfo.InvariantCulture);

    public T GetDefault<T>(ContentReference parentLink, CultureInfo language) where T : IContentData
    {
        var contentType = _types.Load(typeof(T))
            ?? throw new InvalidOperationException($"No content type is registered for '{typeof(T).FullName}'.");
        lock (_lock)
        {
            Required(parentLink);
        }

        var content = new ContentDataFactory<T>().CreateInstance(contentType);
        _builder.AddProperties(content, new BuildingContext(contentType) { SetPropertyValues = true });
        var data = (ContentData)(object)content;
        data.ParentLink = parentLink.ToReferenceWithoutVersion();
        data.ContentGuid = Guid.NewGuid();
        data.Language = language;
        return content;
    }

    /// <summary>
    /// SaveAction and the access level are ignored in this stub: every save overwrites the one
    /// stored version of its language, and no rights are checked. The CMS creates, publishes or
    /// checks out versions according to the action, and it checks access unless
    /// AccessLevel.NoAccess is given.
    /// </summary>
    public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
    {
        if (content is not ContentData data)
        {
            throw new ArgumentException($"'{content.GetType().Name}' is not content this store can keep.", nameof(content));
        }

        if (string.IsNullOrWhiteSpace(data.Name))
        {
            throw new InvalidOperationException("Content must have a name before it is saved.");
        }

        if (_types.Load(data.ContentTypeID) is not { } contentType || !contentType.ModelType.IsInstanceOfType(data))
        {
            throw new InvalidOperationException($"'{data.GetType().Name}' does not match content type id {data.ContentTypeID}.");
        }

        lock (_lock)
        {
            var language = data.Language.Name;
            if (ContentReference.IsNullOrEmpty(data.ContentLink))
            {
                Required(data.ParentLink);
                var id = ++_lastId;
                var entry = new Entry(data.ParentLink.ToReferenceWithoutVersion(), language);
                _entries[id] = entry;
                data.ContentLink = new ContentReference(id);
                if (data.ContentGuid == Guid.Empty)
                {
                    data.ContentGuid = Guid.NewGuid();
                }

                entry.Versions[language] = data.CreateWritableClone();
                return data.ContentLink;
            }

            var existing = Required(data.ContentLink);
            var master = existing.Versions[existing.MasterLanguage];
            if (master.GetType() != data.GetType())
            {
                throw new InvalidOperationException($"Content {data.ContentLink} is a {master.GetType().Name}, not a {data.GetType().Name}.");
            }

            var stored = data.CreateWritableClone();
            stored.ContentLink = data.ContentLink.ToReferenceWithoutVersion();
            stored.ParentLink = existing.Parent;
            stored.ContentGuid = master.ContentGuid;
            existing.Versions[language] = stored;
            // Values that are not culture-specific are shared: the master's win on every other version.
            master = existing.Versions[existing.MasterLanguage];
            foreach (var version in existing.Versions.Values.Where(v => v != master))
            {
                CopySharedValues(master, version);
            }

            return stored.ContentLink;
        }
    }

    public T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language) where T : IContentData
    {
        lock (_lock)
        {
            var entry = Required(contentLink);
            if (entry.Versions[entry.MasterLanguage].CreateWritableClone() is not T branch)
            {
                throw new InvalidOperationException($"Content {contentLink} is not a {typeof(T).Name}.");
            }

            var data = (ContentData)(object)branch;
            data.Language = language;
            ClearCultureSpecificValues(data);
            return branch;
        }
    }

    /// <summary>
    /// Both access levels are ignored in this stub. The CMS checks them before it moves anything.
    /// </summary>
    public ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess)
    {
        lock (_lock)
        {
            var entry = Movable(contentLink);
            Required(destination);
            if (Subtree(contentLink.ID).Contains(destination.ID))
            {
                throw new InvalidOperationException($"Content {contentLink} cannot be moved below itself.");
            }

            entry.Parent = destination.ToReferenceWithoutVersion();
            foreach (var version in entry.Versions.Values)
            {
                version.ParentLink = entry.Parent;
            }

            return contentLink.ToReferenceWithoutVersion();
        }
    }

    /// <summary>
    /// forceDelete and access are ignored in this stub, so an item and its subtree are removed even
    /// when other content refers to them. The CMS refuses such a delete unless forceDelete is true,
    /// and it checks the access level.
    /// </summary>
    public void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access)
    {
        lock (_lock)
        {
            Movable(contentLink);
            foreach (var id in Subtree(contentLink.ID))
            {
                _entries.Remove(id);
            }
        }
    }

    internal bool Exists(ContentReference contentLink)
    {
        lock (_lock)
        {
            return Find(contentLink, null) is not null;
        }
    }

    /// <summary>
    /// This stub returns a new writable clone on every load. The CMS loader returns shared
    /// read-only instances, which must be cloned with CreateWritableClone before they are changed.
    /// </summary>
    private T Load<T>(ContentReference contentLink) where T : IContentData
    {
        lock (_lock)
        {
            var found = Find(contentLink, null)
                ?? throw new KeyNotFoundException($"Content {contentLink} was not found.");
            return found is T ? (T)(object)found.CreateWritableClone()
                : throw new InvalidCastException($"Content {contentLink} is a {found.GetType().Name}, not a {typeof(T).Name}.");
        }
    }

    private List<T> Children<T>(ContentReference contentLink) where T : IContentData
    {
        lock (_lock)
        {
            return _entries.Where(e => e.Value.Parent == contentLink)
                .Select(e => Find(new ContentReference(e.Key), null))
                .OfType<T>()
                .Select(c => (T)(object)((ContentData)(object)c).CreateWritableClone())
                .ToList();
        }
    }

    /// <summary>The version in <paramref name="language"/>, else the one without a language; the master when no language is asked for.</summary>
    private ContentData? Find(ContentReference? contentLink, CultureInfo? language)
    {
        if (contentLink is null || !_entries.TryGetValue(contentLink.ID, out var entry))
        {
            return null;
        }

        if (language is null)
        {
            return entry.Versions[entry.MasterLanguage];
        }

        return entry.Versions.GetValueOrDefault(language.Name) ?? entry.Versions.GetValueOrDefault(string.Empty);
    }

    private Entry Required(ContentReference contentLink) =>
        !ContentReference.IsNullOrEmpty(contentLink) && _entries.TryGetValue(contentLink.ID, out var entry)
            ? entry
            : throw new KeyNotFoundException($"Content {contentLink} was not found.");

    private Entry Movable(ContentReference contentLink) =>
        contentLink == ContentReference.RootPage || contentLink == ContentReference.WasteBasket
        || contentLink == ContentReference.GlobalBlockFolder
            ? throw new InvalidOperationException($"System content {contentLink} cannot be moved or deleted.")
            : Required(contentLink);

    private HashSet<int> Subtree(int id)
    {
        var ids = new HashSet<int> { id };
        for (var added = true; added;)
        {
            added = false;
            foreach (var (childId, entry) in _entries)
            {
                added |= ids.Contains(entry.Parent.ID) && ids.Add(childId);
            }
        }

        return ids;
    }

    private void AddSystemItem(ContentData content, ContentReference parent)
    {
        content.ContentTypeID = _types.Load(content.GetType())!.ID;
        content.ParentLink = parent;
        content.ContentGuid = Guid.NewGuid();
        content.ContentLink = new ContentReference(++_lastId);
        _entries[_lastId] = new Entry(parent, string.Empty) { Versions = { [string.Empty] = content } };
    }

    private static void CopySharedValues(ContentData from, ContentData to)
    {
        foreach (var property in ContentData.ModelProperties(from.GetType()).Where(p => !IsCultureSpecific(p)))
        {
            if (property.GetValue(from) is BlockData block && property.GetValue(to) is BlockData target)
            {
                CopySharedValues(block, target);
            }
            else
            {
                property.SetValue(to, ContentData.CopyValue(property.GetValue(from)));
            }
        }
    }

    private static void ClearCultureSpecificValues(ContentData content)
    {
        foreach (var property in ContentData.ModelProperties(content.GetType()))
        {
            if (IsCultureSpecific(property))
            {
                property.SetValue(content, property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null);
            }
            else if (property.GetValue(content) is BlockData block)
            {
                ClearCultureSpecificValues(block);
            }
        }
    }

    private static bool IsCultureSpecific(System.Reflection.PropertyInfo property) =>
        property.IsDefined(typeof(CultureSpecificAttribute), inherit: true);

    private sealed class Entry(ContentReference parent, string masterLanguage)
    {
        public ContentReference Parent { get; set; } = parent;

        public string MasterLanguage { get; } = masterLanguage;

        public Dictionary<string, ContentData> Versions { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
