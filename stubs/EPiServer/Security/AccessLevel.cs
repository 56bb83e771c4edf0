// Stand-in for the CMS host's API: the access a caller needs for an operation. The stand-in keeps
// no access lists, so every caller has full access and any level is met.
namespace EPiServer.Security;

[Flags]
public enum AccessLevel
{
    NoAccess = 0,
}
