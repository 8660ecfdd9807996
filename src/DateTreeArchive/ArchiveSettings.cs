/*
 * Holds the archive job's admin-editable settings as a lazily created singleton filled from the
 * plug-in settings store. When local plug-in settings change, a remote event with a fixed id is
 * raised. Handling that event clears the cached instance, so the next Instance read builds and
 * repopulates a fresh one.
 */
using System;
using System.Web.UI.WebControls;
using EPiServer.DataAbstraction;
using EPiServer.Events.Clients;
using EPiServer.PlugIn;
using EPiServer.Web.WebControls;

namespace Dorvatix.DateTreeArchive
{
    [GuiPlugIn(Area = PlugInArea.None, LanguagePath = "/datetreearchive")]
    public class ArchiveSettings
    {
        private static ArchiveSettings _instance;
        /// <summary>
        /// The same id is used both to raise the event and to subscribe to it, which ties the local
        /// change notice to the cache reset.
        /// </summary>
        internal static Guid BroadcastSettingsChangedEventId = new Guid("4b5d89c7-acc6-4dec-8f0f-50ff7bb12074");

        [PlugInProperty(Description = "Run as user", AdminControl = typeof(TextBox), AdminControlValue = "Text", LanguagePath = "/datetreearchive/settings/runasuser")]
        public string RunAsUser { get; set; }
        
        [PlugInProperty(Description = "Page type for archive containers", AdminControl = typeof(InputPageType), AdminControlValue = "PageTypeID", LanguagePath = "/datetreearchive/settings/subarchivepagetype")]
        public int SubArchivePageType { get; set; }

        [PlugInProperty(Description = "Archive hierarchy format eg. yyyy/MMMM", AdminControl = typeof(TextBox), AdminControlValue = "Text", LanguagePath = "/datetreearchive/settings/subfolderformat")]
        public string SubFolderFormat { get; set; }

        private ArchiveSettings()
        {
            PlugInSettings.SettingsChanged += PlugInSettings_SettingsChanged;
            Event remoteSettingsChanged = Event.Get(BroadcastSettingsChangedEventId);
            remoteSettingsChanged.Raised += BroadcastSettingsChangedEvent_Raised;
        }

        private static void PlugInSettings_SettingsChanged(object sender, EventArgs e)
        {
            Event remoteSettingsChanged = Event.Get(BroadcastSettingsChangedEventId);
            remoteSettingsChanged.Raise(BroadcastSettingsChangedEventId, null);
        }

        private void BroadcastSettingsChangedEvent_Raised(object sender, EPiServer.Events.EventNotificationEventArgs e)
        {
            _instance = null;
        }

        public static ArchiveSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ArchiveSettings();
                    PlugInSettings.AutoPopulate(_instance);
                }

                return _instance;
            }
        }
    }
}
