// Example host: does the CMS site's part so the add-on runs here. The CMS is the in-memory stand-in
// under stubs/EPiServer, and sign-in is the LocalAdmin stand-in. Its URL comes from ASPNETCORE_URLS
// (or --urls), e.g. http://localhost:5080.
using EPiServer;
using EPiServer.Shell.Modules;
using ExampleHost;
using RenleTra.Optimizely.ContentSeeder.Extensions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCmsStandIn(typeof(StartPage).Assembly);
builder.Services.Configure<ProtectedModuleOptions>(modules =>
    modules.Items.Add(new ModuleDetails { Name = "RenleTra.Optimizely.ContentSeeder" }));
builder.Services.AddAuthentication(LocalAdminAuthentication.SchemeName)
    .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, LocalAdminAuthentication>(
        LocalAdminAuthentication.SchemeName, null);
builder.Services.AddAuthorization(options =>
    options.AddPolicy("episerver:cmsadmin", policy => policy.RequireRole(LocalAdminAuthentication.AdminRole)));
builder.Services.AddControllersWithViews();
builder.Services.AddContentSeeder(seeder => seeder.AddDefinition<SampleSeedDefinition>(), configuration: builder.Configuration);

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapGet("/", () => Results.Redirect("/contentseeder"));
app.MapStandInMenu();
app.MapControllers();
app.Run();

public partial class Program;
