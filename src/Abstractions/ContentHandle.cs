/*
 * A provider-agnostic pointer to a stored asset. The id is the CMS's own identifier in string
 * form; the media helpers turn it into the CMS's reference type and back.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Identifies a stored asset (image or video file) without naming a CMS type.</summary>
/// <param name="Id">The asset's id in string form, e.g. "42".</param>
public readonly record struct ContentHandle(string Id)
{
    /// <summary>No asset: what the factories return when nothing was stored.</summary>
    public static ContentHandle Empty { get; } = new(string.Empty);

    /// <summary>True for <see cref="Empty"/> and for <c>default</c>, whose id is null.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(Id);
}
