// Stand-in for the CMS host's API: how a save treats the version it stores.
namespace EPiServer.DataAccess;

public enum SaveAction
{
    /// <summary>Stores the version as a draft.</summary>
    Save,

    /// <summary>Stores the version and publishes it.</summary>
    Publish,
}
