// Stand-in for the CMS host's API: the host's system-wide content roots.
using EPiServer.Core;

namespace EPiServer.Web;

public sealed class SystemDefinition
{
    public static SystemDefinition Current { get; } = new();

    /// <summary>Assets shared by all sites live in the global block folder, as in the CMS.</summary>
    public ContentReference GlobalAssetsRoot => ContentReference.GlobalBlockFolder;
}
