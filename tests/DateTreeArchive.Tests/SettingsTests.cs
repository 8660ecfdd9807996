/*
 * Checks that saving plug-in settings raises SettingsChanged and makes ArchiveSettings.Instance
 * return a new object holding the new values, and that the InputPageType control lists an empty
 * choice ahead of the registered page types and maps it to 0.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using EPiServer.PlugIn;
using Xunit;

namespace Dorvatix.DateTreeArchive.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavingSettingsDropsTheCachedInstanceForOneWithTheNewValues()
        {
            Site.Reset("yyyy", 0, string.Empty);
            ArchiveSettings before = ArchiveSettings.Instance;
            int raised = 0;
            EventHandler count = (sender, e) => raised++;
            PlugInSettings.SettingsChanged += count;
            // SaveSettings goes through PlugInSettings.Save, which raises SettingsChanged once per
            // call; raised is expected to be 1.
            Site.SaveSettings("yyyy|MM", Site.ContainerPageType, "archiver");
            PlugInSettings.SettingsChanged -= count;

            ArchiveSettings after = ArchiveSettings.Instance;
            Assert.Equal(1, raised);
            Assert.NotSame(before, after);
            Assert.Equal("yyyy|MM", after.SubFolderFormat);
            Assert.Equal(Site.ContainerPageType, after.SubArchivePageType);
            Assert.Equal("archiver", after.RunAsUser);
        }

        [Fact]
        public void InputPageTypeListsThePageTypesAfterAnEmptyChoice()
        {
            Site.Reset("yyyy", 0, string.Empty);
            InputPageType input = new InputPageType { PageTypeID = Site.ContainerPageType };
            // FindControl makes ASP.NET build the control's child controls, so the drop-down list
            // exists as the first child.
            input.FindControl("none");
            DropDownList list = (DropDownList)input.Controls[0];

            // The empty item is followed by the page types in the order Reset registered them.
            Assert.Equal(new[] { "", "1", "2" }, list.Items.Cast<ListItem>().Select(item => item.Value));
            Assert.Equal(new[] { "", "Standard", "Container" }, list.Items.Cast<ListItem>().Select(item => item.Text));
            Assert.Equal(Site.ContainerPageType, input.PageTypeID);
            // Choosing the empty item is expected to read back as page type 0.
            list.SelectedIndex = 0;
            Assert.Equal(0, input.PageTypeID);
            // Setting 0 and binding is only expected not to throw.
            input.PageTypeID = 0;
            input.DataBind();
        }
    }
}
