/*
 * The default property map. A generator registered for the property's name wins; otherwise rich
 * text gets a heading and paragraphs of HTML, strings are chosen by words in the property name
 * (email, url, name, title, description...) with a sentence as fallback, and numbers, booleans
 * and dates get random values. Any other type gets nothing.
 */
using System.Net;
using System.Reflection;
using Bogus;
using Microsoft.Extensions.Options;

namespace RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

/// <summary>Maps properties to Bogus values by name and type.</summary>
public sealed class BogusPropertyMap(IOptions<BogusGeneratorMapOptions> options) : IBogusPropertyMap
{
    // First match wins, so the more specific words come first: "CompanyName" is a company, not
    // a person, and "ButtonText" a short label, not a paragraph.
    private static readonly (string[] Words, Func<Faker, string> Generate)[] _stringRules =
    [
        (["Email"], f => f.Internet.Email()),
        (["Url", "Link", "Href"], f => f.Internet.Url()),
        (["Phone"], f => f.Phone.PhoneNumber()),
        (["Company"], f => f.Company.CompanyName()),
        (["City"], f => f.Address.City()),
        (["Country"], f => f.Address.Country()),
        (["Address", "Street"], f => f.Address.StreetAddress()),
        (["Name", "Author"], f => f.Name.FullName()),
        (["Button", "Cta"], f => f.Lorem.Sentence(2, 1).TrimEnd('.')),
        (["Title", "Heading", "Headline", "Label", "Caption"], f => f.Lorem.Sentence(4, 3).TrimEnd('.')),
        (["Description", "Summary", "Intro", "Teaser", "Excerpt", "Text", "Body"], f => f.Lorem.Paragraph()),
    ];

    private readonly Dictionary<string, Func<Faker, object?>> _additional = options.Value.AdditionalGenerators;

    public bool TryGenerate(PropertyInfo property, bool isRichText, Faker faker, out object? value)
    {
        if (_additional.TryGetValue(property.Name, out var generator))
        {
            value = generator(faker);
            return true;
        }

        value = isRichText
            ? Html(faker)
            : Generate(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, faker);
        return value is not null;
    }

    private static object? Generate(string name, Type type, Faker faker)
    {
        if (type == typeof(string))
        {
            foreach (var (words, generate) in _stringRules)
            {
                if (words.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                {
                    return generate(faker);
                }
            }

            return faker.Lorem.Sentence();
        }

        if (type == typeof(int)) return faker.Random.Int(1, 100);
        if (type == typeof(long)) return (long)faker.Random.Int(1, 100);
        if (type == typeof(double)) return Math.Round(faker.Random.Double(1, 100), 2);
        if (type == typeof(decimal)) return Math.Round(faker.Random.Decimal(1, 100), 2);
        if (type == typeof(bool)) return faker.Random.Bool();
        if (type == typeof(DateTime)) return faker.Date.Past();
        return null;
    }

    private static string Html(Faker faker)
        => "<h2>" + WebUtility.HtmlEncode(faker.Lorem.Sentence(4, 3).TrimEnd('.')) + "</h2>"
           + string.Concat(Enumerable.Range(0, 3).Select(_ => "<p>" + WebUtility.HtmlEncode(faker.Lorem.Paragraph()) + "</p>"));
}
