// Stand-in for the CMS host's API: creating content instances of a content type and setting up
// their properties.
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Construction;

public interface IContentDataFactory<out T> where T : IContentData
{
    /// <summary>A new instance of the content type's model class, tied to the content type.</summary>
    T CreateInstance(ContentType contentType);
}

public interface IContentDataBuilder
{
    void AddProperties(IContentData content, BuildingContext context);
}

public sealed class BuildingContext(ContentType contentType)
{
    public ContentType ContentType { get; } = contentType;

    /// <summary>Whether AddProperties gives the properties their initial values (local blocks created); the stand-in always does.</summary>
    public bool SetPropertyValues { get; set; }
}

internal sealed class ContentDataFactory<T> : IContentDataFactory<T> where T : IContentData
{
    public T CreateInstance(ContentType contentType)
    {
        if (!typeof(T).IsAssignableFrom(contentType.ModelType))
        {
            throw new InvalidOperationException($"Content type '{contentType.Name}' is not a {typeof(T).Name}.");
        }

        var content = (ContentData)Activator.CreateInstance(contentType.ModelType)!;
        content.ContentTypeID = contentType.ID;
        return (T)(object)content;
    }
}

internal sealed class ContentDataBuilder(IContentTypeRepository contentTypes) : IContentDataBuilder
{
    /// <summary>Creates each unset local block property, of a registered block type, recursively.</summary>
    public void AddProperties(IContentData content, BuildingContext context)
    {
        foreach (var property in ContentData.ModelProperties(content.GetType()))
        {
            if (typeof(BlockData).IsAssignableFrom(property.PropertyType) && property.GetValue(content) is null
                && contentTypes.Load(property.PropertyType) is { } blockType)
            {
                var block = new ContentDataFactory<BlockData>().CreateInstance(blockType);
                AddProperties(block, new BuildingContext(blockType) { SetPropertyValues = true });
                property.SetValue(content, block);
            }
        }
    }
}
