/*
 * Chooses between publishing and saving as a draft by reflecting over a content object's
 * properties and testing each readable property marked [Required] for an empty value. The chooser
 * holds only a logger, so one instance can be shared by every seeder that saves content.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using EPiServer.Core;
using EPiServer.DataAccess;
using Microsoft.Extensions.Logging;

namespace RenleTra.Optimizely.ContentSeeder.Orchestration;

/// <summary>
/// Works out which <see cref="EPiServer.DataAccess.SaveAction"/> a create should use: it never publishes
/// an item with an empty required field. Such an item is saved as a draft instead, and the run log warns about it.
/// </summary>
internal sealed class SaveActions
{
    private readonly ILogger _logger;

    public SaveActions(ILogger logger) => _logger = logger;

    internal SaveAction ActionFor(object content, IEnumerable<PropertyInfo> properties, string description)
    {
        // Every empty required field is collected, not just the first, so the warning names them
        // all; for example, a blank Title and a blank MainBody log as "Title, MainBody".
        var emptyRequiredFields = properties
            .Where(p => p.CanRead && Attribute.IsDefined(p, typeof(RequiredAttribute)) && IsEmpty(p.GetValue(content)))
            .Select(p => p.Name)
            .ToList();
        if (emptyRequiredFields.Count == 0)
        {
            return SaveAction.Publish;
        }

        _logger.LogWarning(
            "ContentSeeder: {Item} has an empty required field ({Fields}), so it is saved as a draft and not published.",
            description,
            string.Join(", ", emptyRequiredFields));
        return SaveAction.Save;
    }

    /// <summary>
    /// Whitespace-only strings and rich text count as empty, as does a null or empty content
    /// reference; any other value, including an int 0 or false, counts as filled.
    /// </summary>
    private static bool IsEmpty(object? value) => value switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        XhtmlString xhtml => string.IsNullOrWhiteSpace(xhtml.ToString()),
        ContentReference reference => ContentReference.IsNullOrEmpty(reference),
        _ => false,
    };
}
