namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// The sections a run seeded, handed from the section seeder to the page pass; only the section
/// seeder that made it reads it.
public interface ISectionSet;
