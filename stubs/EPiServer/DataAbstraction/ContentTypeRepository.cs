// Stand-in for the CMS host's API: the content types, built from the model classes the host registers.
using System.Reflection;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace EPiServer.DataAbstraction;

public sealed class ContentType
{
    internal ContentType(int id, Type modelType)
    {
        ID = id;
        ModelType = modelType;
    }

    public int ID { get; }

    public string Name => ModelType.Name;

    public Type ModelType { get; }
}

public interface IContentTypeRepository
{
    /// <summary>The content type of exactly this model class, or null when it is not registered.</summary>
    ContentType? Load(Type modelType);

    IEnumerable<ContentType> List();
}

internal sealed class ContentTypeRepository : IContentTypeRepository
{
    private readonly List<ContentType> _types = [];

    /// <summary>The system types the store's own items use, then every [ContentType] class in the assemblies.</summary>
    public ContentTypeRepository(IEnumerable<Assembly> assemblies)
    {
        Register(typeof(PageData));
        Register(typeof(ContentFolder));
        foreach (var type in assemblies.Distinct().SelectMany(a => a.GetTypes())
                     .Where(t => t.IsDefined(typeof(ContentTypeAttribute), inherit: false)).OrderBy(t => t.FullName))
        {
            if (type.IsAbstract || !typeof(ContentData).IsAssignableFrom(type))
            {
                throw new InvalidOperationException($"[ContentType] class '{type.FullName}' must be a concrete ContentData class.");
            }

            Register(type);
        }
    }

    public ContentType? Load(Type modelType) => _types.Find(t => t.ModelType == modelType);

    public ContentType? Load(int id) => _types.Find(t => t.ID == id);

    public IEnumerable<ContentType> List() => _types.AsReadOnly();

    private void Register(Type modelType)
    {
        if (Load(modelType) is null)
        {
            _types.Add(new ContentType(_types.Count + 1, modelType));
        }
    }
}
