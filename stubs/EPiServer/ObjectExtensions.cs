// Stand-in for the CMS host's API: the model type behind a content instance.
namespace EPiServer;

public static class ObjectExtensions
{
    /// <summary>The stand-in creates content as the model type itself (no runtime proxies), so that is the original type.</summary>
    public static Type GetOriginalType(this object instance) => instance.GetType();
}
