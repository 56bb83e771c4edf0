/*
 * Supplies the shell with a single menu item for the dashboard, shown only to users meeting the
 * cmsadmin policy, and logs each time the shell asks for items.
 */
using System.Collections.Generic;
using EPiServer.Logging;
using EPiServer.Shell.Navigation;

namespace RenleTra.Optimizely.ContentSeeder.UI;

/// <summary>
/// Adds the Content Seeder entry to the Optimizely navigation menu.
/// </summary>
[MenuProvider]
public sealed class ContentSeederMenuProvider : IMenuProvider
{
    private static readonly ILogger _log = LogManager.GetLogger(typeof(ContentSeederMenuProvider));

    /// <summary>
    /// Returns the Content Seeder menu item.
    /// </summary>
    public IEnumerable<MenuItem> GetMenuItems()
    {
        _log.Information("ContentSeeder: GetMenuItems called — menu item being registered.");

        // The first path places the item in the global CMS menu; the second is the page
        // controller's route.
        yield return new UrlMenuItem(
            "Content Seeder",
            "/global/cms/contentseeder",
            "/contentseeder/")
        {
            SortIndex = 100,
            // Same policy the API controller uses.
            AuthorizationPolicy = "episerver:cmsadmin",
        };
    }
}
