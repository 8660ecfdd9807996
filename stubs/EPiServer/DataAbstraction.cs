// Stand-in for EPiServer CMS 6's EPiServer.DataAbstraction lists, not EPiServer itself: each List hands back the store's own list, which a host fills.
using System.Collections.Generic;

namespace EPiServer.DataAbstraction
{
    public class LanguageBranch
    {
        private static readonly List<LanguageBranch> _branches = new List<LanguageBranch>();

        public string LanguageID { get; set; }

        public static List<LanguageBranch> ListAll()
        {
            return _branches;
        }
    }

    public class PageType
    {
        private static readonly List<PageType> _pageTypes = new List<PageType>();

        public int ID { get; set; }
        public string LocalizedName { get; set; }

        public static List<PageType> List()
        {
            return _pageTypes;
        }
    }

    public class ScheduledJob
    {
        private static readonly List<ScheduledJob> _jobs = new List<ScheduledJob>();

        public bool IsEnabled { get; set; }
        public string TypeName { get; set; }

        public static List<ScheduledJob> List()
        {
            return _jobs;
        }
    }
}
