// Stand-in for the CMS host's API: Visual Builder content. Experiences and sections keep their
// layout with each language version; the mapper moves layouts between content and compositions.
using EPiServer.Core;
using EPiServer.VisualBuilder.Compositions;

namespace EPiServer.VisualBuilder;

/// <summary>A page laid out with Visual Builder.</summary>
public class ExperienceData : PageData
{
    /// <summary>The top-level sections and components; null until a layout is written.</summary>
    internal List<CompositionNode>? Layout { get; set; }

    public new ExperienceData CreateWritableClone() => (ExperienceData)base.CreateWritableClone();
}

/// <summary>A block that lays out rows, columns and elements.</summary>
public class SectionData : BlockData
{
    /// <summary>The section's own rows and components; null until a layout is written.</summary>
    internal List<CompositionNode>? Layout { get; set; }

    public new SectionData CreateWritableClone() => (SectionData)base.CreateWritableClone();
}

public interface ICompositionMapper
{
    /// <summary>A copy of the experience's layout, or null when it has none.</summary>
    Composition? ToComposition(ExperienceData experience, bool includeSectionLayouts);

    /// <summary>Writes a copy of the composition onto the experience, replacing its layout.</summary>
    void Populate(ExperienceData experience, Composition composition);

    /// <summary>Writes a copy of the node's rows and components onto the section as its own layout.</summary>
    void PopulateSection(SectionData section, SectionNode node);
}

internal sealed class CompositionMapper : ICompositionMapper
{
    public Composition? ToComposition(ExperienceData experience, bool includeSectionLayouts)
    {
        if (experience.Layout is null)
        {
            return null;
        }

        var composition = new Composition { ExperienceData = experience };
        foreach (var node in experience.Layout)
        {
            composition.Add(node.Copy());
        }

        return composition;
    }

    public void Populate(ExperienceData experience, Composition composition) =>
        experience.Layout = composition.Nodes.Select(node => node.Copy()).ToList();

    public void PopulateSection(SectionData section, SectionNode node) =>
        section.Layout = node.Nodes.Select(child => child.Copy()).ToList();
}
