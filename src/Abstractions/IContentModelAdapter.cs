/*
 * The CMS half of content reflection, so a provider can walk content without naming a CMS type:
 * which property types are content areas, references, block lists or local blocks, which
 * properties vary by language, which names are the CMS's own, and how to make a block.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Answers a provider's questions about the CMS's content model.</summary>
public interface IContentModelAdapter
{
    /// <summary>Names of the properties every content type inherits from the CMS base types.</summary>
    IReadOnlySet<string> FrameworkPropertyNames { get; }

    /// <summary>The content's own type behind any runtime proxy.</summary>
    Type? GetOriginalType(object content);

    /// <summary>True for a content area (a list of placed content items).</summary>
    bool IsContentArea(Type propertyType);

    /// <summary>True for a reference to another content item or asset.</summary>
    bool IsContentReference(Type propertyType);

    /// <summary>The value to store in a property of <paramref name="propertyType"/> pointing at <paramref name="asset"/>.</summary>
    object FromAsset(Type propertyType, ContentHandle asset);

    /// <summary>True for a list of blocks, with the block type in <paramref name="itemType"/>.</summary>
    bool TryGetBlockListItemType(Type propertyType, [NotNullWhen(true)] out Type? itemType);

    /// <summary>True for a block held inside its owner (a local block).</summary>
    bool IsLocalBlock(Type propertyType);

    /// <summary>True when the property's value varies by language.</summary>
    bool IsCultureSpecific(PropertyInfo property);

    /// <summary>A new, unsaved block of <paramref name="blockType"/>.</summary>
    object CreateBlock(Type blockType);
}
