/*
 * Maps a slash-separated path below a root content reference onto a chain of ContentFolder items.
 * It walks the tree one segment at a time and matches folder names without regard to case.
 * GetOrCreate publishes any missing segment and caches the final reference by root ID and path.
 * Find only reads the tree and returns null at the first missing segment. Creation and cache
 * clearing share one lock, so two callers on this instance cannot create the same folder at once;
 * OwnerPath builds the per-definition path that both methods receive.
 */
namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;

/// <summary>
/// Resolves and caches the folder hierarchy used for seeded media.
/// </summary>
internal sealed class SeededFolders
{
    private readonly IContentRepository contentRepository;
    private readonly IContentLoader contentLoader;
    /// <summary>
    /// Serialises GetOrCreate and Clear; the concurrent dictionary alone would not stop two threads
    /// from creating the same folder.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Keys are compared ordinally, so paths that differ only in case are cached separately even
    /// though the folder lookup ignores case.
    /// </summary>
    private readonly ConcurrentDictionary<string, ContentReference> _folders =
        new ConcurrentDictionary<string, ContentReference>(StringComparer.Ordinal);

    /// <summary>
    /// Initializes a new instance of the <see cref="SeededFolders"/> class.
    /// </summary>
    /// <param name="contentRepository">Content repository used to create folders.</param>
    /// <param name="contentLoader">Content loader used to inspect existing folders.</param>
    public SeededFolders(IContentRepository contentRepository, IContentLoader contentLoader)
    {
        this.contentRepository = contentRepository;
        this.contentLoader = contentLoader;
    }

    internal ContentReference GetOrCreate(ContentReference root, string path)
    {
        // For example, root 5 with path Seeded/abc gives the key 5|Seeded/abc.
        var key = $"{root.ID}|{path}";

        lock (this._lock)
        {
            // An empty cached reference does not count as a hit, so the tree is walked again.
            if (this._folders.TryGetValue(key, out var cached) &&
                !ContentReference.IsNullOrEmpty(cached))
            {
                return cached;
            }

            var current = root;

            // Empty and whitespace-only segments are dropped, so an empty path resolves to root
            // itself.
            foreach (var segment in SplitPath(path))
            {
                var existing = this.contentLoader
                    .GetChildren<ContentFolder>(current)
                    .FirstOrDefault(folder =>
                        string.Equals(folder.Name, segment, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    current = existing.ContentLink;
                    continue;
                }

                // A missing segment starts from the repository's default ContentFolder under the
                // current parent and is published with access checks skipped.
                var folder = this.contentRepository.GetDefault<ContentFolder>(current);
                folder.Name = segment;

                current = this.contentRepository.Save(
                    folder,
                    SaveAction.Publish,
                    EPiServer.Security.AccessLevel.NoAccess);
            }

            // Caches only the deepest folder, not the folders above it.
            this._folders[key] = current;
            return current;
        }
    }

    /// <summary>
    /// A read-only counterpart to GetOrCreate: it neither locks nor touches the cache, so it sees
    /// the tree as it is at call time.
    /// </summary>
    internal ContentReference? Find(ContentReference root, string path)
    {
        var current = root;

        foreach (var segment in SplitPath(path))
        {
            var folder = this.contentLoader
                .GetChildren<ContentFolder>(current)
                .FirstOrDefault(folder =>
                    string.Equals(folder.Name, segment, StringComparison.OrdinalIgnoreCase));

            if (folder == null)
            {
                return null;
            }

            current = folder.ContentLink;
        }

        return current;
    }

    internal void Clear()
    {
        lock (this._lock)
        {
            this._folders.Clear();
        }
    }

    /// <summary>
    /// A null id keeps the base path; otherwise one cleaned segment is appended, e.g. base Seeded/
    /// with id news page#1 gives Seeded/news-page-1.
    /// </summary>
    internal static string OwnerPath(string basePath, string? seedDefinitionId)
    {
        return seedDefinitionId == null
            ? basePath
            : $"{basePath.TrimEnd('/')}/{OwnerSegment(seedDefinitionId)}";
    }

    private static string OwnerSegment(string seedDefinitionId)
    {
        // Every character other than an ASCII letter, digit, underscore or hyphen becomes a
        // hyphen, so a slash in the id cannot add extra path levels.
        return Regex.Replace(seedDefinitionId, "[^A-Za-z0-9_-]", "-");
    }

    private static string[] SplitPath(string path)
    {
        // Each segment is trimmed, so " a / b " yields a and b.
        return path.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries);
    }
}
