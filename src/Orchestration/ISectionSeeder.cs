using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using EPiServer.Core;
using EPiServer.DataAccess;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Section-specific operations invoked by the pass engine. The core
/// assembly has no reference to the Optimizely UI assembly
/// (section block types implement an interface from it), so the
/// section package's engine delegates all IPageLayout-typed work
/// through this seam; a no-op implementation keeps non-sectioned
/// providers working unchanged.
/// </summary>
internal interface ISectionSeeder
{
	/// <summary>Whether this seeder implements section support.</summary>
	bool SupportsSections { get; }

	/// <summary>
	/// The shared section blocks the tree references — their rows seed
	/// once as whole-page standalone blueprints.
	/// </summary>
	IReadOnlyList<BlockDefinition> SharedSectionBlocks(SeedTree tree);

	/// <summary>
	/// The planning counts of page sections and section blocks — computed
	/// from the definitions, so they match what SeedBlueprintsAsync looks
	/// up and is right on a rerun's fully-skipped pass.
	/// </summary>
	(int Pages, int Blocks) CountSections(SeedTree tree);

	/// <summary>
	/// Seeds the run's standalone blueprint drafts — the section blocks'
	/// rows, which have no home content row to carry them — and maps
	/// every page section and section block to its blueprint via the
	/// section records of the run and any prior run.
	/// </summary>
	Task<ISectionSet> SeedBlueprintsAsync(
		SeedTree tree,
		string seedDefinitionId,
		string masterLanguage,
		Guid seedRunId,
		IReadOnlyList<ContentSeederRecord> existingRecords,
		CancellationToken ct);

	/// <summary>Sets the section assignments — and any yet-unmapped rows — on a placed content page.</summary>
	Task PlaceSectionsAsync(
		SeedNode node,
		ContentReference pageRef,
		IReadOnlyDictionary<string, ContentReference> blockRefs,
		ISectionSet sections,
		string language,
		SaveAction pageAction,
		CancellationToken ct);

	/// <summary>Copies the resolved layout of a master section page to its page in another language.</summary>
	Task CopyLayoutToBranchAsync(
		SeedNode node,
		PageData branch,
		ContentReference masterRef,
		ISectionSet sections,
		string masterLanguage,
		string language,
		CancellationToken ct);

	/// <summary>Undoes SeedBlueprintsAsync's draft for a section a later pass could not finish.</summary>
	Task DeleteBlueprintAsync(Guid blueprintId, CancellationToken ct);
}
