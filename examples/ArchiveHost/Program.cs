/*
 * Reads the XML site file named by the first argument and builds an in-memory site from it. It
 * registers the file's languages and page types, records whether EPiServer's own archive job is
 * enabled, then creates the page tree recursively with a version in every registered language.
 * Next it saves the file's settings element through PlugInSettings, the way the admin page saves
 * them, runs ArchiveJob.Execute once and prints its message. Last it prints the resulting tree per
 * language. A page's archive attribute can only name a page that appears earlier in the file,
 * because keys are recorded as pages are saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.PlugIn;
using EPiServer.Security;
using EPiServer.Util;
using log4net.Config;

namespace Dorvatix.DateTreeArchive.ArchiveHost
{
    // Does the part that EPiServer does for the plug-in: fills the site from a site file,
    // saves the plug-in's settings as the admin page does, runs the scheduled job and shows the page tree.
    internal static class Program
    {
        /// <summary>
        /// Maps each page element's key attribute, or its page ID text when it has none, to the
        /// saved page; a later archive attribute naming a key not yet recorded throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, PageReference> pagesByKey = new Dictionary<string, PageReference>();

        private static void Main(string[] args)
        {
            // Routes log4net output to the console, so anything logged during the run is printed
            // with the job message.
            BasicConfigurator.Configure();
            // With no argument this throws IndexOutOfRangeException.
            XElement site = XElement.Load(args[0]);

            // Languages must be registered before CreatePages, which saves one version per
            // registered language; the first one listed becomes each page's master language.
            foreach (XElement language in site.Elements("language"))
                LanguageBranch.ListAll().Add(new LanguageBranch { LanguageID = (string)language.Attribute("id") });
            foreach (XElement pageType in site.Elements("pageType"))
                PageType.List().Add(new PageType { ID = (int)pageType.Attribute("id"), LocalizedName = (string)pageType.Attribute("name") });
            ScheduledJob.List().Add(new ScheduledJob { TypeName = typeof(PageArchiveJob).FullName, IsEnabled = (bool)site.Attribute("pageArchiveJobEnabled") });
            CreatePages(site, PageReference.RootPage);

            // Every attribute of the settings element becomes a name and string value;
            // PlugInSettings.Save skips names that do not match a plug-in property, and a missing
            // settings element throws NullReferenceException.
            PlugInSettings.Save(typeof(ArchiveSettings), site.Element("settings").Attributes().ToDictionary(setting => setting.Name.LocalName, setting => (object)setting.Value));

            Console.WriteLine(ArchiveJob.Execute());

            foreach (LanguageBranch language in LanguageBranch.ListAll())
            {
                Console.WriteLine("Page tree in {0}:", language.LanguageID);
                PrintTree(PageReference.RootPage, language.LanguageID, "  ");
            }
        }

        /// <summary>
        /// For each page element, the first language creates a new page under parentLink and the
        /// later ones add branches to it; pageLink stays null only until that first save returns
        /// the new ID.
        /// </summary>
        private static void CreatePages(XElement parent, PageReference parentLink)
        {
            foreach (XElement element in parent.Elements("page"))
            {
                PageReference pageLink = null;
                foreach (LanguageBranch language in LanguageBranch.ListAll())
                {
                    LanguageSelector selector = new LanguageSelector(language.LanguageID);
                    PageData page = pageLink == null ? DataFactory.Instance.GetDefaultPageData(parentLink, (int)element.Attribute("type"), selector) : DataFactory.Instance.CreateLanguageBranch(pageLink, selector);
                    page.PageName = (string)element.Attribute(language.LanguageID);
                    // The start attribute is required, since converting a missing attribute to
                    // DateTime throws; stop, converted to DateTime?, may be left out and then
                    // stays null.
                    page.StartPublish = (DateTime)element.Attribute("start");
                    page["PageStopPublish"] = (DateTime?)element.Attribute("stop");
                    // The archive attribute names the key of an earlier page, so archive pages
                    // must precede the pages archived into them.
                    page.ArchiveLink = element.Attribute("archive") == null ? null : pagesByKey[(string)element.Attribute("archive")];
                    foreach (XElement property in element.Elements("property"))
                        page[(string)property.Attribute("name")] = property.Value;
                    pageLink = DataFactory.Instance.Save(page, SaveAction.Publish, AccessLevel.NoAccess);
                }
                // Recorded only after every language is saved, so children created next can
                // already point their archive attribute at this page.
                pagesByKey[(string)element.Attribute("key") ?? pageLink.ToString()] = pageLink;
                CreatePages(element, pageLink);
            }
        }

        private static void PrintTree(PageReference parentLink, string languageBranch, string indent)
        {
            // -1 for both start index and row count means no skipping and no limit.
            foreach (PageData page in DataFactory.Instance.GetChildren(parentLink, new LanguageSelector(languageBranch), -1, -1))
            {
                // The stop date is read through the indexer rather than StopPublish, so an unset
                // stop prints as empty and not as DateTime.MaxValue.
                Console.WriteLine("{0}{1} {2}, start {3:yyyy-MM-dd}, stop {4:yyyy-MM-dd}, changed by '{5}'", indent, page.PageLink, page.PageName, page.StartPublish, page["PageStopPublish"], page["PageChangedBy"]);
                PrintTree(page.PageLink, languageBranch, indent + "  ");
            }
        }
    }
}
