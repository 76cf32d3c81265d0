/*
 * Reports whether the current Windows identity belongs to the built-in Administrators role,
 * checked through a WindowsPrincipal built from that identity.
 */
using System.Security.Principal;

namespace ZALDETOR
{
    public class PrincipalController : IPrincipal
    {
        public bool IsAdministator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
