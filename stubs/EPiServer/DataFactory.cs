// Stand-in for EPiServer CMS 6's DataFactory: an in-memory page store, not EPiServer itself.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Filters;
using EPiServer.Security;

namespace EPiServer
{
    public class DataFactory
    {
        private readonly SortedDictionary<int, Dictionary<string, PageData>> _versions = new SortedDictionary<int, Dictionary<string, PageData>>();

        public DataFactory()
        {
            PageData root = new PageData { PageName = "Root", LanguageBranch = string.Empty, MasterLanguageBranch = string.Empty };
            Save(root, SaveAction.Publish, AccessLevel.NoAccess);
        }

        public static DataFactory Instance { get; set; } = new DataFactory();

        public PageData GetPage(PageReference pageLink)
        {
            return GetPage(pageLink, LanguageSelector.MasterLanguage());
        }

        public PageData GetPage(PageReference pageLink, LanguageSelector selector)
        {
            Dictionary<string, PageData> versions = _versions[pageLink.ID];
            PageData page;
            versions.TryGetValue(selector.LanguageBranch ?? versions.Values.First().MasterLanguageBranch, out page);
            return page;
        }

        public PageDataCollection GetChildren(PageReference pageLink, LanguageSelector selector, int startIndex, int maxRows)
        {
            IEnumerable<PageData> children = FindPages(selector).Where(page => pageLink.Equals(page.ParentLink)).Skip(Math.Max(startIndex, 0));
            return new PageDataCollection(maxRows < 0 ? children : children.Take(maxRows));
        }

        public PageDataCollection FindAllPagesWithCriteria(PageReference pageLink, PropertyCriteriaCollection criterias, string languageBranch, LanguageSelector selector)
        {
            // Criteria not marked Required are dropped and the languageBranch argument is unused;
            // EPiServer treats non-required criteria as alternatives, at least one of which must
            // match.
            return new PageDataCollection(FindPages(selector).Where(page => IsBelow(page, pageLink) && criterias.Where(criteria => criteria.Required).All(criteria => Meets(page, criteria))));
        }

        public PageData GetDefaultPageData(PageReference parentPageLink, int pageTypeID, LanguageSelector selector)
        {
            return new PageData { ParentLink = parentPageLink, PageTypeID = pageTypeID, LanguageBranch = selector.LanguageBranch, MasterLanguageBranch = selector.LanguageBranch, StartPublish = DateTime.Now };
        }

        public PageData CreateLanguageBranch(PageReference pageLink, LanguageSelector selector)
        {
            PageData page = GetPage(pageLink).CreateWritableClone();
            page.LanguageBranch = selector.LanguageBranch;
            return page;
        }

        /// <summary>
        /// The action and access level are ignored: every save publishes at once and replaces the
        /// stored version of that language, with no version history, whereas EPiServer publishes
        /// only when the action asks for it.
        /// </summary>
        public PageReference Save(PageData page, SaveAction action, AccessLevel access)
        {
            PageData saved = page.CreateWritableClone();
            if (saved.PageLink == null)
            {
                saved.PageLink = new PageReference(_versions.Count + 1);
                _versions[saved.PageLink.ID] = new Dictionary<string, PageData>();
            }
            saved["PageChangedBy"] = PrincipalInfo.CurrentPrincipal.Identity.Name;
            _versions[saved.PageLink.ID][saved.LanguageBranch] = saved;
            return saved.PageLink;
        }

        public void Move(PageReference pageLink, PageReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess)
        {
            foreach (PageData version in _versions[pageLink.ID].Values)
            {
                version.ParentLink = destination;
            }
        }

        internal string[] GetPageLanguages(PageReference pageLink)
        {
            return pageLink == null ? new string[0] : _versions[pageLink.ID].Keys.ToArray();
        }

        private IEnumerable<PageData> FindPages(LanguageSelector selector)
        {
            return _versions.Keys.Select(id => GetPage(new PageReference(id), selector)).Where(page => page != null);
        }

        private bool IsBelow(PageData page, PageReference ancestor)
        {
            for (PageReference parent = page.ParentLink; parent != null; parent = GetPage(parent).ParentLink)
            {
                if (parent.Equals(ancestor))
                    return true;
            }
            return false;
        }

        private static bool Meets(PageData page, PropertyCriteria criteria)
        {
            object value = page[criteria.Name];
            if (criteria.IsNull)
                return (value != null) == (criteria.Condition == CompareCondition.NotEqual);
            if (value == null)
                return false;

            int comparison = criteria.Type == PropertyDataType.Date ? ((DateTime)value).CompareTo(DateTime.Parse(criteria.Value)) : string.CompareOrdinal(value.ToString(), criteria.Value);
            return criteria.Condition == CompareCondition.LessThan ? comparison < 0 : comparison != 0;
        }
    }
}
