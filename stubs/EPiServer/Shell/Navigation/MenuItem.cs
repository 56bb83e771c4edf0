// Stand-in for the CMS host's API: the shell's navigation menu and the providers that fill it.
namespace EPiServer.Shell.Navigation;

public interface IMenuProvider
{
    IEnumerable<MenuItem> GetMenuItems();
}

/// <summary>Marks an <see cref="IMenuProvider"/> the shell should ask for menu items.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class MenuProviderAttribute : Attribute;

public class MenuItem(string text, string path)
{
    public string Text { get; } = text;

    /// <summary>The item's place in the menu tree, e.g. "/global/cms/contentseeder".</summary>
    public string Path { get; } = path;

    public string? Url { get; set; }

    public int SortIndex { get; set; }

    /// <summary>The policy a user must meet to see the item; null shows it to everyone.</summary>
    public string? AuthorizationPolicy { get; set; }
}

public class UrlMenuItem : MenuItem
{
    public UrlMenuItem(string text, string path, string url) : base(text, path) => Url = url;
}
