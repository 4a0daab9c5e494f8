using System.Security.AccessControl;
using System.Security.Principal;

namespace SyriVio.Common.Windows;

/// <summary>
/// Classifications of the access-control state for private state storage. Invalid is the zero value
/// and therefore the default.
/// </summary>
internal enum PrivateStateAclKind
{
    Invalid,
    Private,
    ProtectedLegacy,
    RestrictedInheritance,
    ApplicationLegacyInheritance
}
