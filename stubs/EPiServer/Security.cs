// Stand-in for EPiServer CMS 6's EPiServer.Security, not EPiServer itself: the current principal is the thread's.
using System.Security.Principal;
using System.Threading;

namespace EPiServer.Security
{
    public enum AccessLevel
    {
        NoAccess
    }

    public static class PrincipalInfo
    {
        public static IPrincipal CurrentPrincipal
        {
            get { return Thread.CurrentPrincipal; }
            set { Thread.CurrentPrincipal = value; }
        }

        public static IPrincipal CreatePrincipal(string username)
        {
            return new GenericPrincipal(new GenericIdentity(username), new string[0]);
        }
    }
}
