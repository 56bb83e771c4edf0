// Stand-in for the CMS host's API: the Visual Builder layout tree. A composition holds sections and
// components; sections hold rows and components; rows hold columns; columns hold components.
using EPiServer.Core;

namespace EPiServer.VisualBuilder.Compositions;

public enum LayoutStructureType
{
    Composition,
    Section,
    Row,
    Column,
    Component,
}

public abstract class CompositionNode
{
    public abstract LayoutStructureType NodeType { get; }

    public string? Name { get; set; }

    public string? DisplayTemplateKey { get; private set; }

    public IReadOnlyDictionary<string, string>? DisplaySettings { get; private set; }

    /// <summary>Sets the display template and its settings (copied) on the node.</summary>
    public CompositionNode WithStyles(string? displayTemplateKey, IReadOnlyDictionary<string, string>? displaySettings)
    {
        DisplayTemplateKey = displayTemplateKey;
        DisplaySettings = displaySettings is null ? null : new Dictionary<string, string>(displaySettings);
        return this;
    }

    /// <summary>A deep copy: child nodes and the content they carry are copied too.</summary>
    internal CompositionNode Copy()
    {
        var copy = CopySelf();
        copy.Name = Name;
        copy.WithStyles(DisplayTemplateKey, DisplaySettings);
        if (this is StructureNode structure)
        {
            foreach (var child in structure.Nodes)
            {
                ((StructureNode)copy).Add(child.Copy());
            }
        }

        return copy;
    }

    private protected abstract CompositionNode CopySelf();
}

public class StructureNode : CompositionNode
{
    private readonly List<CompositionNode> _nodes = [];

    internal StructureNode(LayoutStructureType nodeType) => NodeType = nodeType;

    public override LayoutStructureType NodeType { get; }

    public IReadOnlyList<CompositionNode> Nodes => _nodes;

    public StructureNode AddColumn(string? name = null) =>
        Add(new StructureNode(LayoutStructureType.Column) { Name = name });

    public ComponentNode AddComponent(BlockData component, string? name = null) =>
        Add(new ComponentNode(component) { Name = name });

    internal T Add<T>(T node) where T : CompositionNode
    {
        var allowed = (NodeType, node.NodeType) switch
        {
            (LayoutStructureType.Composition, LayoutStructureType.Section or LayoutStructureType.Component) => true,
            (LayoutStructureType.Section, LayoutStructureType.Row or LayoutStructureType.Component) => true,
            (LayoutStructureType.Row, LayoutStructureType.Column) => true,
            (LayoutStructureType.Column, LayoutStructureType.Component) => true,
            _ => false,
        };
        if (!allowed)
        {
            throw new InvalidOperationException($"A {node.NodeType} node cannot be placed in a {NodeType} node.");
        }

        _nodes.Add(node);
        return node;
    }

    private protected override CompositionNode CopySelf() => new StructureNode(NodeType);
}

/// <summary>The root of an experience's layout.</summary>
public sealed class Composition() : StructureNode(LayoutStructureType.Composition)
{
    /// <summary>The experience this layout is built for.</summary>
    public ExperienceData? ExperienceData { get; set; }

    public SectionNode AddSection(SectionData sectionData, string? name = null) =>
        Add(new SectionNode { SectionData = sectionData, Name = name });

    private protected override CompositionNode CopySelf() => new Composition();
}

public sealed class SectionNode() : StructureNode(LayoutStructureType.Section)
{
    public SectionData SectionData { get; internal set; } = null!;

    public StructureNode AddRow(string? name = null) => Add(new StructureNode(LayoutStructureType.Row) { Name = name });

    private protected override CompositionNode CopySelf() =>
        new SectionNode { SectionData = SectionData?.CreateWritableClone()! };
}

public sealed class ComponentNode(BlockData component) : CompositionNode
{
    public override LayoutStructureType NodeType => LayoutStructureType.Component;

    public BlockData Component { get; } = component;

    private protected override CompositionNode CopySelf() => new ComponentNode(Component.CreateWritableClone());
}
