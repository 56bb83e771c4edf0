/*
 * Answers the generic seeder's questions about Optimizely content types. It reports which property
 * types are content areas, references, block lists or local blocks, which properties are
 * culture-specific, which names come from the CMS base classes, and how to create a block. Blocks
 * are built through the content type repository, block factory and data builder when all three are
 * supplied, and through the parameterless constructor otherwise. Asset handles become
 * ContentReference values through the handle extensions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using EPiServer;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAnnotations;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Providers.Media;

namespace RenleTra.Optimizely.ContentSeeder.Providers;

/// <summary>
/// The Optimizely half of content reflection: knows about <c>ContentArea</c>,
/// <c>ContentReference</c>, blocks and page base types; the generic <c>ContentSeeder</c>
/// never sees an Optimizely type.
/// </summary>
public sealed class OptimizelyContentModelAdapter : IContentModelAdapter
{
    private readonly IContentTypeRepository? _contentTypeRepository;
    private readonly IContentDataFactory<BlockData>? _blockFactory;
    private readonly IContentDataBuilder? _contentDataBuilder;

    /// <summary>
    /// Any of the three services may be null; CreateBlock uses the CMS path only when all three are
    /// present.
    /// </summary>
    public OptimizelyContentModelAdapter(
        IContentTypeRepository? contentTypeRepository,
        IContentDataFactory<BlockData>? blockFactory,
        IContentDataBuilder? contentDataBuilder)
    {
        _contentTypeRepository = contentTypeRepository;
        _blockFactory = blockFactory;
        _contentDataBuilder = contentDataBuilder;
        // Computed once per instance and exposed unchanged through FrameworkPropertyNames.
        FrameworkPropertyNames = BuildFrameworkPropertyNames();
    }

    /// <summary>Without the content type services; blocks are then created with their parameterless constructor.</summary>
    public OptimizelyContentModelAdapter() : this(null, null, null)
    {
    }

    /// <inheritdoc />
    public IReadOnlySet<string> FrameworkPropertyNames { get; }

    /// <inheritdoc />
    public Type? GetOriginalType(object content) => content.GetOriginalType();

    /// <inheritdoc />
    public bool IsContentArea(Type propertyType)
        => propertyType == typeof(ContentArea)
           || (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(ContentArea));

    /// <inheritdoc />
    public bool IsContentReference(Type propertyType) => propertyType == typeof(ContentReference);

    /// <inheritdoc />
    public object FromAsset(Type propertyType, ContentHandle asset) => asset.ToReference();

    /// <inheritdoc />
    public bool TryGetBlockListItemType(Type propertyType, [NotNullWhen(true)] out Type? itemType)
    {
        // itemType is set to null first, so every false return leaves it null.
        itemType = null;
        if (!propertyType.IsGenericType)
            return false;

        var args = propertyType.GetGenericArguments();
        // Exactly one generic argument is required, so a two-argument type such as Dictionary<K,
        // V> is rejected here.
        if (args is not [var arg])
            return false;

        // A block type, in a property that a list of that block type can be assigned to.
        if (!typeof(BlockData).IsAssignableFrom(arg) || !propertyType.IsAssignableFrom(typeof(List<>).MakeGenericType(arg)))
            return false;

        // Example: IList<HeroBlock> passes, since List<HeroBlock> can be assigned to it, and
        // yields HeroBlock. HashSet<HeroBlock> fails because a List cannot be assigned to it, and
        // List<string> fails because string is not a block.
        itemType = arg;
        return true;
    }

    /// <inheritdoc />
    public bool IsLocalBlock(Type propertyType)
        => typeof(BlockData).IsAssignableFrom(propertyType) && !propertyType.IsAbstract;

    /// <inheritdoc />
    public bool IsCultureSpecific(PropertyInfo property) => property.GetCustomAttribute<CultureSpecificAttribute>() is not null;

    /// <inheritdoc />
    public object CreateBlock(Type blockType)
    {
        // Without the content type machinery, fall back to the parameterless constructor.
        if (_contentTypeRepository is null || _blockFactory is null || _contentDataBuilder is null)
            return Activator.CreateInstance(blockType)!;

#pragma warning disable CS0618
        // Resolve the registered ContentType, and have Optimizely construct the block the way
        // the CMS UI does: CreateInstance() wires the block to that type, and AddProperties()
        // initialises its properties.
        // If the type isn't registered, fail loud: the developer either forgot [ContentType] or the
        // assembly isn't scanned. No silent fallback.
        var contentType = _contentTypeRepository.Load(blockType)
            ?? throw new InvalidOperationException(
                $"ContentSeeder: No content type registered for block type '{blockType.FullName}'. "
                + "Ensure the type has a [ContentType] attribute and the application has initialised.");

        // The loaded content type is passed in, so the new block is tied to it; the obsolete-API
        // warning is silenced around these calls.
        var built = _blockFactory.CreateInstance(contentType);
        _contentDataBuilder.AddProperties(built, new BuildingContext(contentType) { SetPropertyValues = true });
        return built;
#pragma warning restore CS0618
    }

    /// <summary>
    /// The property names every Optimizely content type inherits from its base classes:
    /// everything declared on <c>IContent</c>/<c>ContentData</c>/<c>PageData</c>/<c>BlockData</c>.
    /// </summary>
    private static HashSet<string> BuildFrameworkPropertyNames()
    {
        // The set is ordinal and case-sensitive, so a lookup for "name" does not match the base
        // member Name.
        var names = new HashSet<string>(StringComparer.Ordinal);

        // A name declared on any of the four roots counts, so a content type's own property that
        // shares a base member's name is also treated as a framework name.
        foreach (var root in new[] { typeof(IContent), typeof(ContentData), typeof(PageData), typeof(BlockData) })
        {
            foreach (var property in root.GetProperties())
                names.Add(property.Name);
        }

        return names;
    }
}
