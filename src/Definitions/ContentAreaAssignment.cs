/*
 * Places blocks, or keyed pages, in a content area property of a page, in the given order.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

public sealed class ContentAreaAssignment(string propertyName, params string[] blockIds)
{
    public string PropertyName { get; } = propertyName;
    public IReadOnlyList<string> BlockIds { get; } = blockIds;
}
