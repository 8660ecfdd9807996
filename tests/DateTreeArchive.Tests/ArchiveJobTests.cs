/*
 * Runs ArchiveJob against the in-memory stub store, starting each test with Site.Reset for a fresh
 * two-language site and fresh settings. Test parallelization is switched off because the store,
 * the language, page type and job lists, the plug-in settings and the thread principal are all
 * static and shared. Each test creates pages whose stop date has passed and that link to an
 * archive page, then checks where Execute or ArchivePage moves them, which date containers appear
 * and how they are named in English and Swedish, which settings apply, and which pages are left
 * alone.
 */
using System;
using System.Collections.Generic;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvatix.DateTreeArchive.Tests
{
    public class ArchiveJobTests
    {
        /// <summary>
        /// Fixed once when the class loads; a page stopping at this time is past its stop date, so
        /// with an archive link it counts as pending archive.
        /// </summary>
        private static readonly DateTime Yesterday = DateTime.Now.AddDays(-1);

        [Fact]
        public void ExecuteMovesExpiredPagesUnderDateContainersNamedInEveryLanguageAsTheRunAsUser()
        {
            // The format "yyyy|MMMM" asks for a year container holding month containers, so a page
            // starting 2024-03-05 is expected under "2024" and then "March".
            Site.Reset("yyyy|MMMM", Site.ContainerPageType, "archiver");
            // Has no stop date, so the archive page itself is never expired.
            PageReference archive = Site.CreatePage(PageReference.RootPage, "Archive", new DateTime(2020, 1, 1));
            PageReference march = Site.CreatePage(PageReference.RootPage, "Spring fair", new DateTime(2024, 3, 5), Yesterday, archive);
            PageReference april = Site.CreatePage(PageReference.RootPage, "Easter", new DateTime(2024, 4, 2), Yesterday, archive);

            string message = ArchiveJob.Execute();

            // Both expired pages are expected to be moved; the archive page has no stop date and
            // is not counted.
            Assert.StartsWith("2 pages were moved to their archive folder. 0 pages are pending archive.", message);
            Assert.Contains("0 pages failed", message);
            PageData year = Site.Child(archive, "2024");
            PageData marchContainer = Site.Child(year.PageLink, "March");
            Assert.Equal(Site.ContainerPageType, marchContainer.PageTypeID);
            // The container gets its Swedish name from the Swedish month name, which is "mars".
            Assert.Equal("mars", Site.Get(marchContainer.PageLink, "sv").PageName);
            Assert.Equal(marchContainer.PageLink, Site.Get(march).ParentLink);
            Assert.Equal(Site.Child(year.PageLink, "April").PageLink, Site.Get(april).ParentLink);
            Assert.Equal("april", Site.Child(year.PageLink, "April").GetPageLanguage("sv").PageName);
            // The moved page is expected to lose its stop date in both languages, so it no longer
            // counts as expired.
            Assert.True(Site.Get(march).Property["PageStopPublish"].IsNull);
            Assert.True(Site.Get(march, "sv").Property["PageStopPublish"].IsNull);
            // Reset signed in as "editor", so "archiver" shows that the job saved the page and the
            // container as the run-as user.
            Assert.Equal("archiver", Site.Get(march, "sv")["PageChangedBy"]);
            Assert.Equal("archiver", marchContainer["PageChangedBy"]);
        }

        [Fact]
        public void ExecuteRefusesWhileEPiServersOwnArchiveJobIsEnabled()
        {
            Site.Reset("yyyy", Site.ContainerPageType, string.Empty);
            // Added after Reset, because Reset empties the job list.
            ScheduledJob.List().Add(new ScheduledJob { TypeName = typeof(PageArchiveJob).FullName, IsEnabled = true });
            PageReference archive = Site.CreatePage(PageReference.RootPage, "Archive", new DateTime(2020, 1, 1));
            PageReference page = Site.CreatePage(PageReference.RootPage, "Expired", new DateTime(2024, 3, 5), Yesterday, archive);

            Assert.Contains("cannot run as long as EPiServer default archive job is active", ArchiveJob.Execute());
            // The page is expected to stay under the root while the built-in job is enabled.
            Assert.Equal(PageReference.RootPage, Site.Get(page).ParentLink);
        }

        [Fact]
        public void ArchivePageTakesTheArchivePagesOwnSettingsFirstAndLeavesPagesItMustNotMove()
        {
            // The global page type 0 leaves container types to the job; the test later expects
            // Standard containers wherever the archive page has no settings of its own.
            Site.Reset("yyyy|MMMM", 0, string.Empty);
            // A writable clone of the English version; saving it keeps the same PageLink and
            // replaces only the English version, which now carries ArchiveFormat and
            // ArchivePageTypeID.
            PageData ownSettings = Site.Get(Site.CreatePage(PageReference.RootPage, "Yearly archive", new DateTime(2020, 1, 1))).CreateWritableClone();
            ownSettings["ArchiveFormat"] = "yyyy";
            ownSettings["ArchivePageTypeID"] = Site.ContainerPageType.ToString();
            PageReference yearlyArchive = DataFactory.Instance.Save(ownSettings, SaveAction.Publish, AccessLevel.NoAccess);
            PageReference archive = Site.CreatePage(PageReference.RootPage, "Archive", new DateTime(2020, 1, 1));
            PageReference report = Site.CreatePage(PageReference.RootPage, "Report", new DateTime(2024, 3, 5), Yesterday, yearlyArchive);
            PageReference fair = Site.CreatePage(PageReference.RootPage, "Fair", new DateTime(2024, 3, 6), Yesterday, archive);
            PageReference current = Site.CreatePage(PageReference.RootPage, "Current", new DateTime(2024, 3, 7), DateTime.Now.AddDays(1), archive);

            // Report goes to the archive with its own "yyyy" format and Container type, while Fair
            // goes to the one using the global "yyyy|MMMM".
            Assert.True(ArchiveJob.ArchivePage(Site.Get(report)));
            Assert.True(ArchiveJob.ArchivePage(Site.Get(fair)));
            PageData year = Site.Child(yearlyArchive, "2024");
            Assert.Equal(Site.ContainerPageType, year.PageTypeID);
            Assert.Equal(year.PageLink, Site.Get(report).ParentLink);
            PageData month = Site.Child(Site.Child(archive, "2024").PageLink, "March");
            Assert.Equal(Site.StandardPageType, month.PageTypeID);
            Assert.Equal(month.PageLink, Site.Get(fair).ParentLink);

            // Late already sits in the March container of its archive, so ArchivePage is expected
            // to return false and leave its stop date in place.
            PageReference late = Site.CreatePage(month.PageLink, "Late", new DateTime(2024, 3, 8), Yesterday, archive);
            Assert.False(ArchiveJob.ArchivePage(Site.Get(late)));
            // Current stops tomorrow, so it has not expired and must not move.
            Assert.False(ArchiveJob.ArchivePage(Site.Get(current)));
            Assert.Equal(month.PageLink, Site.Get(late).ParentLink);
            Assert.Equal(PageReference.RootPage, Site.Get(current).ParentLink);
            Assert.Equal(Yesterday, Site.Get(late).StopPublish);
        }

        [Fact]
        public void ArchivePageReusesAContainerFoundByItsNameInAnyLanguage()
        {
            Site.Reset("MMMM", Site.ContainerPageType, string.Empty);
            PageReference archive = Site.CreatePage(PageReference.RootPage, "Archive", new DateTime(2020, 1, 1));
            // The container is created with only a Swedish version named "mars", and no English
            // one.
            PageData swedishOnly = DataFactory.Instance.GetDefaultPageData(archive, Site.ContainerPageType, new LanguageSelector("sv"));
            swedishOnly.PageName = "mars";
            PageReference container = DataFactory.Instance.Save(swedishOnly, SaveAction.Publish, AccessLevel.NoAccess);
            PageReference first = Site.CreatePage(PageReference.RootPage, "First", new DateTime(2024, 3, 5), Yesterday, archive);
            PageReference second = Site.CreatePage(PageReference.RootPage, "Second", new DateTime(2024, 3, 20), Yesterday, archive);

            // Both pages start in March, so both are expected in the existing container found by
            // its Swedish name, with no second container created.
            Assert.True(ArchiveJob.ArchivePage(Site.Get(first)));
            Assert.True(ArchiveJob.ArchivePage(Site.Get(second)));
            Assert.Equal(container, Site.Get(first).ParentLink);
            Assert.Equal(container, Site.Get(second).ParentLink);
            // Reusing the container is expected to add the English version, named from the English
            // month.
            Assert.Equal("March", Site.Get(container).GetPageLanguage("en").PageName);
        }

        [Fact]
        public void ArchiveNameCreatedHandlerNamesTheContainers()
        {
            Site.Reset("yyyy|MMMM", Site.ContainerPageType, string.Empty);
            PageReference archive = Site.CreatePage(PageReference.RootPage, "Archive", new DateTime(2020, 1, 1));
            PageReference page = Site.CreatePage(PageReference.RootPage, "Fair", new DateTime(2024, 3, 5), Yesterday, archive);
            List<ArchiveEventArgs> calls = new List<ArchiveEventArgs>();
            // Prefixes each generated name with the culture name; the asserts below expect en to
            // use en-US and sv to use sv-SE.
            ArchiveNameCreatedHandler rename = e =>
            {
                calls.Add(e);
                e.ArchiveName = e.Culture.Name + " " + e.ArchiveName;
            };
            ArchiveJob.ArchiveNameCreated += rename;
            ArchiveJob.ArchivePage(Site.Get(page));
            // The event is static, so the handler is removed to keep it from renaming containers
            // in other tests.
            ArchiveJob.ArchiveNameCreated -= rename;

            PageData month = Site.Child(Site.Child(archive, "en-US 2024").PageLink, "en-US March");
            Assert.Equal("sv-SE mars", month.GetPageLanguage("sv").PageName);
            Assert.Equal(month.PageLink, Site.Get(page).ParentLink);
            Assert.All(calls, e => Assert.Equal(page, e.Page.PageLink));
            Assert.All(calls, e => Assert.Equal("yyyy|MMMM", e.DateFormat));
            // DateFragment is expected to be the part of the format for the container level being
            // named, here the month part for Swedish.
            Assert.Contains(calls, e => e.LanguageBranch == "sv" && e.DateFragment == "MMMM");
        }
    }
}
