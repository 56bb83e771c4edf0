/*
 * Lets the seeder recognise XhtmlString properties, wrap generated HTML in one, and read the HTML
 * back out, returning null for any other value.
 */
using System;
using EPiServer.Core;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.Providers;

/// <summary>
/// Moves rich text through the CMS's native <c>XhtmlString</c> type.
/// </summary>
public sealed class XhtmlRichTextConverter : IRichTextConverter
{
    public bool IsRichText(Type propertyType) => propertyType == typeof(XhtmlString);

    public object FromHtml(string html) => new XhtmlString(html);

    public string? ReadHtml(object value) => value is XhtmlString xhtml ? xhtml.ToString() : null;
}
