/*
 * Tests the Bogus text provider and the built-in image source as AddContentSeeder registers them,
 * with no host running.
 */
using System.Reflection;
using Bogus;
using ExampleHost;
using Microsoft.Extensions.DependencyInjection;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Extensions;
using RenleTra.Optimizely.ContentSeeder.Options;
using RenleTra.Optimizely.ContentSeeder.Providers.Bogus;

namespace RenleTra.Optimizely.ContentSeeder.Tests;

public class ProviderTests
{
    [Fact]
    public void ExtensionOverridesTheDefaultMap()
    {
        var services = new ServiceCollection();
        // The map is keyed by property name, so only Heading is replaced and Text below still gets
        // its default generator.
        services.AddContentSeeder(seeder => seeder.ExtendBogusPropertyMap(map => map["Heading"] = _ => "Fixed heading"));
        var map = services.BuildServiceProvider().GetRequiredService<IBogusPropertyMap>();
        var faker = new Faker();

        Assert.True(map.TryGenerate(Property<TeaserBlock>(nameof(TeaserBlock.Heading)), false, faker, out var heading));
        Assert.True(map.TryGenerate(Property<TeaserBlock>(nameof(TeaserBlock.Text)), false, faker, out var text));
        // Called with true, the rich-text body comes back as markup starting with '<'.
        Assert.True(map.TryGenerate(Property<ArticlePage>(nameof(ArticlePage.MainBody)), true, faker, out var body));

        Assert.Equal("Fixed heading", heading);
        Assert.IsType<string>(text);
        Assert.NotEqual("Fixed heading", text);
        Assert.StartsWith("<", (string)body!);
    }

    [Theory]
    [InlineData(ImageProvider.Gradient)]
    [InlineData(ImageProvider.Noise)]
    public async Task ImageHasTheAskedSize(ImageProvider provider)
    {
        var services = new ServiceCollection();
        services.AddContentSeeder();
        using var scope = services.BuildServiceProvider().CreateScope();

        // 37 by 21 are odd, unequal sizes, so a provider that rounded or swapped them would fail.
        var image = await scope.ServiceProvider.GetRequiredService<IImageSource>().GetImageAsync(new ImageRequest(37, 21, provider));

        Assert.Equal(".png", image!.Extension);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], image.Bytes[..4]);
        // In a PNG the signature and the IHDR chunk's length and type fill 16 bytes, then width
        // and height follow as big-endian 32-bit integers; Reverse turns them into the
        // little-endian order BitConverter reads on common hosts.
        Assert.Equal(37, BitConverter.ToInt32(image.Bytes[16..20].Reverse().ToArray()));
        Assert.Equal(21, BitConverter.ToInt32(image.Bytes[20..24].Reverse().ToArray()));
    }

    private static PropertyInfo Property<T>(string name) => typeof(T).GetProperty(name)!;
}
