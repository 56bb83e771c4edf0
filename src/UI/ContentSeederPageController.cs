/*
 * Serves the dashboard view to cmsadmin users at /contentseeder and /contentseeder/index, but
 * first checks that the seeder's services are registered. When IContentCapabilities cannot be
 * resolved, it returns a static HTML page explaining the missing setup call instead of the view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using RenleTra.Optimizely.ContentSeeder.Abstractions;

namespace RenleTra.Optimizely.ContentSeeder.UI;

/// <summary>
/// Serves the Content Seeder dashboard page inside the Optimizely shell.
/// </summary>
[Authorize(Policy = "episerver:cmsadmin")]
[Route("contentseeder")]
public sealed class ContentSeederPageController : Controller
{
    public const string DocumentationUrl = "https://docs.example/setup";

    /// <summary>
    /// Shown instead of the dashboard when the package was installed without its services.
    /// The menu item still appears, so a site that skipped the setup step would otherwise see a
    /// dashboard that does nothing.
    /// </summary>
    private const string SetupMessage =
        "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Content Seeder</title></head>" +
        "<body style=\"font-family:sans-serif;max-width:40rem;margin:2rem auto;padding:0 1rem\">" +
        "<h1>Content Seeder is not set up</h1>" +
        "<p>The package is installed, but <code>services.AddContentSeeder()</code> is not called in " +
        "<code>Startup.cs</code> (or <code>Program.cs</code>). Add it to the services setup and restart the site.</p>" +
        "<p><a href=\"" + DocumentationUrl + "\">Documentation</a></p></body></html>";

    [HttpGet("")]
    [HttpGet("index")]
    public IActionResult Index()
    {
        // GetService returns null for an unregistered service rather than throwing; a null here is
        // read as the services setup not having been called.
        if (HttpContext.RequestServices.GetService<IContentCapabilities>() is null)
            return Content(SetupMessage, "text/html; charset=utf-8");

        return View("~/Views/ContentSeeder/Index.cshtml");
    }
}
