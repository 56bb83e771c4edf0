/*
 * Points a ContentReference or PageReference property at the page or block with the given key.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed class ContentReferenceAssignment(string propertyName, string key)
{
    public string PropertyName { get; } = propertyName;
    public string Key { get; } = key;
}
