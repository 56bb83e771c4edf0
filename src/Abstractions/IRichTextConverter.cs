/*
 * Lets a provider write and read rich text properties without knowing the CMS's rich text type.
 */
namespace RenleTra.Optimizely.ContentSeeder.Abstractions;

/// <summary>Moves HTML in and out of the CMS's rich text type.</summary>
public interface IRichTextConverter
{
    /// <summary>True when properties of <paramref name="propertyType"/> hold rich text.</summary>
    bool IsRichText(Type propertyType);

    /// <summary>A rich text value holding <paramref name="html"/>.</summary>
    object FromHtml(string html);

    /// <summary>The HTML of a rich text value, or null when <paramref name="value"/> is not rich text.</summary>
    string? ReadHtml(object value);
}
