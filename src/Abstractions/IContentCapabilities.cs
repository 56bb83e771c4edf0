/*
 * What the host's content model offers the seeder: whether Visual Builder sections
 * can be seeded.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// What the host's content model offers the seeder.
public interface IContentCapabilities
{
    /// Whether the host has Visual Builder sections.
    bool SupportsSections { get; }
}
