// Stand-in for the CMS host's API: the content base types. Every item carries its identity (link,
// parent, GUID, name, content type, language); copies are deep, so a loaded item is a snapshot.
using System.Collections;
using System.Globalization;
using System.Reflection;
using EPiServer.Framework.Blobs;
using EPiServer.VisualBuilder.Compositions;

namespace EPiServer.Core;

public interface IContentData;

public interface IContent : IContentData
{
    ContentReference ContentLink { get; set; }

    ContentReference ParentLink { get; set; }

    Guid ContentGuid { get; set; }

    string Name { get; set; }

    int ContentTypeID { get; set; }
}

public abstract class ContentData : IContent
{
    public ContentReference ContentLink { get; set; } = ContentReference.Empty;

    public ContentReference ParentLink { get; set; } = ContentReference.Empty;

    public Guid ContentGuid { get; set; }

    public string Name { get; set; } = string.Empty;

    public int ContentTypeID { get; set; }

    /// <summary>The language of this version; the invariant culture for content that has no language.</summary>
    public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;

    /// <summary>A deep copy: nested blocks, content areas, lists and layouts are copied too.</summary>
    public virtual ContentData CreateWritableClone()
    {
        var clone = (ContentData)MemberwiseClone();
        for (var type = GetType(); type != typeof(object); type = type.BaseType!)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                field.SetValue(clone, CopyValue(field.GetValue(this)));
            }
        }

        return clone;
    }

    /// <summary>The properties a site's model declares: public, read-write, and not declared by these base types.</summary>
    internal static IEnumerable<PropertyInfo> ModelProperties(Type type) =>
        type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                        && p.DeclaringType!.Assembly != typeof(ContentData).Assembly);

    internal static object? CopyValue(object? value)
    {
        switch (value)
        {
            case ContentData data:
                return data.CreateWritableClone();
            case ContentArea area:
                return area.Copy();
            case CompositionNode node:
                return node.Copy();
            case IList list when value.GetType() is { IsGenericType: true } listType
                                 && listType.GetGenericTypeDefinition() == typeof(List<>):
                var copy = (IList)Activator.CreateInstance(listType)!;
                foreach (var item in list)
                {
                    copy.Add(CopyValue(item));
                }

                return copy;
            default:
                return value;
        }
    }
}

public class PageData : ContentData
{
    public new PageData CreateWritableClone() => (PageData)base.CreateWritableClone();
}

public class BlockData : ContentData
{
    public new BlockData CreateWritableClone() => (BlockData)base.CreateWritableClone();
}

public class ContentFolder : ContentData;

public class MediaData : ContentData
{
    public Blob? BinaryData { get; set; }

    /// <summary>The blob container that belongs to this asset.</summary>
    public Uri BinaryDataContainer => new($"epi.fx.blob://default/{ContentGuid:N}");
}

public class ImageData : MediaData;

public class VideoData : MediaData;

/// <summary>An ordered list of content references.</summary>
public class ContentArea
{
    public IList<ContentAreaItem> Items { get; } = new List<ContentAreaItem>();

    internal ContentArea Copy()
    {
        var copy = new ContentArea();
        foreach (var item in Items)
        {
            copy.Items.Add(new ContentAreaItem { ContentLink = item.ContentLink });
        }

        return copy;
    }
}

public class ContentAreaItem
{
    public ContentReference ContentLink { get; set; } = ContentReference.Empty;
}

/// <summary>Rich text as HTML markup.</summary>
public class XhtmlString(string? html)
{
    private readonly string _html = html ?? string.Empty;

    public override string ToString() => _html;
}
