/*
 * Turns a language tag into a CultureInfo, logging a warning and using the cached "en" culture
 * when the tag is not found as a culture.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>Resolving the core's language tag strings to <c>CultureInfo</c>.</summary>
internal static class Cultures
{
    /// <summary>
    /// The definition's language tag string (<c>en</c>, <c>en-US</c>, <c>en-GB</c>) as a culture.
    /// A tag that is no valid culture falls back to <c>en</c>.
    /// </summary>
    internal static CultureInfo Resolve(string language, ILogger logger)
    {
        try
        {
            // Only CultureNotFoundException is caught; a null tag throws ArgumentNullException out
            // of this method.
            return new CultureInfo(language);
        }
        catch (CultureNotFoundException)
        {
            logger.LogWarning("Language tag '{Language}' is not a valid culture identifier. Falling back to 'en'.", language);
            return CultureInfo.GetCultureInfo("en");
        }
    }
}
