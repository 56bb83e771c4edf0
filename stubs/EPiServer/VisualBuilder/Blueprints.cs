// Stand-in for the CMS host's API: Visual Builder blueprints, reusable content kept outside the
// content tree (in memory), and the inline blocks created from them.
using System.Collections.Concurrent;
using EPiServer.Core;
using EPiServer.Security;

namespace EPiServer.VisualBuilder;

public sealed class Blueprint(Guid id, string name, IContentData content)
{
    public Guid ID { get; } = id;

    public string Name { get; } = name;

    public IContentData Content { get; } = content;
}

public sealed class CreateBlueprintOptions
{
    public string Name { get; set; } = string.Empty;

    public AccessLevel RequiredAccess { get; set; }
}

public sealed class DeleteBlueprintOptions
{
    public AccessLevel RequiredAccess { get; set; }
}

public sealed class CreateBlueprintInlineBlockOptions
{
    public AccessLevel RequiredBlueprintAccess { get; set; }

    public AccessLevel RequiredDestinationAccess { get; set; }
}

public interface IBlueprintRepository
{
    /// <summary>Stores a copy of <paramref name="content"/> as a new blueprint.</summary>
    Task<Blueprint> CreateAsync(IContentData content, CreateBlueprintOptions options, CancellationToken cancellationToken = default);

    /// <summary>Removes the blueprint; an unknown id is already gone.</summary>
    Task DeleteAsync(Guid id, DeleteBlueprintOptions options, CancellationToken cancellationToken = default);
}

public interface IBlueprintContentFactory
{
    /// <summary>A new inline block (no content link of its own) copied from a block blueprint, for use under <paramref name="destination"/>.</summary>
    Task<BlockData> CreateInlineBlockAsync(Guid blueprintId, ContentReference destination, CreateBlueprintInlineBlockOptions options, CancellationToken cancellationToken = default);
}

internal sealed class BlueprintStore(ContentStore contentStore) : IBlueprintRepository, IBlueprintContentFactory
{
    private readonly ConcurrentDictionary<Guid, Blueprint> _blueprints = new();

    /// <summary>
    /// The access levels in the options are never checked in this stub, unlike the host, which
    /// checks the caller's access against them; the same holds for delete and for creating an
    /// inline block.
    /// </summary>
    public Task<Blueprint> CreateAsync(IContentData content, CreateBlueprintOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(options.Name, nameof(options));
        if (content is not ContentData data)
        {
            throw new ArgumentException($"'{content.GetType().Name}' cannot be kept as a blueprint.", nameof(content));
        }

        var blueprint = new Blueprint(Guid.NewGuid(), options.Name, data.CreateWritableClone());
        _blueprints[blueprint.ID] = blueprint;
        return Task.FromResult(blueprint);
    }

    public Task DeleteAsync(Guid id, DeleteBlueprintOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _blueprints.TryRemove(id, out _);
        return Task.CompletedTask;
    }

    public Task<BlockData> CreateInlineBlockAsync(Guid blueprintId, ContentReference destination, CreateBlueprintInlineBlockOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_blueprints.TryGetValue(blueprintId, out var blueprint))
        {
            throw new KeyNotFoundException($"Blueprint {blueprintId} was not found.");
        }

        if (blueprint.Content is not BlockData block)
        {
            throw new InvalidOperationException($"Blueprint '{blueprint.Name}' holds a {blueprint.Content.GetType().Name}, not a block.");
        }

        if (!contentStore.Exists(destination))
        {
            throw new KeyNotFoundException($"Destination {destination} was not found.");
        }

        var inline = block.CreateWritableClone();
        inline.ContentLink = ContentReference.Empty;
        inline.ParentLink = destination.ToReferenceWithoutVersion();
        inline.ContentGuid = Guid.NewGuid();
        return Task.FromResult(inline);
    }
}
