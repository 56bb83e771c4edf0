/*
 * Translates between the seeder's string-based ContentHandle and ContentReference by way of the
 * numeric content ID.
 */
using System.Globalization;
using EPiServer.Core;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Media;

/// <summary>
/// Converts the provider-agnostic <see cref="ContentHandle"/> to and from Optimizely's concrete
/// <see cref="ContentReference"/>; the seeder never sees the latter.
/// </summary>
internal static class ContentHandleExtensions
{
    /// <summary>
    /// Null or empty references become ContentHandle.Empty; otherwise only the ID is kept, so ID 42
    /// becomes "42".
    /// </summary>
    public static ContentHandle ToHandle(this ContentReference? reference)
        => reference == null || ContentReference.IsNullOrEmpty(reference)
            ? ContentHandle.Empty
            : new ContentHandle(reference.ID.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Parses with the invariant culture; a non-numeric id makes int.Parse throw FormatException.
    /// </summary>
    public static ContentReference ToReference(this ContentHandle handle)
        => new(int.Parse(handle.Id, CultureInfo.InvariantCulture));
}
