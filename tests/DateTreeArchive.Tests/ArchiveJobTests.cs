using System;
using EPiServer.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvatix.DateTreeArchive.Tests
{
    public class ArchiveJobTests
    {
        private static readonly DateTime Yesterday = DateTime.Now.AddDays(-1);

        [Fact]
        public void ExecuteMovesExpiredPagesUnderDateContainersNamedInEveryLanguage()
        {
            Site.Reset("yyyy|MMMM", Site.ContainerPageType, string.Empty);
            PageReference archive = Site.CreatePage(PageReference.RootPage, "Archive", new DateTime(2020, 1, 1));
            PageReference march = Site.CreatePage(PageReference.RootPage, "Spring fair", new DateTime(2024, 3, 5), Yesterday, archive);
            PageReference april = Site.CreatePage(PageReference.RootPage, "Easter", new DateTime(2024, 4, 2), Yesterday, archive);

            string message = ArchiveJob.Execute();

            Assert.StartsWith("2 pages were moved to their archive folder. 0 pages are pending archive.", message);
            Assert.Contains("0 pages failed", message);
            PageData year = Site.Child(archive, "2024");
            PageData marchContainer = Site.Child(year.PageLink, "March");
            Assert.Equal(Site.ContainerPageType, marchContainer.PageTypeID);
            Assert.Equal("mars", Site.Get(marchContainer.PageLink, "sv").PageName);
            Assert.Equal(marchContainer.PageLink, Site.Get(march).ParentLink);
            Assert.Equal(Site.Child(year.PageLink, "April").PageLink, Site.Get(april).ParentLink);
            Assert.Equal("april", Site.Child(year.PageLink, "April").GetPageLanguage("sv").PageName);
            Assert.True(Site.Get(march).Property["PageStopPublish"].IsNull);
            Assert.True(Site.Get(march, "sv").Property["PageStopPublish"].IsNull);
        }
    }
}
