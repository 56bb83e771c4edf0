/*
 * Stands in as an ISectionSeeder when sections are not supported, so callers can invoke every
 * member without checks: counts are zero, lists are empty, and each async method completes at once
 * without reading its arguments.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// The <see cref="ISectionSeeder"/> that supports no sections: <c>SupportsSections</c> is false, no
/// sections are counted, seeded, placed, copied or deleted.
/// </summary>
internal sealed class NoSectionSeeder : ISectionSeeder
{
    public bool SupportsSections => false;

    public IReadOnlyList<BlockDefinition> SharedSectionBlocks(SeedTree tree)
    {
        // Array.Empty returns a shared empty array, so there is no allocation per call.
        return Array.Empty<BlockDefinition>();
    }

    public (int Pages, int Blocks) CountSections(SeedTree tree)
    {
        return (0, 0);
    }

    public Task<ISectionSet> SeedBlueprintsAsync(
        SeedTree tree, string seedDefinitionId, string masterLanguage, Guid seedRunId,
        IReadOnlyList<ContentSeederRecord> existingRecords, CancellationToken ct)
    {
        // Every call returns the same empty set instance, so callers get a non-null ISectionSet
        // that carries nothing.
        return Task.FromResult<ISectionSet>(_none);
    }

    public Task PlaceSectionsAsync(
        SeedNode node, ContentReference pageRef, IReadOnlyDictionary<string, ContentReference> blockRefs,
        ISectionSet sections, string language, SaveAction pageAction, CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    public Task CopyLayoutToBranchAsync(
        SeedNode node, PageData branch, ContentReference masterRef, ISectionSet sections,
        string masterLanguage, string language, CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    public Task DeleteBlueprintAsync(Guid blueprintId, CancellationToken ct)
    {
        return Task.CompletedTask;
    }

    private static readonly NoSections _none = new();

    /// <summary>
    /// Has no members, and being private only this class can create one.
    /// </summary>
    private sealed class NoSections : ISectionSet
    {
    }
}
