/*
 * Moves expired pages into a tree of date-named container pages below each page's archive target.
 * Execute takes a non-blocking lock and refuses to run while the built-in archive job is enabled.
 * It then calls InternalExecute, which finds pages whose stop-publish time has passed and that
 * have an archive link, and calls ArchivePage on each in ascending start-publish order.
 * ArchivePage splits the container format on '|' and finds or creates one container per level
 * through CreateDateArchiveContainer, each level becoming the parent of the next. The page is then
 * saved with stop publish cleared in every language and moved under the deepest container.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Filters;
using EPiServer.PlugIn;
using EPiServer.Security;
using EPiServer.DataAccess;
using EPiServer.Util;
using log4net;

namespace Dorvatix.DateTreeArchive
{
    /// <summary>
    /// Registers the class as a scheduled job, with the static Execute method as its entry point.
    /// </summary>
    [ScheduledPlugIn(DisplayName = "Archive with date containers", LanguagePath = "/datetreearchive", HelpFile = "DateTreeArchive.htm")]
    public class ArchiveJob
    {
        /// <summary>
        /// Pairs the whole container format with the single level being built, so name handlers can
        /// see both. For the format "yyyy|MMMM", the second level carries Format "yyyy|MMMM" and
        /// Fragment "MMMM".
        /// </summary>
        public class DateFormat
        {
            public DateFormat(string format, string fragment)
            {
                Format = format;
                Fragment = fragment;
            }
            public string Format { get; set; }
            public string Fragment { get; set; }
        }

        /// <summary>
        /// Held for the whole of Execute so only one run proceeds at a time; a second caller gets
        /// an immediate refusal instead of waiting.
        /// </summary>
        private static readonly object lockObject = new object();
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Stays null until the first run reaches StartNew, and is only started and read while
        /// lockObject is held.
        /// </summary>
        private static Stopwatch timer;
        /// <summary>
        /// Separates container levels in a format string, so "yyyy|MMMM" yields a year container
        /// holding a month container.
        /// </summary>
        public const char FORMAT_LEVEL_SEPARATOR = '|';
        /// <summary>
        /// Names of optional properties on the archive target page; they override the format and
        /// the container page type taken from ArchiveSettings.
        /// </summary>
        public const string PROPERTY_NAME_ARCHIVE_FORMAT = "ArchiveFormat";
        public const string PROPERTY_NAME_ARCHIVE_PAGE_TYPE_ID = "ArchivePageTypeID";

        /// <summary>
        /// Raised once for each container name computed; subscribers can replace the name by
        /// writing ArchiveName on the arguments.
        /// </summary>
        public static event ArchiveNameCreatedHandler ArchiveNameCreated;

        /// <summary>
        /// Resolves the format and container page type for the page's archive target, then
        /// delegates to the three-argument overload. The format comes from the target's
        /// ArchiveFormat property if it is non-blank, else from the settings. The page type comes
        /// from ArchivePageTypeID, else from a positive settings value, else from the target's own
        /// page type.
        /// </summary>
        public static bool ArchivePage(PageData pageToArchive)
        {
            PageData basePage = DataFactory.Instance.GetPage(pageToArchive.ArchiveLink);
            string subFolderFormat = IsValue(basePage, PROPERTY_NAME_ARCHIVE_FORMAT) ? basePage[PROPERTY_NAME_ARCHIVE_FORMAT].ToString() : ArchiveSettings.Instance.SubFolderFormat;
            // int.Parse throws on a non-numeric property value, and InternalExecute then counts
            // the page as failed.
            int pageTypeID = IsValue(basePage, PROPERTY_NAME_ARCHIVE_PAGE_TYPE_ID) ? int.Parse(basePage[PROPERTY_NAME_ARCHIVE_PAGE_TYPE_ID].ToString()) : (ArchiveSettings.Instance.SubArchivePageType > 0 ? ArchiveSettings.Instance.SubArchivePageType : basePage.PageTypeID);

            return ArchivePage(pageToArchive, subFolderFormat, pageTypeID);
        }

        /// <summary>
        /// Returns true only when the page was saved and moved. False means it was not pending
        /// archive or already sits in its container. Exceptions from the content API propagate to
        /// the caller.
        /// </summary>
        public static bool ArchivePage(PageData pageToArchive, string containerDateFormat, int subArchivePageTypeID)
        {
            // A false result here is counted by InternalExecute as not ready rather than as
            // failed.
            if (pageToArchive.PendingArchive == false)
            {
                LogDebugFormat("Did not archive page with pagelink {0} because of PendingArchive is not true", pageToArchive.PageLink.ID);
                return false;
            }
            
            PageReference archiveTarget = pageToArchive.ArchiveLink;
            // A null format splits into one empty fragment, so no containers are made and the page
            // goes directly under its archive link.
            string[] dateFormatLevels = (containerDateFormat ?? string.Empty).Split(FORMAT_LEVEL_SEPARATOR);

            foreach (string containerDateFragment in dateFormatLevels)
            {
                DateFormat dateFormat = new DateFormat(containerDateFormat, containerDateFragment);
                
                // Blank fragments, such as the one from "yyyy||MMMM" or a trailing '|', add no
                // level. Each non-blank fragment replaces archiveTarget with the container found
                // or created, so the next level nests inside it.
                if (!string.IsNullOrEmpty(containerDateFragment.Trim()))
                    archiveTarget = CreateDateArchiveContainer(pageToArchive, dateFormat, archiveTarget, subArchivePageTypeID);
            }

            // Compares against the final container, so a page already under its deepest container
            // is left alone and the method returns false.
            if (pageToArchive.ParentLink.Equals(archiveTarget))
            {
                LogDebugFormat("Did not archive page with pagelink {0} because the page is already in the archive", pageToArchive.PageLink.ID);
                return false;
            }
            
            PageData clonePage = pageToArchive.CreateWritableClone();
            // Published pages are republished and unpublished ones only saved; ForceNewVersion
            // makes the change a new version in either case.
            SaveAction publishOrSave = clonePage.CheckPublishedStatus(PagePublishedStatus.Published) ? SaveAction.Publish : SaveAction.Save;
            SaveAction save = publishOrSave | SaveAction.ForceNewVersion;

            clonePage.ArchiveLink = archiveTarget;
            // Clearing stop publish takes the page out of the PageStopPublish criteria in
            // InternalExecute, so later runs do not pick it up again. The page's other language
            // branches are cleared first with the same save action.
            clonePage["PageStopPublish"] = null;
            ClearStopPublishOnAllLanguages(clonePage, save);

            LogDebugFormat("Saving clone page {0} with language {1}", clonePage.PageLink, clonePage.LanguageBranch);

            PageReference cloneLink = DataFactory.Instance.Save(clonePage, save, AccessLevel.NoAccess);
            LogDebugFormat("Moving page {0} to {1} ",
                           null == cloneLink ? -1 : cloneLink.ID,
                           null == archiveTarget ? -1 : archiveTarget.ID);

            // The move uses the reference Save returned. NoAccess skips access checks here and in
            // every save, so the run does not depend on the current principal's rights.
            DataFactory.Instance.Move(cloneLink, archiveTarget, AccessLevel.NoAccess, AccessLevel.NoAccess);

            LogDebugFormat("Finished archiving page with pagelink {0}. SaveAction is {1}", pageToArchive.PageLink.ID, save);

            return true;
        }

        /// <summary>
        /// Returns a status text in every case: a refusal if another run holds the lock, the
        /// summary from InternalExecute, or the exception text. The elapsed time is appended once
        /// the timer has been started.
        /// </summary>
        public static string Execute()
        {
            if (!Monitor.TryEnter(lockObject))
            {
                return "Job was already running";
            }

            string message = string.Empty;

            try
            {
                // Throws when an enabled scheduled job has the built-in PageArchiveJob type; the
                // catch below turns this into the returned message.
                ScheduledJob activeJob = ScheduledJob.List().Find(item => item.IsEnabled && item.TypeName == (typeof(PageArchiveJob).FullName));
                if (activeJob != null)
                {
                    throw new Exception("DateTreeArchive cannot run as long as EPiServer default archive job is active");
                }

                timer = Stopwatch.StartNew();

                // An empty RunAsUser leaves the current principal as it is; otherwise the job runs
                // under a principal created for that user name.
                if (!string.IsNullOrEmpty(ArchiveSettings.Instance.RunAsUser))
                    PrincipalInfo.CurrentPrincipal = PrincipalInfo.CreatePrincipal(ArchiveSettings.Instance.RunAsUser);

                message = new ArchiveJob().InternalExecute();
            }
            catch (Exception ex)
            {
                message = String.Format("Something went wrong in Dorvatix.DateTreeArchive. Exception: {0}", ex);
                LogError(message);
            }
            finally
            {
                if (timer != null)
                {
                    timer.Stop();
                    string timerMessage = string.Format("Archivejob took {0} ms to execute", timer.ElapsedMilliseconds);
                    LogDebug(timerMessage);
                    message += string.Format(" {0}", timerMessage);
                }

                // The early return sits before try, so Exit only runs when TryEnter took the lock,
                // and finally makes sure an exception cannot leave it held.
                Monitor.Exit(lockObject);
            }

            return message;
        }

        /// <summary>
        /// Formats the page's StartPublish with one format fragment in the given culture, so the
        /// fragment "MMMM" gives the month name in that culture's language. ArchiveNameCreated
        /// handlers may then overwrite the result.
        /// </summary>
        protected static string GetArchiveName(PageData pageToArchive, string languageBranch, DateFormat dateFormat, CultureInfo ci)
        {
            string archiveName = pageToArchive.StartPublish.ToString(dateFormat.Fragment, ci);

            if (ArchiveNameCreated != null)
            {
                ArchiveEventArgs args = new ArchiveEventArgs(pageToArchive, languageBranch, dateFormat.Format, dateFormat.Fragment, ci, archiveName);
                ArchiveNameCreated(args);
                // Several handlers share one arguments object and run in turn, so each sees
                // earlier writes and the last write to ArchiveName wins.
                archiveName = args.ArchiveName;
            }

            return archiveName;
        }
        
        /// <summary>
        /// Archives every matching page and builds an HTML summary. An ArgumentNullException, or an
        /// eleventh failure of any other kind, aborts the loop and propagates to Execute, which
        /// then reports the exception instead of the counts.
        /// </summary>
        protected string InternalExecute()
        {
            PropertyCriteriaCollection criteria = new PropertyCriteriaCollection
                                                      {
                                                          new PropertyCriteria
                                                              {
                                                                  // Selects pages whose stop publish is earlier than
                                                                  // now and whose archive link is not null; both
                                                                  // criteria are required.
                                                                  Name = "PageStopPublish",
                                                                  Value = System.DateTime.Now.ToString(),
                                                                  Type = PropertyDataType.Date,
                                                                  Required = true,
                                                                  Condition = CompareCondition.LessThan
                                                              },
                                                          new PropertyCriteria
                                                              {
                                                                  Name = "PageArchiveLink",
                                                                  Value = null,
                                                                  IsNull = true,
                                                                  Type = PropertyDataType.PageReference,
                                                                  Required = true,
                                                                  Condition = CompareCondition.NotEqual
                                                              }
                                                      };
            
            // Searches the whole tree from the root in the master language only; the other
            // language branches are handled inside ArchivePage.
            PageDataCollection pages = DataFactory.Instance.FindAllPagesWithCriteria(PageReference.RootPage, criteria, null, LanguageSelector.MasterLanguage());

            LogDebugFormat("Found {0} pages in FindAllPagesWithCriteria in Dorvatix.DateTreeArchive", pages.Count);

            int successCount = 0;
            int failedCount = 0;
            int pageThatWasNotReadyToBeArchivedCount = 0;
            StringBuilder failedLinks = new StringBuilder();
            FilterPropertySort sorter = new FilterPropertySort("PageStartPublish", FilterSortDirection.Ascending);
            // Pages are archived oldest start publish first.
            pages.Sort(sorter);
            foreach (PageData pagedata in pages)
            {
                try
                {
                    LogDebugFormat("Starting to archive page with pagelink {0}", pagedata.PageLink.ID);
                    bool wasArchived = ArchivePage(pagedata);
                    if (wasArchived)
                    {
                        successCount++;
                    }
                    else
                    {
                        pageThatWasNotReadyToBeArchivedCount++;
                    }
                }
                catch (ArgumentNullException argumentNullEx)
                {
                    LogWarn(string.Format("Did not archive page with pagelink {0} because of exception {1}", pagedata.PageLink.ID, argumentNullEx.Message), argumentNullEx);
                    throw;
                }
                catch (Exception ex)
                {
                    LogWarn(string.Format("Did not archive page with pagelink {0} because of exception {1}", pagedata.PageLink.ID, ex.Message), ex);
                    // Builds the list of links to failed pages, with ": " before the first and ",
                    // " between later ones, written as &nbsp; entities.
                    failedLinks.Append(failedLinks.Length > 0 ? ",&nbsp;" : ":&nbsp;");
                    failedLinks.Append(string.Format("<a href=\"{0}\">{1}</a>&nbsp;", pagedata.StaticLinkURL, pagedata.PageLink.ID));
                    failedCount++;
                    // Up to ten failures are tolerated; the eleventh rethrows and ends the run.
                    if (failedCount > 10)
                    {
                        throw;
                    }
                }
            }

            return string.Format("{0} pages were moved to their archive folder. {1} pages are pending archive. This means that they are not ready to be archived on all languages yet. {2} pages failed:{3} ", successCount, pageThatWasNotReadyToBeArchivedCount, failedCount, failedLinks);

        }

        /// <summary>
        /// Nulls stop publish on each language branch except the page's own, saving each with the
        /// caller's save action; branch names are compared ignoring case.
        /// </summary>
        private static void ClearStopPublishOnAllLanguages(PageData pageData, SaveAction saveAction)
        {
            foreach (string pl in pageData.PageLanguages.Where(pl => !pl.Equals(pageData.LanguageBranch, StringComparison.InvariantCultureIgnoreCase)))
            {
                PageData localized = pageData.GetPageLanguage(pl).CreateWritableClone();
                LogDebugFormat("Setting stop publish date to null on page language ’{0}’", pl);
                localized["PageStopPublish"] = null;
                DataFactory.Instance.Save(localized, saveAction, AccessLevel.NoAccess);
            }
        }

        /// <summary>
        /// Finds or creates the child of archiveTarget that represents this page at one date level.
        /// The returned reference becomes the parent for the next level or the final move target.
        /// </summary>
        private static PageReference CreateDateArchiveContainer(PageData pageToArchive, DateFormat dateFormat, PageReference archiveTarget, int subArchivePageTypeID)
        {
            PageData targetContainerByName = null;
            // Holding the name for every language branch lets an existing container be recognised
            // whatever language it was named in.
            string[] potentialContainerNames = GetAllArchiveLanguageNames(pageToArchive, dateFormat);
            // Joins the names into an anchored alternation, so names A and B give "^A$|^B$" and a
            // child must match one of them in full.
            string containerNamePattern = string.Format(string.Format("^{0}$", string.Join("$|^", potentialContainerNames)));

            // Look for an existing container in all languages
            foreach (LanguageNode node in LanguageManager.Instance.GetLanguages())
            {
                // Children are listed once per language, and the first match found in any language
                // wins.
                foreach (PageData targetChild in DataFactory.Instance.GetChildren(archiveTarget, new LanguageSelector(node.Name), -1, -1))
                {
                    if (Regex.IsMatch(targetChild.PageName, containerNamePattern, RegexOptions.IgnoreCase))
                    {
                        targetContainerByName = targetChild;
                        break;
                    }
                }
                if (targetContainerByName != null)
                    break;
            }

            // Create the container in the archive master language if it does not exist
            if (targetContainerByName == null)
            {
                // A missing container is created in the page's master language, named with that
                // language's culture and using the container page type. Its start publish is set
                // to the page's stop publish, and it is published.
                CultureInfo archiveLanguageBranchCulture = GetCultureInfoFromLanguageBranch(pageToArchive.MasterLanguageBranch);
                PageData newTargetContainer = DataFactory.Instance.GetDefaultPageData(archiveTarget, subArchivePageTypeID, new LanguageSelector(pageToArchive.MasterLanguageBranch));
                newTargetContainer.PageName = GetArchiveName(pageToArchive, pageToArchive.MasterLanguageBranch, dateFormat, archiveLanguageBranchCulture);
                newTargetContainer.StartPublish = pageToArchive.StopPublish;
                // Reloading from the saved reference gives the copy whose PageLink and
                // LanguageBranch the loop below uses.
                targetContainerByName = DataFactory.Instance.GetPage(DataFactory.Instance.Save(newTargetContainer, SaveAction.Publish, AccessLevel.NoAccess), new LanguageSelector(pageToArchive.MasterLanguageBranch));
            }

            // Create the container name in all other languages if it is missing.
            // This gives all local languages a nice view of the date it was archived
            foreach (string pl in pageToArchive.PageLanguages)
            {
                // Each of the page's other languages that lacks a version of the container gets a
                // language branch named in its own culture.
                if (pl != targetContainerByName.LanguageBranch)
                {
                    PageData targetContainerByNameInOtherLanguage = DataFactory.Instance.GetPage(new PageReference(targetContainerByName.PageLink.ID), new LanguageSelector(pl));
                    if (targetContainerByNameInOtherLanguage == null)
                    {
                        CultureInfo archiveLanguageBranchCulture = GetCultureInfoFromLanguageBranch(pl);
                        String newContainerName = GetArchiveName(pageToArchive, pl, dateFormat, archiveLanguageBranchCulture);
                        PageData newTargetContainer = DataFactory.Instance.CreateLanguageBranch(targetContainerByName.PageLink, new LanguageSelector(pl));
                        newTargetContainer.PageName = newContainerName;
                        DataFactory.Instance.Save(newTargetContainer, SaveAction.Publish, AccessLevel.NoAccess);
                    }
                }
            }

            return targetContainerByName.PageLink;
        }

        /// <summary>
        /// Computes the container name in every language branch listed in the system. When the page
        /// is the master branch, each name is inserted at the front, leaving the list in reverse
        /// order; otherwise names are appended.
        /// </summary>
        private static string[] GetAllArchiveLanguageNames(PageData pageToArchive, DateFormat dateFormat)
        {
            ArrayList list = new ArrayList();
            foreach (LanguageBranch languageBranch in LanguageBranch.ListAll())
            {
                CultureInfo ci = CultureInfo.GetCultureInfo(languageBranch.LanguageID);          // Handle "en" and other "neutral" language names
                if (ci.IsNeutralCulture)
                    ci = CultureInfo.CreateSpecificCulture(languageBranch.LanguageID);

                int insertIndex = pageToArchive.IsMasterLanguageBranch ? 0 : list.Count;
                string archiveName = GetArchiveName(pageToArchive, languageBranch.LanguageID, dateFormat, ci);
                list.Insert(insertIndex, archiveName);
            }
            return list.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// The same neutral-to-specific culture conversion as in GetAllArchiveLanguageNames,
        /// applied to one language code.
        /// </summary>
        private static CultureInfo GetCultureInfoFromLanguageBranch(string languageBranch)
        {
            CultureInfo ci = CultureInfo.GetCultureInfo(languageBranch);          // Handle "en" and other "neutral" language names
            if (!ci.IsNeutralCulture)
                return ci;

            return CultureInfo.CreateSpecificCulture(languageBranch);
        }

        /// <summary>
        /// True only when the property exists, is not null and its text is not blank, so a
        /// whitespace-only override falls back to the settings.
        /// </summary>
        private static bool IsValue(PageData pageData, string propertyName)
        {
            PropertyData propertyData = pageData.Property[propertyName];
            return (propertyData != null) && !propertyData.IsNull && (propertyData.ToString().Trim().Length > 0);
        }

        
        /// <summary>
        /// Debug output is written only when debug logging is enabled; LogError and LogWarn make
        /// the same check for their levels.
        /// </summary>
        private static void LogDebug(string message)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug(message);
            }
        }
        
        
        private static void LogDebugFormat(string messageFormat, params object[] args)
        {
            LogDebug(string.Format(messageFormat, args));
        }
        
        
        private static void LogError(string message)
        {
            if (logger.IsErrorEnabled)
            {
                logger.Error(message);
            }
        }
        
        private static void LogWarn(string message, Exception ex)
        {
            if (logger.IsWarnEnabled)
            {
                logger.Warn(message, ex);
            }
        }
    }
}
