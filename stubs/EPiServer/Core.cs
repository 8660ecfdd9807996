// Stand-in for EPiServer CMS 6's page model (EPiServer.Core), not EPiServer itself.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.DataAbstraction;

namespace EPiServer.Core
{
    public enum PagePublishedStatus
    {
        Published
    }

    public enum PropertyDataType
    {
        Date,
        PageReference
    }

    public class PageReference
    {
        /// <summary>
        /// Fixed at ID 1, the ID the stub DataFactory gives the root it saves first; EPiServer
        /// takes the root page ID from the site's configuration.
        /// </summary>
        public static readonly PageReference RootPage = new PageReference(1);

        public PageReference(int id)
        {
            ID = id;
        }

        public int ID { get; private set; }

        public override bool Equals(object obj)
        {
            PageReference other = obj as PageReference;
            return other != null && other.ID == ID;
        }

        public override int GetHashCode()
        {
            return ID;
        }

        public override string ToString()
        {
            return ID.ToString();
        }
    }

    public class PropertyData
    {
        public object Value { get; set; }

        public bool IsNull
        {
            get { return Value == null; }
        }

        public override string ToString()
        {
            return Convert.ToString(Value);
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> _properties = new Dictionary<string, PropertyData>();

        public PropertyData this[string name]
        {
            get
            {
                PropertyData property;
                _properties.TryGetValue(name, out property);
                return property;
            }
        }

        internal Dictionary<string, PropertyData> Items
        {
            get { return _properties; }
        }
    }

    public class PageData
    {
        public PageData()
        {
            Property = new PropertyDataCollection();
        }

        public PropertyDataCollection Property { get; private set; }

        public object this[string name]
        {
            get { return Property[name] == null ? null : Property[name].Value; }
            // Setting never checks whether the page is read-only, unlike EPiServer, which throws
            // when a page returned by the store is changed without CreateWritableClone.
            set { Property.Items[name] = new PropertyData { Value = value }; }
        }

        public PageReference PageLink { get { return this["PageLink"] as PageReference; } set { this["PageLink"] = value; } }
        public PageReference ParentLink { get { return this["PageParentLink"] as PageReference; } set { this["PageParentLink"] = value; } }
        public PageReference ArchiveLink { get { return this["PageArchiveLink"] as PageReference; } set { this["PageArchiveLink"] = value; } }
        public string PageName { get { return this["PageName"] as string; } set { this["PageName"] = value; } }
        public int PageTypeID { get { return (int?)this["PageTypeID"] ?? 0; } set { this["PageTypeID"] = value; } }
        public string LanguageBranch { get { return this["PageLanguageBranch"] as string; } set { this["PageLanguageBranch"] = value; } }
        public string MasterLanguageBranch { get { return this["PageMasterLanguageBranch"] as string; } set { this["PageMasterLanguageBranch"] = value; } }
        public DateTime StartPublish { get { return (DateTime?)this["PageStartPublish"] ?? DateTime.MinValue; } set { this["PageStartPublish"] = value; } }
        public DateTime StopPublish { get { return (DateTime?)this["PageStopPublish"] ?? DateTime.MaxValue; } set { this["PageStopPublish"] = value; } }

        public bool IsMasterLanguageBranch
        {
            get { return LanguageBranch == MasterLanguageBranch; }
        }

        public bool PendingArchive
        {
            get { return ArchiveLink != null && StopPublish < DateTime.Now; }
        }

        public string[] PageLanguages
        {
            get { return DataFactory.Instance.GetPageLanguages(PageLink); }
        }

        public string StaticLinkURL
        {
            get { return "/?id=" + PageLink; }
        }

        public PageData GetPageLanguage(string languageBranch)
        {
            return DataFactory.Instance.GetPage(PageLink, new LanguageSelector(languageBranch));
        }

        /// <summary>
        /// The status argument is ignored here and only the publish dates are compared; EPiServer
        /// uses the status to decide which checks it makes.
        /// </summary>
        public bool CheckPublishedStatus(PagePublishedStatus status)
        {
            return StartPublish <= DateTime.Now && DateTime.Now < StopPublish;
        }

        public PageData CreateWritableClone()
        {
            PageData clone = new PageData();
            foreach (KeyValuePair<string, PropertyData> property in Property.Items)
            {
                clone[property.Key] = property.Value.Value;
            }
            return clone;
        }
    }

    public class PageDataCollection : List<PageData>
    {
        public PageDataCollection(IEnumerable<PageData> pages) : base(pages)
        {
        }
    }

    public class PropertyCriteria
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public PropertyDataType Type { get; set; }
        public bool Required { get; set; }
        public bool IsNull { get; set; }
        public Filters.CompareCondition Condition { get; set; }
    }

    public class PropertyCriteriaCollection : List<PropertyCriteria>
    {
    }

    public class LanguageSelector
    {
        public LanguageSelector(string languageBranch)
        {
            LanguageBranch = languageBranch;
        }

        public string LanguageBranch { get; private set; }

        public static LanguageSelector MasterLanguage()
        {
            return new LanguageSelector(null);
        }
    }

    public class LanguageNode
    {
        public string Name { get; set; }
    }

    public class LanguageManager
    {
        public static readonly LanguageManager Instance = new LanguageManager();

        public IEnumerable<LanguageNode> GetLanguages()
        {
            return LanguageBranch.ListAll().Select(branch => new LanguageNode { Name = branch.LanguageID });
        }
    }
}
