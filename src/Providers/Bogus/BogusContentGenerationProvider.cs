/*
 * The default content generation provider. It fills each property it is given with a Faker in
 * the language's locale (English when Bogus has none for it): from the running definition's rule
 * set for the content type when SeedInstanceScope names one that has the property, otherwise
 * from the Bogus property map. Rich
 * text goes through the rich text converter; a property named in the image sizes gets a new
 * stored image; a local block or a list of blocks is made and filled in turn. Content areas and
 * other references are left alone: the seeders place blocks and link pages themselves. Inside a
 * block that is not itself culture-specific, only culture-specific and still empty properties are
 * filled, so a language branch keeps the master's shared values.
 */
using System.Collections;
using System.Reflection;
using Bogus;
using Microsoft.Extensions.Logging;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Options;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

/// <summary>Generates placeholder content with Bogus.</summary>
public sealed class BogusContentGenerationProvider(
    IBogusPropertyMap propertyMap,
    IRichTextConverter richText,
    IContentModelAdapter model,
    IImageContentFactory images,
    ISeedDefinitionAccessor definitions,
    ILogger<BogusContentGenerationProvider> logger)
    : IContentGenerationProvider, IDescribesProvider
{
    /// <summary>How many blocks a block list gets.</summary>
    private const int BlockListCount = 3;

    public ProviderInfo Describe() => new("Bogus", "Placeholder text generated locally");

    public Task PopulateAsync(
        object content,
        IReadOnlyList<PropertyInfo> properties,
        string language,
        Type contentType,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
        CancellationToken ct = default)
        => PopulateWithImageProvidersAsync(content, properties, language, contentType, imageSizes, null, ct);

    public async Task PopulateWithImageProvidersAsync(
        object content,
        IReadOnlyList<PropertyInfo> properties,
        string language,
        Type contentType,
        IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes,
        IReadOnlyDictionary<string, ImageProvider>? imageProviders,
        CancellationToken ct = default)
    {
        // A Faker is not thread-safe, so each call gets its own.
        var faker = new Faker(LocaleFor(language));
        var rules = RulesFor(contentType);

        foreach (var property in properties)
        {
            ct.ThrowIfCancellationRequested();

            if (imageSizes is not null && imageSizes.TryGetValue(property.Name, out var size))
            {
                var provider = imageProviders is not null && imageProviders.TryGetValue(property.Name, out var p) ? p : (ImageProvider?)null;
                await SetImageAsync(content, property, size, provider, ct).ConfigureAwait(false);
                continue;
            }

            Fill(content, property, faker, rules);
        }
    }

    /// <summary>Bogus locales are named like "en" or "nb_NO": the full culture first, then its language, then English.</summary>
    internal static string LocaleFor(string language)
    {
        var parts = language.Split('-', '_');
        var neutral = parts[0].ToLowerInvariant();
        if (parts.Length > 1 && Database.LocaleResourceExists(neutral + "_" + parts[1].ToUpperInvariant()))
        {
            return neutral + "_" + parts[1].ToUpperInvariant();
        }

        return Database.LocaleResourceExists(neutral) ? neutral : "en";
    }

    private async Task SetImageAsync(
        object content, PropertyInfo property, (int Width, int Height) size, ImageProvider? provider, CancellationToken ct)
    {
        if (!model.IsContentReference(property.PropertyType))
        {
            logger.LogWarning("ContentSeeder: {Property} has an image size but cannot hold an image reference; skipped.", property.Name);
            return;
        }

        var image = await images.CreateImageAsync(size.Width, size.Height, provider, ct).ConfigureAwait(false);
        // The factory has logged why nothing was stored; the property keeps its value.
        if (!image.IsEmpty)
        {
            property.SetValue(content, model.FromAsset(property.PropertyType, image));
        }
    }

    /// <summary>The generators of the definition's rule set for the type, under the current instance.</summary>
    private IReadOnlyDictionary<string, Func<Faker, object?>>? RulesFor(Type type)
        => definitions.Current?.Generators?.Find(type, SeedInstanceScope.Current);

    private void Fill(object content, PropertyInfo property, Faker faker, IReadOnlyDictionary<string, Func<Faker, object?>>? rules)
    {
        var type = property.PropertyType;

        // A rule set's generator wins over everything but the image sizes.
        if (rules is not null && rules.TryGetValue(property.Name, out var rule))
        {
            Assign(content, property, rule(faker));
            return;
        }

        // Placed and linked by the seeders, or set from the image sizes.
        if (model.IsContentArea(type) || model.IsContentReference(type))
        {
            return;
        }

        if (model.TryGetBlockListItemType(type, out var itemType))
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
            for (var i = 0; i < BlockListCount; i++)
            {
                var item = model.CreateBlock(itemType);
                FillBlock(item, faker, fillAll: true);
                list.Add(item);
            }

            property.SetValue(content, list);
            return;
        }

        if (model.IsLocalBlock(type))
        {
            var block = property.GetValue(content) ?? model.CreateBlock(type);
            FillBlock(block, faker, fillAll: !LanguageVersionScope.IsActive || model.IsCultureSpecific(property));
            property.SetValue(content, block);
            return;
        }

        if (propertyMap.TryGenerate(property, richText.IsRichText(type), faker, out var value))
        {
            Assign(content, property, value);
        }
    }

    /// <summary>
    /// Sets a generated value: a string on rich text as HTML, a fitting value as it is, anything
    /// else on a string property as text. Null, or a value that does not fit, leaves the property.
    /// </summary>
    private void Assign(object content, PropertyInfo property, object? value)
    {
        var type = property.PropertyType;
        if (value is null)
        {
            return;
        }

        if (value is string html && richText.IsRichText(type))
        {
            property.SetValue(content, richText.FromHtml(html));
        }
        else if (type.IsInstanceOfType(value) || Nullable.GetUnderlyingType(type)?.IsInstanceOfType(value) == true)
        {
            property.SetValue(content, value);
        }
        else if (type == typeof(string))
        {
            property.SetValue(content, value.ToString());
        }
        else
        {
            logger.LogDebug("ContentSeeder: A {ValueType} does not fit {Property} ({PropertyType}); skipped.",
                value.GetType().Name, property.Name, type.Name);
        }
    }

    /// <summary>
    /// Fills a block's own properties. Unless <paramref name="fillAll"/>, only culture-specific
    /// ones, nested blocks and empty ones are filled, which leaves a branch's shared values alone.
    /// </summary>
    private void FillBlock(object block, Faker faker, bool fillAll)
    {
        var blockType = model.GetOriginalType(block) ?? block.GetType();
        var rules = RulesFor(blockType);
        foreach (var property in blockType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanWrite || model.FrameworkPropertyNames.Contains(property.Name))
            {
                continue;
            }

            if (fillAll
                || model.IsCultureSpecific(property)
                || model.IsLocalBlock(property.PropertyType)
                || IsEmpty(property.GetValue(block)))
            {
                Fill(block, property, faker, rules);
            }
        }
    }

    private bool IsEmpty(object? value) => value switch
    {
        null => true,
        string s => s.Length == 0,
        ICollection c => c.Count == 0,
        ValueType => value.Equals(Activator.CreateInstance(value.GetType())),
        _ => richText.ReadHtml(value) is { Length: 0 },
    };
}
