/*
 * The opaque handle to the sections a run seeded, passed from the section seeder to the page
 * pass.
 */
namespace RenleTra.Optimizely.ContentSeeder.Definitions;

/// The sections a run seeded, handed from the section seeder to the page pass; only the section
/// seeder that made it reads it.
public interface ISectionSet;
