/*
 * The kinds of picture a definition can ask for when an image is generated.
 */
namespace RenleTra.Optimizely.ContentSeeder.Options;

/// How a seeded image is drawn; Default leaves the choice to the image source.
public enum ImageProvider
{
    Default,
    Gradient,
    Solid,
    Noise,
}
