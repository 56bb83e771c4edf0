/*
 * Part of the example host: its one seed definition, a small site built from the example host's
 * own content types, to run the add-on against.
 */
using RenleTra.Optimizely.ContentSeeder.Definitions;
using RenleTra.Optimizely.ContentSeeder.Options;
using static RenleTra.Optimizely.ContentSeeder.Definitions.SeedFactory;

namespace ExampleHost;

/// A start page with three articles, blocks in a content area, a page reference, an image, a video
/// from links, and an Experience page with sections; seeded in English and the configured languages.
public sealed class SampleSeedDefinition : ISeedDefinition
{
    public string Id => "sample";

    public SeedTree Build() => Tree(
        blocks:
        [
            new BlockDefinition("teaser", typeof(TeaserBlock), imageSizes: Image(nameof(TeaserBlock.Image), 640, 360, ImageProvider.Gradient)),
            new BlockDefinition("cta", typeof(CallToActionBlock)),
        ],
        nodes:
        [
            Page(
                typeof(StartPage),
                contentAreaAssignments: [new ContentAreaAssignment(nameof(StartPage.MainContentArea), "teaser", "cta")],
                imageSizes: Image(nameof(StartPage.HeroImage), 1200, 600),
                videos: Video(nameof(StartPage.Video), VideoSource.FromLinks(
                    "https://www.youtube.com/watch?v=aqz-KE-bpKQ", "https://vimeo.com/76979871")),
                references: [Reference(nameof(StartPage.FeaturedArticle), "first-article")],
                children:
                [
                    Page(typeof(ArticlePage), count: 3, key: "first-article"),
                    Experience(typeof(LandingPage), sections: [new SectionSlotAssignment("columns"), new SectionSlotAssignment("signup")],
                        references: [Reference(nameof(LandingPage.Signup), "signup")]),
                ]),
        ],
        sections:
        [
            new SectionDefinition("columns", typeof(ColumnsSection), rows:
            [
                new RowDefinition([
                    new ColumnDefinition([new ElementDefinition(typeof(TeaserBlock))]),
                    new ColumnDefinition([new ElementDefinition(typeof(CallToActionBlock))]),
                ]),
            ]),
            new SectionDefinition("signup", typeof(CallToActionBlock)),
        ]);
}
