// Stand-in for the CMS host's API: the file extensions a media type accepts.
namespace EPiServer.Framework.DataAnnotations;

[AttributeUsage(AttributeTargets.Class)]
public sealed class MediaDescriptorAttribute : Attribute
{
    /// <summary>Comma-separated extensions without dots, e.g. "jpg,png".</summary>
    public string? ExtensionString { get; set; }
}
