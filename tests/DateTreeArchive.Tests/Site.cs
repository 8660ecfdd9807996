/*
 * Builds test fixtures on the stubs, and every test calls Reset first, because the store and lists
 * it fills are static. Reset swaps in a new DataFactory holding only the root, registers en and sv
 * with the Standard and Container page types, empties the scheduled jobs, signs in as "editor" and
 * saves the archive settings. CreatePage saves an English page and adds a Swedish branch to it.
 * Get reads one language version, and Child finds a child by its name in one language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.PlugIn;
using EPiServer.Security;

namespace Dorvatix.DateTreeArchive.Tests
{
    // A site in two languages (en master, sv), made as a host and its editors would make it.
    internal static class Site
    {
        /// <summary>
        /// IDs are registered in this order, which is also the order the page type list shows them.
        /// </summary>
        public const int StandardPageType = 1;
        public const int ContainerPageType = 2;

        public static void Reset(string subFolderFormat, int subArchivePageType, string runAsUser)
        {
            // A new store saves its root first, so the root is always page 1 again.
            DataFactory.Instance = new DataFactory();
            LanguageBranch.ListAll().Clear();
            LanguageBranch.ListAll().AddRange(new[] { new LanguageBranch { LanguageID = "en" }, new LanguageBranch { LanguageID = "sv" } });
            PageType.List().Clear();
            PageType.List().AddRange(new[] { new PageType { ID = StandardPageType, LocalizedName = "Standard" }, new PageType { ID = ContainerPageType, LocalizedName = "Container" } });
            // With the list empty, EPiServer's own archive job counts as absent unless a test adds
            // it.
            ScheduledJob.List().Clear();
            // Saves made by the job's run-as user can then be told apart from the "editor" saves
            // of the fixtures.
            PrincipalInfo.CurrentPrincipal = PrincipalInfo.CreatePrincipal("editor");
            SaveSettings(subFolderFormat, subArchivePageType, runAsUser);
        }

        public static void SaveSettings(string subFolderFormat, int subArchivePageType, string runAsUser)
        {
            PlugInSettings.Save(typeof(ArchiveSettings), new Dictionary<string, object> { { "SubFolderFormat", subFolderFormat }, { "SubArchivePageType", subArchivePageType }, { "RunAsUser", runAsUser } });
        }

        /// <summary>
        /// The Swedish branch is cloned from the saved English version, so it shares the start,
        /// stop and archive link, and its name gets " sv" appended: "Fair" becomes "Fair sv".
        /// </summary>
        public static PageReference CreatePage(PageReference parent, string name, DateTime startPublish, DateTime? stopPublish = null, PageReference archiveLink = null)
        {
            PageData page = DataFactory.Instance.GetDefaultPageData(parent, StandardPageType, new LanguageSelector("en"));
            page.PageName = name;
            page.StartPublish = startPublish;
            // Set through the indexer so that a null leaves the stop date unset rather than
            // storing a date.
            page["PageStopPublish"] = stopPublish;
            page.ArchiveLink = archiveLink;
            PageReference pageLink = DataFactory.Instance.Save(page, SaveAction.Publish, AccessLevel.NoAccess);

            PageData swedish = DataFactory.Instance.CreateLanguageBranch(pageLink, new LanguageSelector("sv"));
            swedish.PageName = name + " sv";
            DataFactory.Instance.Save(swedish, SaveAction.Publish, AccessLevel.NoAccess);
            return pageLink;
        }

        public static PageData Get(PageReference pageLink, string languageBranch = "en")
        {
            return DataFactory.Instance.GetPage(pageLink, new LanguageSelector(languageBranch));
        }

        public static PageData Child(PageReference parent, string name, string languageBranch = "en")
        {
            // Single throws when no child, or more than one, has that name, so a missing or
            // duplicated container fails the test.
            return DataFactory.Instance.GetChildren(parent, new LanguageSelector(languageBranch), -1, -1).Single(page => page.PageName == name);
        }
    }
}
