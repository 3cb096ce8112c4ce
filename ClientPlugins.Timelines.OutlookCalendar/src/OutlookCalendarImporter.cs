/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into Activity
 * objects, and separately lists the calendar folders Outlook exposes. GetEvents attaches to a
 * running Outlook or starts one, then turns every Outlook category into a group held in an
 * OutlookGroups list. It then walks the items of each requested calendar that pass a date filter,
 * building one activity per kept item and giving it either a category group or a per-subject
 * group. GetAllCalendarFolders starts Outlook and hands the top-level folder collection to
 * AddFolderToCollection, which recurses into subfolders and collects those whose DefaultItemType
 * is 1, named by hyphen-joined paths. COM objects are released with Marshal.ReleaseComObject as
 * their loops or methods finish, and the Outlook application object is released in a finally
 * block.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Class that contains static methods for getting events from Outlook.
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Passed to GetDefaultFolder when a calendar has no OutlookCalendarId, so the namespace's
        /// default folder of this kind is read.
        /// </summary>
        private const int OlFolderCalendar = 9;

        /// <summary>
        /// Imports events from Outlook to get the ActivityInfo structure.
        /// </summary>
        /// <param name="outlookCalendars">List of outlook calendars to import from</param>
        /// <param name="useCategories">indicates whether to use categories upon import </param>
        /// <param name="getNewGroup">func for creating new group</param>
        /// <param name="getNewActivity">func for creating new activity</param>
        /// <param name="from">import range start</param>
        /// <param name="to">import range end</param>
        /// <param name="dayStartShift">day start shift</param>
        /// <remarks>For more info on how interoperatin with COM objects works look at http://msdn.microsoft.com/en-us/library/ms173184.aspx </remarks>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally block can release whichever application
            // object was obtained, attached or newly created; it stays null if every attempt
            // throws.
            object outlook = null;
            try
            {
                // The inner handler retries the attach once for one specific file-not-found
                // message, and the outer handler falls back to creating an Outlook instance when
                // attaching raises a COMException, as GetActiveObject does when no instance is
                // running.
                try
                {
                    try
                    {
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        // Any other FileNotFoundException propagates unchanged; a COMException
                        // from the retry below still reaches the outer catch and its
                        // CreateInstance fallback.
                        if (!ex.Message.Contains("ms333959"))
                        {
                            throw;
                        }

                        // If error "could not load assembly" just try again if it does the same as Outlook calendar is already loaded.
                        ApplicationLog.WriteError(ex);
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The session object is read through a property named by a resource string and is
                // used later only for GetFolderFromID.
                var session = outlook.GetType().InvokeMember(ResourceStrings.GetString(26515), BindingFlags.GetProperty, null, outlook, Array.Empty<object>());

                var list = new List<Activity>();

                // Holds one group per Outlook category plus the current calendar's default group;
                // it is consulted only when useCategories is true.
                var groups = new OutlookGroups();

                var ns = outlook.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlook, new object[] { "MAPI" });

                // A COMException while reading categories is swallowed, so the import continues
                // with no category groups and GetGroup then returns the default group for every
                // item.
                try
                {
                    var collection = (IEnumerable)ns.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, ns, Array.Empty<object>());

                    foreach (var cat in collection)
                    {
                        var g = getNewGroup();
                        g.DisplayName = cat.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, cat, Array.Empty<object>()).ToString();
                        // The category name also serves as SourceId and DisplayKey; GetGroup later
                        // matches an item's first category against DisplayName exactly.
                        g.SourceId = g.DisplayName;
                        g.DisplayKey = g.DisplayName;
#pragma warning disable IDE0004 // Remove Unnecessary Cast
                        // A colour index outside 0 to 25 makes MapOutlookColorToColor throw
                        // ArgumentOutOfRangeException, which is not caught here and leaves
                        // GetEvents.
                        g.Color = OutlookGroups.MapOutlookColorToColor((int)cat.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, cat, Array.Empty<object>()));
#pragma warning restore IDE0004 // Remove Unnecessary Cast
                        groups.Add(g);
                    }

                    Marshal.ReleaseComObject(collection);
                }
                catch (COMException) { /* * no categories created */ }

                // Overlap test: an item passes when it starts no later than `to` and ends no
                // earlier than `from`, with both bounds written in the current culture's "g"
                // format. For a range of 08:00 to 17:00, an item from 07:00 to 09:00 passes
                // because it starts before the end and ends after the start.
                var filter = "[Start] <= '" + to.ToString("g") + "' AND [End] >= '" + from.ToString("g") + "'";

                foreach (var calendar in outlookCalendars)
                {
                    // A null id selects the default calendar folder of the MAPI namespace;
                    // otherwise the folder is looked up by its id through the session.
                    var folder = calendar.OutlookCalendarId == null
                        ? ns.GetType().InvokeMember("GetDefaultFolder", BindingFlags.InvokeMethod, null, ns, new object[] { OlFolderCalendar })
                        : session.GetType().InvokeMember("GetFolderFromID", BindingFlags.InvokeMethod, null, session, new object[] { calendar.OutlookCalendarId });

                    var items = folder.GetType().InvokeMember("Items", BindingFlags.InvokeMethod, null, folder, null);

                    items.GetType().InvokeMember(ResourceStrings.GetString(25850), BindingFlags.InvokeMethod, null, items, new object[] { ResourceStrings.GetString(25845), false });
                    // Set on the items collection before Find so that recurring appointments come
                    // back as individual occurrences.
                    items.GetType().InvokeMember("IncludeRecurrences", BindingFlags.SetProperty, null, items, new object[] { true });

                    // Fallback group for this calendar. SetDefaultGroup swaps out the previous
                    // calendar's default, so category groups persist across calendars while only
                    // one default is present at a time.
                    var group = getNewGroup();

                    group.SourceId = calendar.OutlookCalendarId;
                    group.DisplayName = calendar.Name;

                    groups.SetDefaultGroup(group);

                    // Set after SetDefaultGroup, which is fine because the list holds this same
                    // object reference.
                    group.DisplayKey = group.DisplayName;
                    group.Color = calendar.Color;

                    // Per-subject groups keyed by the lower-cased subject and rebuilt for each
                    // calendar, so the same subject in two calendars yields two separate group
                    // objects.
                    var dict = new Dictionary<string, Group>();

                    var matches = items.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, items, new object[] { filter });
                    // The loop below advances with FindNext on matches and ends when that returns
                    // null.
                    var item = matches.GetType().InvokeMember(ResourceStrings.GetString(25745), BindingFlags.InvokeMethod, null, matches, null);

                    while (item != null)
                    {
                        var start = (DateTime)item.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, item, null);
                        var end = (DateTime)item.GetType().InvokeMember("End", BindingFlags.GetProperty, null, item, null);
                        var allDayEvent = (bool)item.GetType().InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, item, null);

                        // Items that are not all-day are re-checked against the range and dropped
                        // when their length is zero or negative; for example, 10:00 to 10:00 is
                        // skipped because start >= end. All-day items are dropped when their
                        // converted start is later than the start date of `from` under the day
                        // start shift.
                        var skip = (!allDayEvent && (start > to || end < from || start >= end))
                            || (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) > from.AsStartDate(dayStartShift));

                        if (!skip)
                        {
                            var subject = item.GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, item, null).ToString();
                            var info = item.GetType().InvokeMember(ResourceStrings.GetString(25689), BindingFlags.GetProperty, null, item, null).ToString();
                            var location = item.GetType().InvokeMember("Location", BindingFlags.GetProperty, null, item, null).ToString();
                            var entryId = item.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, item, null).ToString();
                            var body = item.GetType().InvokeMember("Body", BindingFlags.GetProperty, null, item, null).ToString();
                            var cats = item.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, item, null).ToString();

                            var activity = getNewActivity();
                            activity.SourceId = entryId;
                            // Subject "Standup" with location "Room 2" gives "Standup (Room 2)";
                            // an empty location gives just "Standup".
                            activity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");

                            if (useCategories)
                            {
                                // cats is Outlook's category string for the item; GetGroup uses
                                // only its first entry and falls back to this calendar's default
                                // group.
                                activity.Group = groups.GetGroup(cats);
                            }
                            else
                            {
                                // Lower-casing makes the grouping case-insensitive: "Standup" and
                                // "standup" share one group, which keeps the casing of the first
                                // subject seen.
                                if (!dict.ContainsKey(subject.ToLower()))
                                {
                                    var g = getNewGroup();
                                    g.DisplayName = subject;
                                    g.DisplayKey = g.DisplayName;
                                    g.Color = RandomColorGenerator.GetRandomColor(subject);
                                    g.SourceId = subject;
                                    dict.Add(subject.ToLower(), g);
                                }

                                activity.Group = dict[subject.ToLower()];
                            }

                            // With non-empty info, the result is a resource prefix plus info,
                            // followed by a newline and the body if a body exists. Otherwise it is
                            // just the body, and it is empty when both are empty.
                            activity.TooltipDescription = !string.IsNullOrEmpty(info) || !string.IsNullOrEmpty(body)
                                ? (!string.IsNullOrEmpty(info) ? ResourceStrings.GetString(25701) + info + (!string.IsNullOrEmpty(body) ? Environment.NewLine + body : "") : body)
                                : "";

                            // The raw text is saved before TooltipDescription is overwritten,
                            // because both formatters below need the unformatted description.
                            var descr = activity.TooltipDescription;
                            activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, descr);
                            activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, descr);

                            // All-day events are stretched over the whole requested range and
                            // marked inactive.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Clamps the item to the range: 07:00 to 09:00 within 08:00 to
                                // 17:00 becomes 08:00 to 09:00.
                                activity.StartTime = from > start ? from : start;
                                activity.EndTime = to < end ? to : end;
                            }

                            list.Add(activity);
                        }

                        // Released whether or not the item was kept; every value needed was
                        // already read into strings and DateTimes.
                        Marshal.ReleaseComObject(item);
                        item = matches.GetType().InvokeMember("FindNext", BindingFlags.InvokeMethod, null, matches, null);
                    }

                    Marshal.ReleaseComObject(items);
                    Marshal.ReleaseComObject(folder);
                }

                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(session);

                return list.ToArray();
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }
        /// <summary>
        /// Always creates the application object rather than attaching, and returns the folders in
        /// depth-first order of the Outlook folder tree.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;

            try
            {
                outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

                var ns = outlook.GetType().InvokeMember("GetNamespace", BindingFlags.GetProperty, null, outlook, Array.Empty<object>());

                var folders = ns.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, ns, Array.Empty<object>());

                var foldersList = new List<OutlookCalendarFolder>();
                // Starts at depth 0 with an empty prefix, so top-level names appear without a
                // hyphen.
                AddFolderToCollection(foldersList, "", folders, 0);

                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(folders);

                return foldersList;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Walks one folder collection with GetFirst and GetNext. It descends into a folder's
        /// subfolders when that folder has type 1, at any depth, or when depth is 0 or 1; other
        /// folders at depth 2 or deeper are listed only if they have type 1, and their children are
        /// not visited.
        /// </summary>
        private static void AddFolderToCollection(List<OutlookCalendarFolder> foldersList, string prefix, object folders, int depth)
        {
            var item = folders.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, folders, null);

            while (item != null)
            {
                // An error on one folder is logged and that folder is skipped; the finally block
                // still releases it and moves to the next sibling, so one bad folder does not stop
                // the walk.
                try
                {
                    int folderType = (int)item.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, item, Array.Empty<object>());
                    var folderName = item.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, item, Array.Empty<object>());

                    if (folderType == 1)
                    {
                        var folderId = item.GetType().InvokeMember("FolderID", BindingFlags.GetProperty, null, item, Array.Empty<object>());

                        foldersList.Add(new OutlookCalendarFolder
                        {
                            Name = string.IsNullOrEmpty(prefix) ? folderName.ToString() : prefix + "-" + folderName,
                            Id = folderId.ToString(),
                        });
                    }

                    var foldersInfolder = item.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, item, Array.Empty<object>());

                    if (folderType == 1
                        || depth <= 1)
                    {
                        AddFolderToCollection(foldersList, string.IsNullOrEmpty(prefix) ? folderName.ToString() : prefix + "-" + folderName, foldersInfolder, depth + 1);
                    }

                    Marshal.ReleaseComObject(foldersInfolder);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(item);
                    item = folders.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, folders, null);
                }
            }
        }
    }
}
