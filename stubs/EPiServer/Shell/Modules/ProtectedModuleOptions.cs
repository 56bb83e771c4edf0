// Stand-in for the CMS host's API: the shell modules the host has registered.
namespace EPiServer.Shell.Modules;

public class ProtectedModuleOptions
{
    public List<ModuleDetails> Items { get; } = [];
}

public class ModuleDetails
{
    public string Name { get; set; } = string.Empty;
}
