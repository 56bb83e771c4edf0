/*
 * Checks seed trees without a host: the sample definition must build a tree that passes Validate,
 * each malformed tree must fail with its own message, and language resolution must trim,
 * deduplicate and filter the configured languages.
 */
using ExampleHost;
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Orchestration;
using static RenleTra.Optimizely.ContentSeeder.Definitions.SeedFactory;

namespace RenleTra.Optimizely.ContentSeeder.Tests;

public class DefinitionTests
{
    [Fact]
    public void SampleDefinitionBuildsAValidTree()
    {
        var tree = new SampleSeedDefinition().Build();

        tree.Validate();

        // A tree with sections comes back as an ExperienceSeedTree, and its sections keep the
        // order they were declared in.
        var experience = Assert.IsType<ExperienceSeedTree>(tree);
        Assert.Equal(["columns", "signup"], experience.Sections.Select(s => s.Id));
        Assert.Equal(ImageProvider.Gradient, tree.Blocks[0].ImageProviders![nameof(TeaserBlock.Image)]);
        // Nodes[0] is the start page and Children[0] is its article node, declared once with count
        // 3.
        Assert.Equal(3, tree.Nodes[0].Children[0].Count);
    }

    [Fact]
    public void ValidateRejectsBrokenTrees()
    {
        var teaser = new BlockDefinition("teaser", typeof(TeaserBlock));

        var duplicateBlock = Tree(blocks: [teaser, new BlockDefinition("teaser", typeof(CallToActionBlock))]);
        Assert.Contains("Duplicate id 'teaser'", Assert.Throws<InvalidOperationException>(duplicateBlock.Validate).Message);

        // Blocks come first and sections last; the section reuses the block id 'teaser'.
        var sectionCollides = Tree([teaser], [], [new SectionDefinition("teaser", typeof(CallToActionBlock))]);
        Assert.Contains("collides", Assert.Throws<InvalidOperationException>(sectionCollides.Validate).Message);

        // StartPage is a plain PageData, so giving it section slots is refused.
        var slotOnPlainPage = Tree([], [Experience(typeof(StartPage), sections: [new SectionSlotAssignment("s")])],
            [new SectionDefinition("s", typeof(CallToActionBlock))]);
        Assert.Contains("does not derive from", Assert.Throws<InvalidOperationException>(slotOnPlainPage.Validate).Message);

        var unknownSection = Tree([], [Experience(typeof(LandingPage), sections: [new SectionSlotAssignment("nope")])], []);
        Assert.Contains("unknown SectionId 'nope'", Assert.Throws<InvalidOperationException>(unknownSection.Validate).Message);

        // This case throws when the definition is built, not at Validate: rows are given to
        // TeaserBlock, a block that is not a SectionData.
        Assert.Throws<InvalidOperationException>(() => new SectionDefinition("rows", typeof(TeaserBlock), rows: [new RowDefinition()]));

        // Reference checks run in PageSeeder against the set of block keys passed in, and a page
        // reference property may not name one of them.
        var pageReferenceToBlock = Page(typeof(StartPage), references: [Reference(nameof(StartPage.FeaturedArticle), "teaser")]);
        Assert.Contains("which is a block", Assert.Throws<InvalidOperationException>(
            () => PageSeeder.ValidateReferenceProperties([pageReferenceToBlock], new HashSet<string> { "teaser" })).Message);
    }

    [Fact]
    public void LanguagesDropTheMasterAndOptedOutOnes()
    {
        var options = new ContentSeederOptions { AdditionalLanguages = ["sv", "EN", "da", " sv "] };

        // Trace: 'EN' matches the master 'en', ' sv ' trims to a second 'sv', and 'da' is listed
        // by the definition, so only en then sv remain.
        var languages = SeedLanguages.Resolve(new OptedOut(), options);

        Assert.Equal(["en", "sv"], languages.All);
    }

    private sealed class OptedOut : ISeedDefinition
    {
        public string Id => "opted-out";
        public IReadOnlyList<string> ExtraLanguages => ["da"];
        public SeedTree Build() => Tree();
    }
}
