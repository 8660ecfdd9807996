// Stand-in for small parts of EPiServer CMS 6 (save actions, its own archive job, the admin input control base), not EPiServer itself.
using System;
using System.Web.UI;

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction
    {
        Save = 1,
        Publish = 2,
        ForceNewVersion = 4
    }
}

namespace EPiServer.Util
{
    // EPiServer's own archive job: only its type is used.
    public class PageArchiveJob
    {
    }
}

namespace EPiServer.Web.WebControls
{
    public abstract class InputBase : Control
    {
    }
}
