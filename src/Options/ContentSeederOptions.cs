/*
 * The add-on's settings, bound from the "ContentSeeder" configuration section, with their
 * defaults.
 */
namespace RenleTra.Optimizely.ContentSeeder.Options;

/// Settings of the add-on, bound from the "ContentSeeder" configuration section.
public sealed class ContentSeederOptions
{
    public const string SectionName = "ContentSeeder";

    /// Seeds every definition when the site starts.
    public bool SeedOnStartup { get; set; }

    /// How many items are generated at the same time.
    public int MaxParallelGeneration { get; set; } = 4;

    /// Name of the folder under the global block folder that holds seeded blocks.
    public string SeededBlocksFolder { get; set; } = "Seeded Blocks";

    /// Name of the folder under the global assets root that holds seeded images and videos.
    public string SeededImagesFolder { get; set; } = "Seeded Media";

    /// The .mp4 a Sample video source downloads when it names none; empty leaves such videos unset.
    public string SampleVideoUrl { get; set; } = string.Empty;

    /// Languages every definition is also seeded in, after its master language.
    public string[] AdditionalLanguages { get; set; } = [];
}
