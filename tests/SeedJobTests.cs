/*
 * Runs seed, reseed, dry run, delete and cancel end to end in the example host. Commands and
 * queries go through IMediator, dashboard calls go over HTTP, and results are checked through
 * IContentLoader and the ISeedTracker records. xUnit makes a new instance for each test, so each
 * test gets its own host and database. The Intro generator wired in the constructor counts every
 * article intro and, once armed through _cancelAtIntro, posts a cancel to the running seed;
 * background operations started over HTTP are awaited by polling SeedOperationMonitor.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using EPiServer;
using Bogus;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.VisualBuilder;
using EPiServer.VisualBuilder.Compositions;
using EPiServer.Web.Routing;
using ExampleHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using RenleTra.MicroMediator.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Abstractions;
using RenleTra.Optimizely.ContentSeeder.Application;
using RenleTra.Optimizely.ContentSeeder.Extensions;
using RenleTra.Optimizely.ContentSeeder.Orchestration;

namespace RenleTra.Optimizely.ContentSeeder.Tests;

/// The commands and queries as AddContentSeeder registers them in the example host.
public sealed class SeedJobTests : IAsyncLifetime
{
    private readonly HostFixture _host;
    /// <summary>
    /// Zero leaves the cancel unarmed, because the counter is at least 1 after its first increment
    /// and so never equals 0.
    /// </summary>
    private int _cancelAtIntro;
    /// <summary>
    /// Counted with Interlocked so each intro gets its own number even if several are generated at
    /// once.
    /// </summary>
    private int _intros;

    /// <summary>
    /// Every ArticlePage intro the host generates goes through Intro below.
    /// </summary>
    public SeedJobTests() => _host = new(builder => builder.ConfigureServices(services =>
        new ContentSeederBuilder(services).ExtendBogusPropertyMap(map => map[nameof(ArticlePage.Intro)] = Intro)));

    // Asks the dashboard to cancel the running seed when the armed article intro is generated.
    private object? Intro(Faker faker)
    {
        // With _cancelAtIntro set to 2, the second intro posts the cancel, so the seed stops
        // partway through the articles; the 202 shows the seed was still running, and the
        // generator is synchronous, hence the blocking Result.
        if (Interlocked.Increment(ref _intros) == _cancelAtIntro)
        {
            Assert.Equal(HttpStatusCode.Accepted, _host.CreateClient().PostAsync("/api/contentseeder/cancel", null).Result.StatusCode);
        }

        return faker.Lorem.Paragraph();
    }

    public Task InitializeAsync()
    {
        // Creating a client builds and starts the host before the test body touches its services.
        _host.CreateClient();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private async Task<T> SendAsync<T>(IRequest<T> request)
    {
        // AddMicroMediator registers the mediator and its handlers as scoped, so each request gets
        // a scope of its own, disposed once the reply is in.
        await using var scope = _host.Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().SendAsync(request);
    }

    private async Task<IReadOnlyList<ContentSeederRecord>> RecordsAsync() =>
        await _host.Services.GetRequiredService<ISeedTracker>().GetByDefinitionAsync("sample", default);

    private IContentLoader Loader => _host.Services.GetRequiredService<IContentLoader>();

    /// <summary>
    /// HTTP seed and delete answer 202 and keep running in the background; this polls every 50 ms,
    /// with no time limit, until the monitor reports nothing running.
    /// </summary>
    private async Task WaitForOperationAsync()
    {
        while (_host.Services.GetRequiredService<SeedOperationMonitor>().Current.IsRunning)
            await Task.Delay(50);
    }

    [Fact]
    public async Task SeedCreatesTheTreeOnceAndTellsTheHandlers()
    {
        Assert.Equal(["sample"], await SendAsync(new GetDefinitionIdsQuery()));

        // A null id seeds all registered definitions, which here is only sample.
        await SendAsync(new SeedCommand(null));

        var records = await RecordsAsync();
        Assert.NotEmpty(records);
        Assert.All(records, r => Assert.False(r.IsPartial));
        // The completion handler got one call, carrying the null id the command was sent with.
        Assert.Equal([null], _host.Completed.Calls);

        var start = Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage));
        Assert.False(string.IsNullOrWhiteSpace(start.Heading));
        Assert.Contains("<p>", start.MainBody!.ToString());
        Assert.Contains(start.Video, new[] { "https://www.youtube.com/watch?v=aqz-KE-bpKQ", "https://vimeo.com/76979871" });
        var image = Loader.Get<ImageFile>(start.HeroImage!);
        var bytes = image.BinaryData!.ReadAllBytes();
        // Bytes 16 and 20 hold the PNG's width and height, which must match the 1200 by 600 the
        // definition asked for HeroImage.
        Assert.Equal((1200, 600), (ReadInt(bytes, 16), ReadInt(bytes, 20)));
        Assert.Equal(3, Loader.GetChildren<ArticlePage>(start.ContentLink).Count());
        // FeaturedArticle was declared with the key of the three-article node, and it resolves to
        // one of those pages.
        Assert.Contains(Loader.GetChildren<ArticlePage>(start.ContentLink), a => a.ContentLink.ID == start.FeaturedArticle!.ID);
        Assert.Equal(2, start.MainContentArea!.Items.Count);
        Assert.Contains(records, r => r.Language == "sv");
        // The signup section is tracked as a SectionInstance record, and the landing page's Signup
        // property holds the English record's content id.
        var signup = Assert.Single(records, r => r is { ContentType: "SectionInstance", BlockDefinitionId: "signup", Language: "en" });
        Assert.Equal(signup.ContentId, Assert.Single(Loader.GetChildren<LandingPage>(start.ContentLink)).Signup!.ID);

        await SendAsync(new SeedCommand("sample"));

        // Seeding again, now by explicit id, adds no records and no second start page.
        Assert.Equal(records.Count, (await RecordsAsync()).Count);
        Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage));
    }

    [Fact]
    public async Task ExperiencePagesHoldTheLayoutTheirSlotsAskForInEveryLanguage()
    {
        await SendAsync(new SeedCommand("sample"));

        // There is only one English SectionInstance record, the shared signup section; the columns
        // section appears as a node inside the layout.
        var signup = (await RecordsAsync()).Single(r => r is { ContentType: "SectionInstance", Language: "en" });
        var start = Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage));
        var landing = Assert.Single(Loader.GetChildren<LandingPage>(start.ContentLink)).ContentLink;
        var mapper = _host.Services.GetRequiredService<ICompositionMapper>();
        var teaserHeadings = new List<string?>();
        foreach (var language in new[] { "en", "sv" })
        {
            Assert.True(Loader.TryGet(landing, CultureInfo.GetCultureInfo(language), out LandingPage page));
            // The layout must hold exactly two root nodes in slot order: the columns section with
            // one row of two single-element columns, then a component pointing at the shared
            // signup content.
            Assert.Collection(mapper.ToComposition(page, includeSectionLayouts: false)!.Nodes,
                columns =>
                {
                    var section = Assert.IsType<SectionNode>(columns);
                    Assert.IsType<ColumnsSection>(section.SectionData);
                    var row = Assert.IsType<StructureNode>(Assert.Single(section.Nodes));
                    var elements = row.Nodes.Select(column => Assert.IsType<ComponentNode>(Assert.Single(((StructureNode)column).Nodes)).Component).ToList();
                    Assert.Equal([typeof(TeaserBlock), typeof(CallToActionBlock)], elements.Select(e => e.GetType()));
                    // The teaser heading is kept per language for the comparison after the loop.
                    teaserHeadings.Add(((TeaserBlock)elements[0]).Heading);
                },
                shared => Assert.Equal(signup.ContentId, Assert.IsType<ComponentNode>(shared).Component.ContentLink.ID));
        }

        // The branch's inline elements are written for its own language, not copied from the master.
        Assert.NotEqual(teaserHeadings[0], teaserHeadings[1]);
    }

    [Fact]
    public async Task AnInlineElementAtTheRootTakesTheRuleSetOfItsOwnSlot()
    {
        await SendAsync(new SeedCommand("sample"));
        var start = Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage));
        var master = Assert.Single(Loader.GetChildren<LandingPage>(start.ContentLink)).CreateWritableClone();
        var mapper = _host.Services.GetRequiredService<ICompositionMapper>();
        var layout = mapper.ToComposition(master, includeSectionLayouts: false)!;
        // The added TeaserBlock becomes a third root node, after the two slot nodes.
        layout.AddComponent(new TeaserBlock());
        mapper.Populate(master, layout);
        // Publishing puts the extra node into the master version the translator loads.
        _host.Services.GetRequiredService<IContentRepository>().Save(master, SaveAction.Publish, AccessLevel.NoAccess);
        var provider = new RuleSetRecorder();
        // The recorder stands in as the generation provider, so every element the copy populates
        // logs its type and the rule set in scope.
        var translator = new CompositionTranslator(Loader, provider, mapper, new GenerationRunner(provider, new()), NullLogger.Instance);

        // Rule sets are passed per root slot, by position: the columns slot gets teaser and cta,
        // the signup slot's entry is left null, and the third entry, editor, belongs to the added
        // root teaser.
        await translator.CopyCompositionToBranchAsync(new LandingPage(), master.ContentLink, "en", "sv", default,
            [new(null, ["teaser", "cta"]), null!, new(null, ["editor"])]);

        // The teaser inside the columns section takes 'teaser'; the only other teaser populated
        // must be the root one, and it must have used 'editor'.
        Assert.Equal("editor", Assert.Single(provider.RuleSets, r => r.Type == typeof(TeaserBlock) && r.RuleSet != "teaser").RuleSet);
    }

    private sealed class RuleSetRecorder : IContentGenerationProvider
    {
        /// <summary>
        /// A ConcurrentBag, so adds from overlapping populate calls are all kept.
        /// </summary>
        public ConcurrentBag<(Type Type, string? RuleSet)> RuleSets { get; } = [];

        public Task PopulateAsync(object content, IReadOnlyList<PropertyInfo> properties, string language, Type contentType,
            IReadOnlyDictionary<string, (int Width, int Height)>? imageSizes, CancellationToken ct = default)
        {
            // SeedInstanceScope.Current is read at call time, so this records the ambient rule set
            // the caller set around this element.
            RuleSets.Add((contentType, SeedInstanceScope.Current));
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task StartUpSeedsOnlyWhenAsked()
    {
        // This test's own host has no SeedOnStartup setting and seeds nothing by itself.
        Assert.Empty(await RecordsAsync());
        Assert.Empty(Loader.GetChildren<StartPage>(ContentReference.RootPage));

        // A second fixture, with its own folder and database, turns SeedOnStartup on.
        await using var seeding = new HostFixture(builder => builder.UseSetting("ContentSeeder:SeedOnStartup", "true"));
        seeding.CreateClient();

        // This is checked straight after CreateClient with no waiting, so the startup seed has
        // finished by the time the host is up.
        Assert.NotEmpty(await seeding.Services.GetRequiredService<ISeedTracker>().GetByDefinitionAsync("sample", default));
        Assert.Single(seeding.Services.GetRequiredService<IContentLoader>().GetChildren<StartPage>(ContentReference.RootPage));
    }

    [Fact]
    public async Task CancelStopsASeedThatTheNextSeedFinishes()
    {
        _cancelAtIntro = 2;
        // Seeding over HTTP runs in the background, and the armed intro cancels it partway.
        Assert.Equal(HttpStatusCode.Accepted, (await _host.CreateClient().PostAsync("/api/contentseeder/seed", null)).StatusCode);
        await WaitForOperationAsync();

        Assert.Equal("Cancelled", _host.Services.GetRequiredService<SeedOperationMonitor>().Current.Outcome);
        var kept = Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage)).ContentLink;
        // Cancel keeps what was already saved: the start page stays, with one or two of its three
        // articles.
        Assert.InRange(Loader.GetChildren<ArticlePage>(kept).Count(), 1, 2);

        // The next seed resumes the partial tree: it keeps the same start page, fills in the
        // missing articles and leaves no record partial.
        await SendAsync(new SeedCommand(null));

        var start = Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage)).ContentLink;
        Assert.Equal(kept.ID, start.ID);
        Assert.Equal(3, Loader.GetChildren<ArticlePage>(start).Count());
        Assert.All(await RecordsAsync(), r => Assert.False(r.IsPartial));
    }

    [Fact]
    public async Task DryRunCountsWhatASeedWouldCreate()
    {
        var before = Assert.Single((await SendAsync(new DryRunQuery(null))).Definitions);
        Assert.True(before.WouldCreate > 0);
        Assert.Equal(["en", "sv"], before.Languages);

        await SendAsync(new SeedCommand("sample"));

        var after = Assert.Single((await SendAsync(new DryRunQuery("sample"))).Definitions);
        // After seeding, nothing is left to create and the definition is not reported as changed.
        Assert.Equal(0, after.WouldCreate);
        Assert.False(after.Changed);
        Assert.Empty(await SendAsync(new GetChangedDefinitionsQuery()));
    }

    [Fact]
    public async Task ReseedReplacesAndDeleteRemovesTheContent()
    {
        await SendAsync(new SeedCommand(null));
        var first = Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage)).ContentLink;

        // Reseed removes the tree and creates it again, so the start page comes back with a new
        // id.
        await SendAsync(new ReseedCommand("sample"));

        var second = Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage)).ContentLink;
        Assert.NotEqual(first.ID, second.ID);
        // The seed and the reseed each called the completion handler once.
        Assert.Equal(2, _host.Completed.Calls.Count);

        // With no editor pages under the seeded tree, the delete goes through without any
        // question.
        await SendAsync(new DeleteAllCommand(null));

        Assert.Empty(await RecordsAsync());
        Assert.Empty(Loader.GetChildren<StartPage>(ContentReference.RootPage));
    }

    [Fact]
    public async Task ApiServesTheDashboardAndRunsOperations()
    {
        var client = _host.CreateClient();
        // A definition the site no longer registers drops out of the status.
        await _host.Services.GetRequiredService<ISeedTracker>().InsertAsync(new ContentSeederRecord
        {
            Id = Guid.NewGuid(), SeedDefinitionId = "retired", ContentType = "Page", Language = "en",
            CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
        }, default);

        var page = await client.GetStringAsync("/contentseeder");
        Assert.Contains("api/contentseeder", page);

        // An unknown definition id is refused with 400, and cancel with nothing running with 409,
        // before a real seed is started.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/contentseeder/seed?definitionId=nope", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/api/contentseeder/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync("/api/contentseeder/seed", null)).StatusCode);

        JsonElement status;
        do
        {
            await Task.Delay(100);
            // Polled every 100 ms until the operation stops; the JSON property names arrive
            // camel-cased.
            status = await client.GetFromJsonAsync<JsonElement>("/api/contentseeder/status");
        }
        while (status.GetProperty("operation").GetProperty("isRunning").GetBoolean());

        Assert.Equal("Completed", status.GetProperty("operation").GetProperty("outcome").GetString());
        var definition = Assert.Single(status.GetProperty("definitions").EnumerateArray());
        Assert.Equal("sample", definition.GetProperty("seedDefinitionId").GetString());
        Assert.True(definition.GetProperty("pages").GetInt32() > 0);
        Assert.Equal("Bogus", status.GetProperty("providers").GetProperty("text").GetProperty("name").GetString());
    }

    [Fact]
    public async Task MenuListsTheDashboardForCmsAdmins()
    {
        var menu = await _host.CreateClient().GetFromJsonAsync<JsonElement>(StandInRoutes.Menu);

        // The dashboard's menu item points at its URL with a trailing slash and carries the admin
        // policy, and that URL must serve the dashboard page.
        var item = Assert.Single(menu.EnumerateArray(), i => i.GetProperty("text").GetString() == "Content Seeder");
        Assert.Equal("/contentseeder/", item.GetProperty("url").GetString());
        Assert.Equal("episerver:cmsadmin", item.GetProperty("authorizationPolicy").GetString());
        Assert.Contains("api/contentseeder", await _host.CreateClient().GetStringAsync(item.GetProperty("url").GetString()));
    }

    [Fact]
    public async Task DeleteAsksBeforeTakingEditorPagesAndMovesThemOnRequest()
    {
        await SendAsync(new SeedCommand(null));
        var repository = _host.Services.GetRequiredService<IContentRepository>();
        var start = Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage));
        // Archive sits at the root, outside the seed, so it is a valid place to move editor pages
        // to.
        var archive = repository.GetDefault<ArticlePage>(ContentReference.RootPage);
        archive.Name = "Archive";
        var archiveRef = repository.Save(archive, SaveAction.Publish, AccessLevel.NoAccess);
        // This is a page an editor added under the seeded start page, which a delete would take
        // with it.
        var editorPage = repository.GetDefault<ArticlePage>(start.ContentLink);
        editorPage.Name = "Editor's own";
        var editorRef = repository.Save(editorPage, SaveAction.Publish, AccessLevel.NoAccess);
        // A page record left partial before its save names no page.
        await _host.Services.GetRequiredService<ISeedTracker>().InsertAsync(new ContentSeederRecord
        {
            Id = Guid.NewGuid(), SeedDefinitionId = "sample", ContentType = "Page", Language = "en", IsPartial = true,
            CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
        }, default);
        var client = _host.CreateClient();

        // Without a choice for editor content, the delete is refused with 422 and returns a report
        // instead of running.
        var asked = await client.PostAsync("/api/contentseeder/delete", null);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, asked.StatusCode);
        var report = await asked.Content.ReadFromJsonAsync<JsonElement>();
        // The report lists only the editor's page, since the partial record adds no entry, and
        // Archive is among the offered move targets.
        Assert.Equal(editorRef.ID, Assert.Single(report.GetProperty("pages").EnumerateArray()).GetProperty("contentId").GetInt32());
        Assert.Contains(report.GetProperty("targets").EnumerateArray(), t => t.GetProperty("contentId").GetInt32() == archiveRef.ID);

        // The seeded start page, which this delete removes, is refused as a move target with 400.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await client.PostAsync($"/api/contentseeder/delete?editorContent=move&moveTargetId={start.ContentLink.ID}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted,
            (await client.PostAsync($"/api/contentseeder/delete?editorContent=move&moveTargetId={archiveRef.ID}", null)).StatusCode);

        await WaitForOperationAsync();
        Assert.Empty(Loader.GetChildren<StartPage>(ContentReference.RootPage));
        // The editor page survived the delete and is now Archive's only child.
        Assert.Equal(editorRef.ID, Assert.Single(Loader.GetChildren<ArticlePage>(archiveRef)).ContentLink.ID);

        // "anyway" takes the editor's pages with the seeded ones.
        await SendAsync(new SeedCommand(null));
        var again = repository.GetDefault<ArticlePage>(Assert.Single(Loader.GetChildren<StartPage>(ContentReference.RootPage)).ContentLink);
        again.Name = "Editor's second";
        var againRef = repository.Save(again, SaveAction.Publish, AccessLevel.NoAccess);
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync("/api/contentseeder/delete?editorContent=anyway", null)).StatusCode);

        await WaitForOperationAsync();
        Assert.Empty(Loader.GetChildren<StartPage>(ContentReference.RootPage));
        Assert.False(Loader.TryGet(againRef, CultureInfo.GetCultureInfo("en"), out ArticlePage _));
        // Archive is not part of the seed, so the page moved there earlier is still there.
        Assert.Single(Loader.GetChildren<ArticlePage>(archiveRef));
    }

    /// <summary>
    /// Reads a big-endian 32-bit integer, as PNG stores sizes; for example, 00 00 04 B0 gives 1200.
    /// </summary>
    private static int ReadInt(byte[] bytes, int offset) =>
        bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3];
}
