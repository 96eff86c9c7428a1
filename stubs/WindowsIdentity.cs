// Stand-in for the Windows account (System.Security.Principal.WindowsIdentity) off Windows, where
// Mono's WindowsIdentity.GetCurrent().User throws: the current Unix account as the SID
// S-1-22-1-<uid> (Mono's own WindowsIdentity.GetCurrent().Token holds the uid).
using System.Security.Principal;

namespace AppAccessLog
{
    class WindowsIdentity
    {
        public SecurityIdentifier User { get; private set; }

        public static WindowsIdentity GetCurrent()
        {
            var uid = System.Security.Principal.WindowsIdentity.GetCurrent().Token;
            return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + uid) };
        }
    }
}
