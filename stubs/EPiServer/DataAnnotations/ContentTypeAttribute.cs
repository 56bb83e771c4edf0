// Stand-in for the CMS host's API: the attributes that declare content types and their properties.
namespace EPiServer.DataAnnotations;

/// <summary>Marks a class as a content type; AddCmsStandIn registers the marked classes of the given assemblies.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ContentTypeAttribute : Attribute;

/// <summary>Marks a property whose value differs per language; other properties are shared by all languages.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CultureSpecificAttribute : Attribute;
