/*
 * Turns a seed tree into a line-per-record text and hashes it with SHA-256 into a lowercase hex
 * string. Each line starts with a tag letter and pipe-separated fields, in a fixed order:
 * languages, blocks, page sections with their rows, then nodes depth-first. The helper formatters
 * sort dictionary entries ordinally by key, so dictionary order never changes the digest, while
 * list order does. Section row sources go through a visitor that appends to the same
 * StringBuilder.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RenleTra.Optimizely.ContentSeeder.Options;
namespace RenleTra.Optimizely.ContentSeeder.Definitions;
/// <summary>
/// Computes a deterministic fingerprint of a seed definition's structure.
/// </summary>
/// <remarks>
/// Two seed trees produce the same fingerprint exactly when they declare the
/// same languages, content types, child counts, node keys, references, sections
/// and alternative assets (named image sizes) — the inputs that determine what
/// gets seeded and how.
/// </remarks>
public static class SeedTreeFingerprint
{
	/// <summary>Computes the SHA-256 fingerprint of a seed tree.</summary>
	/// <param name="tree">The resolved seed tree.</param>
	/// <param name="masterLanguage">The run's master language.</param>
	/// <param name="languages">The languages the run seeds.</param>
	/// <returns>A lowercase hex digest.</returns>
	public static string Compute(SeedTree tree, string masterLanguage, IReadOnlyList<string> languages)
	{
		ArgumentNullException.ThrowIfNull(tree);
		var sb = new StringBuilder();
		// A constant prefix; changing it changes every fingerprint, so it can mark a change in the
		// text layout itself.
		sb.Append("v1\n");
		// Null languages count as empty. The list keeps its given order, so the same languages in
		// another order give a different fingerprint.
		sb.Append("L|").Append(masterLanguage).Append('|')
			.AppendJoin(',', languages ?? []).Append('\n');
		
		foreach (var block in tree.Blocks)
		{
			sb.Append("B|").Append(block.Id).Append('|').Append(TypeName(block.Type)).Append('|')
				.Append(Images(block.ImageSizes, block.ImageProviders)).Append(Videos(block.Videos))
				.Append(Instance(block.Instance)).Append('\n');
		}

		// Page-level sections (IPageLayout)
		AppendSections(sb, tree);
		
		foreach (var node in tree.Nodes)
		{
			AppendNode(sb, node, 0);
		}
		
		// ToHexString yields 64 uppercase characters for the 32-byte hash; lowering them matches
		// the documented lowercase digest.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
	}
	private static void AppendRowSource(StringBuilder sb, ISectionRowSource source)
	{
		// Accept picks the RowDefinition or RepeatingElementDefinition visit, and the writer
		// appends straight into sb, after the section's own line.
		source.Accept(new RowSourceWriter(sb));
	}

	private static void AppendSections(StringBuilder sb, SeedTree tree)
	{
		foreach (var section in SectionAccess.SectionsOf(tree))
		{
			sb.Append("S|").Append(section.Id).Append('|').Append(TypeName(section.Type)).Append('|')
				.Append(Images(section.ImageSizes, section.ImageProviders)).Append(Videos(section.Videos))
				.Append(Instance(section.Instance)).Append('\n');

			foreach (var src in section.Rows)
				AppendRowSource(sb, src);
		}
	}

	/// <summary>
	/// Emits one line per section assignment on the node, at the node's indent, so moving a section
	/// between properties or restyling it changes the digest.
	/// </summary>
	private static void AppendSlots(StringBuilder sb, SeedNode node, string indent)
	{
		foreach (var slot in SectionAccess.SectionsOf(node))
		{
			// P = section Placement on a ISectionPage property; sectionized
			// content no longer writes R-ref rows for those properties, so
			// the slot wiring needs its own fingerprint component.
			sb.Append(indent).Append(" P|").Append(slot.SectionId).Append('|')
				.Append(slot.Name).Append('|')
				.Append(Styles(slot.DisplayTemplateKey, slot.DisplaySettings)).Append('\n');
		}
	}

	private static void AppendNode(StringBuilder sb, SeedNode node, int depth)
	{
		// Depth becomes leading spaces, e.g. depth 2 gives "  N|" and "   A|", so identical
		// subtrees at different depths hash differently.
		var indent = new string(' ', depth);
		sb.Append(indent).Append("N|").Append(TypeName(node.Type)).Append('|')
			.Append(node.Count.ToString(CultureInfo.InvariantCulture)).Append('|')
			.Append(Images(node.ImageSizes, node.ImageProviders)).Append(Videos(node.Videos))
			.Append(Instance(node.Instance)).Append(Key(node.Key)).Append('\n');
		// BlockIds are joined in list order, so reordering blocks in a content area changes the
		// fingerprint.
		foreach (var area in node.ContentAreaAssignments)
		{
			sb.Append(indent).Append(" A|").Append(area.PropertyName).Append('|')
				.AppendJoin(',', area.BlockIds).Append('\n');
		}

		foreach (var reference in node.References)
		{
			sb.Append(indent).Append(" R|").Append(reference.PropertyName).Append('|')
				.Append(reference.Key).Append('\n');
		}

		AppendSlots(sb, node, indent);
		
		// Children are written right after their parent's lines, giving a pre-order walk.
		foreach (var child in node.Children)
		{
			AppendNode(sb, child, depth + 1);
		}
	}
	
	internal static string TypeName(Type type)
	{
		// FullName can be null, for example for generic type parameters, so the short name is used
		// then.
		return type.FullName ?? type.Name;
	}

	internal static string Instance(string? instance)
	{
		// A null instance adds nothing, so nodes without one keep the same line as before the
		// field was set.
		return instance is null ? string.Empty : "|I:" + instance;
	}

	internal static string Key(string? key)
	{
		return key is null ? string.Empty : "|K:" + key;
	}

	internal static string Images(
		IReadOnlyDictionary<string, (int Width, int Height)> sizes,
		IReadOnlyDictionary<string, ImageProvider>? providers = null)
	{
		// Example: sizes {thumb:(100,50), hero:(1200,600)} give "hero=1200x600,thumb=100x50"; a
		// null sizes map gives an empty string.
		var assets = sizes is null
			? string.Empty
			: string.Join(',', sizes.OrderBy(k => k.Key, StringComparer.Ordinal)
				.Select(k => string.Create(CultureInfo.InvariantCulture, $"{k.Key}={k.Value.Width}x{k.Value.Height}")));
		// The "|P:" part is added only when providers is non-null and non-empty, so null and empty
		// providers give the same result.
		return providers is not { Count: > 0 }
			? assets
			: assets + "|P:" + string.Join(
				',',
				providers.OrderBy(k => k.Key, StringComparer.Ordinal)
					.Select(k => $"{k.Key}={k.Value}"));
	}

	internal static string Videos(IReadOnlyDictionary<string, VideoSource> videos)
	{
		// Unlike Images, the map must not be null here, since Count is read directly. Entries are
		// joined with ';' and described by VideoSource.Describe.
		return videos.Count == 0
			? string.Empty
			: "|V:" + string.Join(';', videos.OrderBy(k => k.Key, StringComparer.Ordinal)
				.Select(k => k.Key + "=" + k.Value.Describe()));
	}

	internal static string Styles(string? templateKey, IReadOnlyDictionary<string, string> settings)
	{
		// Example: key "wide" with settings {b:2, a:1} gives "wide{a=1,b=2}". A null key leaves
		// just the braces.
		return templateKey + "{" + (settings is null
			? string.Empty
			: string.Join(',', settings.OrderBy(k => k.Key, StringComparer.Ordinal)
				.Select(k => k.Key + "=" + k.Value))) + "}";
	}

	private sealed class RowSourceWriter : ISectionRowSourceVisitor
	{
		private readonly StringBuilder _sb;

		public RowSourceWriter(StringBuilder sb)
		{
			_sb = sb;
		}

		public void Visit(RowDefinition row)
		{
			// Columns get two leading spaces and elements three, so the nesting of a row stays
			// visible in the text.
			_sb.Append(" R|").Append(row.Name).Append('|')
				.Append(Styles(row.DisplayTemplateKey, row.DisplaySettings)).Append('\n');

			foreach (var col in row.Columns)
			{
				_sb.Append("  C|").Append(col.Name).Append('|')
					.Append(Styles(col.DisplayTemplateKey, col.DisplaySettings)).Append('\n');

				foreach (var el in col.Elements)
				{
					_sb.Append("   E|").Append(TypeName(el.Type)).Append('|').Append(el.Name).Append('|')
						.Append(Images(el.ImageSizes, el.ImageProviders)).Append('|')
						.Append(Styles(el.DisplayTemplateKey, el.DisplaySettings)).Append(Videos(el.Videos))
						.Append(Instance(el.Instance)).Append('\n');
				}
			}
		}

		public void Visit(RepeatingElementDefinition repeating)
		{
			// Columns are written as "min-max", e.g. 2 and 4 give "2-4"; "|reuse" appears only
			// when ReuseContent is true.
			_sb.Append(" X|").Append(TypeName(repeating.Type)).Append('|').Append(repeating.Name).Append('|')
				.Append(repeating.MinColumns.ToString(CultureInfo.InvariantCulture)).Append('-')
				.Append(repeating.MaxColumns.ToString(CultureInfo.InvariantCulture)).Append('|')
				.Append(Images(repeating.ImageSizes, repeating.ImageProviders)).Append('|')
				.Append(Styles(repeating.DisplayTemplateKey, repeating.DisplaySettings))
				.Append(repeating.ReuseContent ? "|reuse" : string.Empty)
				.Append(Videos(repeating.Videos)).Append(Instance(repeating.Instance)).Append('\n');
		}
	}
}
