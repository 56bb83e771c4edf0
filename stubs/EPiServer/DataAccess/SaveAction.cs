// Stand-in for the CMS host's API: how a save treats the version it stores. The stand-in keeps one
// version per language, so a draft save and a publish both replace that version.
namespace EPiServer.DataAccess;

public enum SaveAction
{
    /// <summary>Saves the version as a draft.</summary>
    Save,

    /// <summary>Saves the version and publishes it.</summary>
    Publish,
}
