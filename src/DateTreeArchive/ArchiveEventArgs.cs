/*
 * Carries one computed container name to ArchiveNameCreated handlers, along with its context: the
 * page, the language branch, the culture, the full format and the current fragment. Only
 * ArchiveName is publicly settable, and ArchiveJob reads it back after the handlers run.
 */
using System.Globalization;
using EPiServer.Core;

namespace Dorvatix.DateTreeArchive
{
    public class ArchiveEventArgs
    {
        public ArchiveEventArgs(PageData page, string languageBranch, string dateFormat, string dateFragment, CultureInfo culture, string archiveName)
        {
            Page = page;
            LanguageBranch = languageBranch;
            DateFormat = dateFormat;
            DateFragment = dateFragment;
            Culture = culture;
            ArchiveName = archiveName;
        }

        public string ArchiveName { get; set; }
        public CultureInfo Culture { get; private set; }
        public string DateFormat { get; private set; }
        public string DateFragment { get; private set; }
        public string LanguageBranch { get; private set; }
        public PageData Page { get; private set; }
    }
}
