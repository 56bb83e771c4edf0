/*
 * Builds a tree of seeded pages and later fills in the links between them. SeedNodesAsync walks
 * the node tree depth-first. For each instance it calls CreatePageAsync, which saves the
 * master-language page and then one language branch per additional language. CreatePageAsync logs
 * each save in the seed tracker as partial and marks it complete afterwards. A ResumeIndex, shared
 * across the whole walk, hands back pages that an earlier run already saved under the same parent
 * with the same content type, and those pages are not rebuilt. Every page reference goes into
 * PageLinks, and ApplyReferences reads it once the walk is done, so reference properties can name
 * any seeded page.
 */
namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using EPiServer.DataAnnotations;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using System.Reflection;

/// <summary>
/// Holds only its injected services and keeps no per-run state, so each run's state travels through
/// the method arguments.
/// </summary>
internal sealed class PageSeeder
{
	private readonly IContentRepository _repo;
	private readonly IContentLoader _loader;
	private readonly IContentTypeRepository _contentTypeRepository;
	private readonly ISeedTracker _tracker;
	private readonly IContentGenerationProvider _contentGenerationProvider;
	private readonly SaveActions _saves;
	private readonly VideoApplier _videos;
	private readonly LanguageTranslator _translator;
	private readonly ISectionSeeder _sections;
	private readonly ILogger _logger;

	public PageSeeder(
		IContentRepository contentRepository,
		IContentLoader contentLoader,
		IContentTypeRepository contentTypeRepository,
		ISeedTracker seedTracker,
		IContentGenerationProvider contentGenerationProvider,
		SaveActions saves,
		VideoApplier videos,
		LanguageTranslator translator,
		ISectionSeeder sections,
		ILogger logger)
	{
		_repo = contentRepository;
		_loader = contentLoader;
		_contentTypeRepository = contentTypeRepository;
		_tracker = seedTracker;
		_contentGenerationProvider = contentGenerationProvider;
		_saves = saves;
		_videos = videos;
		_translator = translator;
		_sections = sections;
		_logger = logger;
	}

	/// <summary>
	/// Depth-first: each instance is created and its whole subtree is seeded before the next
	/// instance. For example, a node with Count 2 and one child with Count 3 yields parent 0, its
	/// three children, parent 1, then its three children, which is eight pages in all.
	/// </summary>
	internal async Task SeedNodesAsync(
		IReadOnlyList<SeedNode> nodes,
		ContentReference parent,
		string seedDefinitionId,
		string language,
		string[] additionalLanguages,
		Dictionary<string, ContentReference> blockRefs,
		ISectionSet sectionSet,
		int depth,
		Guid seedRunId,
		ResumeIndex completePagesQueue,
		PageLinks links,
		CancellationToken ct)
	{
		foreach (var node in nodes)
		{
			for (var i = 0; i < node.Count; i++)
			{
				ct.ThrowIfCancellationRequested();

				var contentReference = await CreatePageAsync(node, i, parent, seedDefinitionId, language, additionalLanguages, blockRefs, sectionSet, depth, seedRunId, completePagesQueue, ct).ConfigureAwait(false);
				// Recorded for resumed pages as well as new ones, so ApplyReferences sees the
				// whole tree.
				links.Add(node, contentReference);

				if (node.Children.Count > 0)
				{
					await SeedNodesAsync(
						node.Children,
						contentReference,
						seedDefinitionId,
						language,
						additionalLanguages,
						blockRefs,
						sectionSet,
						depth + 1,
						seedRunId,
						completePagesQueue,
						links,
						ct).ConfigureAwait(false);
				}
			}
		}
	}

	// Sets ContentReference/PageReference properties once, after all pages are seeded.
	// All pages are seeded by now, so any target page is already resolvable — references
	// can point anywhere: parents, siblings, children, or anything further afield.
	internal void ApplyReferences(
		PageLinks links,
		IReadOnlyDictionary<string, ContentReference> blockRefs,
		string masterLanguage,
		string[] additionalLanguages,
		CancellationToken ct)
	{
		// Reads each recorded page with the node it was built from.
		foreach (var (node, pageRef) in links.Pending)
		{
			ct.ThrowIfCancellationRequested();

			// ToList forces every property check and key lookup now, so a bad property or an
			// unknown key throws before anything is saved for this page.
			var references = node.References
				.Select(reference => (reference, property: ReferenceProperty(node, reference), target: Resolve(node, reference.PropertyName, reference.Key)))
				.ToList();

			// Only assignments accepted by links.NamesPage are set here. CreatePageAsync has
			// already filled the areas whose IDs all appear in blockRefs.
			var areas = node.ContentAreaAssignments.Where(links.NamesPage).ToList();

			// The master pass sets both references and content areas. The loop below passes an
			// empty area list, so translations get references only.
			ApplyReferencesToLanguage(node, pageRef, masterLanguage, references, areas, Resolve);

			// A [CultureSpecific] property keeps its own value on each page version, so the
			// master-language pass above leaves the other translations empty. Copy those too.
			var cultureSpecific = references
				.Where(t => t.property.GetCustomAttribute<CultureSpecificAttribute>() != null)
				.ToList();

			if (cultureSpecific.Count != 0)
			{
				foreach (var language in additionalLanguages)
				{
					ct.ThrowIfCancellationRequested();
					ApplyReferencesToLanguage(node, pageRef, language, cultureSpecific, [], Resolve);
				}
			}
		}

		(ContentReference target, bool isPage) Resolve(SeedNode node, string propertyName, string key)
		{
			// Page keys are checked before block IDs, so a key used by both resolves to the page.
			// The flag is true only for page targets, which ToPropertyValue needs to allow a
			// PageReference.
			if (links.TryGetPage(key, out var page))
			{
				return (page, true);
			}

			if (blockRefs.TryGetValue(key, out var block))
			{
				return (block, false);
			}

			throw new InvalidOperationException(
				$"'{node.Type.Name}.{propertyName}' references unknown key '{key}'. " +
				"Give the target page that key, or declare a block with that ID in SeedTree.Blocks.");
		}
	}

	// Runs the same property checks as ApplyReferences against the declared block IDs.
	internal static void ValidateReferenceProperties(IReadOnlyList<SeedNode> nodes, IReadOnlyCollection<string> blockIds)
	{
		foreach (var node in nodes)
		{
			// Only areas naming at least one non-block ID are checked here, matching the areas
			// that ApplyReferences handles.
			foreach (var area in node.ContentAreaAssignments.Where(a => a.BlockIds.Any(id => !blockIds.Contains(id))))
			{
				ContentAreaProperty(node, area);
			}

			foreach (var reference in node.References)
			{
				var property = ReferenceProperty(node, reference);

				// Any page ID will do: only the kind of target is checked.
				ToPropertyValue(node, reference, property, (new ContentReference(1), !blockIds.Contains(reference.Key)));
			}

			ValidateReferenceProperties(node.Children, blockIds);
		}
	}

	/// <summary>
	/// Loads one language version and skips properties that already hold a value. It takes a
	/// writable clone only when something actually changes, and saves at most once.
	/// </summary>
	private void ApplyReferencesToLanguage(
		SeedNode node,
		ContentReference pageRef,
		string language,
		IReadOnlyList<(ContentReferenceAssignment reference, PropertyInfo property, (ContentReference target, bool isPage) target)> targets,
		IReadOnlyList<ContentAreaAssignment> areas,
		Func<SeedNode, string, string, (ContentReference target, bool isPage)> resolve)
	{
		// A language version that cannot be loaded is logged and skipped, not treated as an error,
		// so the other pages still get their references.
		if (!_loader.TryGet(pageRef, Cultures.Resolve(language, _logger), out PageData page))
		{
			_logger.LogWarning("ContentSeeder: Page {ContentId} ({Language}) could not be loaded, so its references were not set.", pageRef.ID, language);
			return;
		}
		PageData? writable = null;

		foreach (var (reference, property, target) in targets)
		{
			// A non-empty value is kept, so running this pass again leaves earlier or hand-set
			// links as they are.
			if (property.GetValue(page) is ContentReference existing && !ContentReference.IsNullOrEmpty(existing))
			{
				_logger.LogDebug("Keeping existing value of {Property} on page {ContentId} ({Language}).", property.Name, pageRef.ID, language);
				continue;
			}

			// The clone is made on the first change only. If every property is already filled,
			// nothing is saved.
			writable ??= page.CreateWritableClone() ?? throw new InvalidOperationException($"Failed to get writable clone of page {pageRef}.");
			property.SetValue(writable, ToPropertyValue(node, reference, property, target));
		}

		foreach (var area in areas)
		{
			var property = ContentAreaProperty(node, area);

			// Areas that already have items are left alone, for the same reason as the references
			// above.
			if (property.GetValue(page) is ContentArea { Items.Count: > 0 })
			{
				_logger.LogDebug("Keeping existing content of {Property} on page {ContentId} ({Language}).", property.Name, pageRef.ID, language);
				continue;
			}

			var contentArea = new ContentArea();

			foreach (var id in area.BlockIds)
			{
				contentArea.Items.Add(new ContentAreaItem
				{
					ContentLink = resolve(node, area.PropertyName, id).target.ToReferenceWithoutVersion()
				});
			}

			writable ??= page.CreateWritableClone() ?? throw new InvalidOperationException($"Failed to get writable clone of page {pageRef}.");
			property.SetValue(writable, contentArea);
		}

		if (writable is not null)
		{
			// AccessLevel.NoAccess asks for no access level, so the save does not depend on the
			// current user's rights.
			_repo.Save(writable, _saves.ActionFor(writable, ContentProperties.GetContentProperties(node.Type), $"Page {node.Type.Name} ({language})"), AccessLevel.NoAccess);
		}
	}

	private static PropertyInfo ReferenceProperty(SeedNode node, ContentReferenceAssignment reference)
	{
		// Only public instance properties are found, and the lookup is case-sensitive.
		var property = node.Type.GetProperty(reference.PropertyName, BindingFlags.Public | BindingFlags.Instance);

		if (property is null || !property.CanWrite)
		{
			throw new InvalidOperationException($"ContentReferenceAssignment names '{node.Type.Name}.{reference.PropertyName}', which is not a writable property.");
		}

		// Accepts ContentReference and any type derived from it, such as PageReference.
		// ToPropertyValue then decides which targets each type may hold.
		if (!typeof(ContentReference).IsAssignableFrom(property.PropertyType))
		{
			throw new InvalidOperationException(
				$"ContentReferenceAssignment names '{node.Type.Name}.{reference.PropertyName}', which is a {property.PropertyType.Name}. " +
				"It must be a ContentReference or PageReference.");
		}

		return property;
	}

	private static PropertyInfo ContentAreaProperty(SeedNode node, ContentAreaAssignment area)
	{
		var property = node.Type.GetProperty(area.PropertyName, BindingFlags.Public | BindingFlags.Instance);

		// The property type must accept a ContentArea, which means ContentArea itself or a base
		// type of it.
		if (property is null || !property.CanWrite || !property.PropertyType.IsAssignableFrom(typeof(ContentArea)))
		{
			throw new InvalidOperationException($"ContentAreaAssignment names '{node.Type.Name}.{area.PropertyName}', which is not a writable ContentArea property.");
		}

		return property;
	}

	/// <summary>
	/// A property that accepts a plain ContentReference takes any target without its version. For
	/// example, block 42 becomes reference 42. A PageReference property takes page targets only, so
	/// page 17 becomes new PageReference(17). Any other case throws.
	/// </summary>
	private static ContentReference ToPropertyValue(
		SeedNode node,
		ContentReferenceAssignment reference,
		PropertyInfo property,
		(ContentReference target, bool isPage) resolved)
	{
		if (property.PropertyType.IsAssignableFrom(typeof(ContentReference)))
		{
			return resolved.target.ToReferenceWithoutVersion();
		}

		if (property.PropertyType.IsAssignableFrom(typeof(PageReference)) && resolved.isPage)
		{
			return new PageReference(resolved.target.ID);
		}

		throw new InvalidOperationException(
			$"'{node.Type.Name}.{reference.PropertyName}' is a {property.PropertyType.Name}, so it cannot point at '{reference.Key}', " +
			$"which is a block. Use a ContentReference property for a block.");
	}

	/// <summary>
	/// Returns the page's reference. For a resumed page it returns the stored ID and skips all
	/// generation, area, section and branch steps.
	/// </summary>
	private async Task<ContentReference> CreatePageAsync(
		SeedNode node,
		int instanceIndex,
		ContentReference parent,
		string seedDefinitionId,
		string language,
		string[] additionalLanguages,
		Dictionary<string, ContentReference> blockRefs,
		ISectionSet sectionSet,
		int depth,
		Guid seedRunId,
		ResumeIndex completePagesQueue,
		CancellationToken ct)
	{
		using var instanceScope = SeedInstanceScope.Enter(node.Instance);

		// The content type ID is needed both as part of the resume key and to stamp the new page.
		var pageContentType = _contentTypeRepository.Load(node.Type)
			?? throw new InvalidOperationException("ContentSeeder: No content type registered for page type '" + node.Type.FullName + "'. Ensure the type has a [ContentType] attribute and the application has initialised.");

		// Takes the oldest queued record for this parent and type. For example, if an earlier run
		// saved two of three instances under parent 10, the first two calls reuse those pages and
		// the third creates a new one.
		if (completePagesQueue.TryTake(parent.ID, pageContentType.ID, out var record))
		{
			_logger.LogDebug("Skipping already-seeded page (ContentId {ContentId}) on resume.", record.ContentId);
			return new ContentReference(record.ContentId);
		}

		// The page type is known only at run time, so a cached generic method is closed over
		// node.Type and invoked to get a default page under the parent in the resolved culture.
		var page = (PageData)ContentRepositoryMethods.GetDefaultTwoParam.MakeGenericMethod(node.Type).Invoke(_repo, [parent, Cultures.Resolve(language, _logger)])!;

		var contentProperties = ContentProperties.GetContentProperties(node.Type).ToList();

		await _contentGenerationProvider.PopulateWithImageProvidersAsync(page, contentProperties, language, node.Type, node.ImageSizes, node.ImageProviders, ct).ConfigureAwait(false);
		await _videos.ApplyVideosAsync(page, node.Videos, ct).ConfigureAwait(false);

		// Runs after generated content and videos, so Configure can override them for this
		// instance index.
		node.Configure?.Invoke(page, instanceIndex);

		page.ContentTypeID = pageContentType.ID;

		// Fallback name, for example "ArticlePage-2" for instance 2 of an ArticlePage.
		if (string.IsNullOrWhiteSpace(page.Name))
		{
			page.Name = $"{node.Type.Name}-{instanceIndex}";
		}

		// The record is inserted as partial before the save, with ContentId 0 because the ID does
		// not exist yet. If the run stops before MarkCompleteAsync, the record stays partial.
		var trackRecord = new ContentSeederRecord
		{
			Id = Guid.NewGuid(),
			SeedDefinitionId = seedDefinitionId,
			ContentGuid = page.ContentGuid,
			ContentId = 0,
			ContentType = "Page",
			Language = language,
			CreatedUtc = DateTime.UtcNow,
			UpdatedUtc = DateTime.UtcNow,
			SeedRunId = seedRunId,
			IsPartial = true
		};

		await _tracker.InsertAsync(trackRecord, ct).ConfigureAwait(false);

		var action = _saves.ActionFor(page, ContentProperties.GetContentProperties(node.Type), "Page " + node.Type.Name);
		var savedRef = _repo.Save(page, action, AccessLevel.NoAccess);
		trackRecord.ContentId = savedRef.ID;

		// Only areas whose IDs are all known blocks are filled now. Areas naming pages wait for
		// ApplyReferences, when every page exists.
		var areas = node.ContentAreaAssignments.Where(a => a.BlockIds.All(blockRefs.ContainsKey)).ToList();

		if (areas.Count > 0)
		{
			// Reloads the version just saved, because a writable clone is needed to change it
			// again.
			var saved = _loader.Get<PageData>(savedRef);
			var writablePage = saved.CreateWritableClone() ?? throw new InvalidOperationException($"Failed to get writable clone of page {savedRef}.");
			foreach (var area in areas)
			{
				var contentArea = new ContentArea();
				foreach (var id in area.BlockIds)
				{
					if (!blockRefs.TryGetValue(id, out var blockRef))
					{
						throw new InvalidOperationException("ContentAreaAssignment references unknown BlockId '" + id + "'. Ensure this ID is declared in SeedTree.Blocks.");
					}
					contentArea.Items.Add(new ContentAreaItem { ContentLink = blockRef });
				}
				// The property is looked up on the page's runtime type. A name that is not found
				// leaves that area unset.
				var areaProperty = writablePage.GetType().GetProperty(area.PropertyName, BindingFlags.Public | BindingFlags.Instance);
				areaProperty?.SetValue(writablePage, contentArea);
			}
			// Reuses the save action chosen for the first save of this page.
			_repo.Save(writablePage, action, AccessLevel.NoAccess);
		}

		await _sections.PlaceSectionsAsync(node, savedRef, blockRefs, sectionSet, language, action, ct).ConfigureAwait(false);

		// The master is marked complete before its branches, and each branch gets its own tracker
		// record.
		await _tracker.MarkCompleteAsync(trackRecord.Id, savedRef.ID, ct).ConfigureAwait(false);

		foreach (var additionalLanguage in additionalLanguages)
		{
			ct.ThrowIfCancellationRequested();
			await CreatePageLanguageBranchAsync(
				node,
				instanceIndex,
				savedRef,
				seedDefinitionId,
				masterLanguage: language,
				language: additionalLanguage,
				seedRunId,
				sectionSet,
				ct).ConfigureAwait(false);
		}

		return savedRef;
	}

	/// <summary>
	/// Creates one translation of an already saved master page. The translator fills the
	/// language-specific properties, Configure and the section layout are applied, and then the
	/// branch is tracked, saved and marked complete.
	/// </summary>
	private async Task CreatePageLanguageBranchAsync(
		SeedNode node,
		int instanceIndex,
		ContentReference masterRef,
		string seedDefinitionId,
		string masterLanguage,
		string language,
		Guid seedRunId,
		ISectionSet sectionSet,
		CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();

		using var instanceScope = SeedInstanceScope.Enter(node.Instance);

		var pageContentType = _contentTypeRepository.Load(node.Type)
			?? throw new InvalidOperationException("ContentSeeder: No content type registered for page type '" + node.Type.FullName + "'.");

		// Like GetDefault above, CreateLanguageBranch is closed over the runtime page type. The
		// branch is built from masterRef in the target culture.
		var branch = (PageData)ContentRepositoryMethods.CreateLanguageBranch
			.MakeGenericMethod(node.Type)
			.Invoke(_repo, [masterRef, Cultures.Resolve(language, _logger)])!;

		var localPropertyNames = ContentProperties.GetLanguageVersionProperties(node.Type);

		await _translator.PopulateBranchAsync(
			branch,
			masterRef,
			masterLanguage,
			localPropertyNames,
			language,
			node.Type,
			node.ImageSizes,
			node.Videos,
			ct,
			node.ImageProviders).ConfigureAwait(false);

		LanguageTranslator.ConfigureLanguageVersion(branch, node.Configure, instanceIndex, node.Type);

		await _sections.CopyLayoutToBranchAsync(node, branch, masterRef, sectionSet, masterLanguage, language, ct).ConfigureAwait(false);

		if (string.IsNullOrWhiteSpace(branch.Name))
		{
			branch.Name = $"{node.Type.Name}-{instanceIndex}";
		}

		branch.ContentTypeID = pageContentType.ID;

		// Unlike the master record, ContentId is known from the start, because a branch has the
		// same content ID as its master.
		var trackRecord = new ContentSeederRecord
		{
			Id = Guid.NewGuid(),
			SeedDefinitionId = seedDefinitionId,
			ContentGuid = branch.ContentGuid,
			ContentId = masterRef.ID,
			ContentType = "Page",
			Language = language,
			CreatedUtc = DateTime.UtcNow,
			UpdatedUtc = DateTime.UtcNow,
			SeedRunId = seedRunId,
			IsPartial = true
		};

		await _tracker.InsertAsync(trackRecord, ct).ConfigureAwait(false);
		var action = _saves.ActionFor(branch, ContentProperties.GetContentProperties(node.Type), $"Page {node.Type.Name} ({language})");
		var saved = _repo.Save(branch, action, AccessLevel.NoAccess);
		await _tracker.MarkCompleteAsync(trackRecord.Id, saved.ID, ct).ConfigureAwait(false);
	}
}

// Pages already seeded by an earlier, interrupted run, queued per (parentId, contentTypeId)
// in the order they were added, and taken again by CreatePageAsync.
internal sealed class ResumeIndex
{
	/// <summary>
	/// One FIFO queue per parent ID and content type ID pair. Records come out in the order Add
	/// queued them.
	/// </summary>
	private readonly Dictionary<(int parentId, int contentTypeId), Queue<ContentSeederRecord>> _pages = [];

	internal void Add(int parentId, int contentTypeId, ContentSeederRecord record)
	{
		if (!_pages.TryGetValue((parentId, contentTypeId), out var queue))
		{
			// Creates the queue the first time a key is seen. A duplicate record is queued again,
			// so it is taken twice.
			_pages[(parentId, contentTypeId)] = queue = [];
		}

		queue.Enqueue(record);
	}

	internal bool TryTake(int parentId, int contentTypeId, out ContentSeederRecord record)
	{
		record = null!;
		// Returns false when the key was never added or its queue is empty. Each successful call
		// removes one record.
		return _pages.TryGetValue((parentId, contentTypeId), out var queue) && queue.TryDequeue(out record!);
	}
}
