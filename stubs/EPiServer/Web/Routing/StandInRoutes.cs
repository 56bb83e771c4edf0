// Stand-in for the CMS host's API: the routes the stand-in host serves.
namespace EPiServer.Web.Routing;

public static class StandInRoutes
{
    /// <summary>Where MapStandInMenu lists the shell menu items by default.</summary>
    public const string Menu = "/episerver/menu";
}
