/*
 * Loads the same calendar activities for the day view on a background work item and reports them
 * through a callback. BeginLoad returns at once. The queued work reads only the first timeline key
 * and builds the window, the credential hand-off, the blocking fetch and the per-item mapping just
 * as ExchangeCalendarActivityFetcher.Enumerate does. On success the callback gets an entry for
 * every key, with data only for that first timeline. On any exception it gets all-null entries
 * together with the exception.
 */
using Finkit.ManicTime.Client.Views.DayView;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Finkit.ManicTime.Common.Servers.Repositories;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Folders;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Time;
    using LegacyApi;
    using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE ipe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalenderService = office365CalenderService;
            this.ipe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// onLoadComplete is invoked on the worker thread, not on the caller's thread.
        /// </summary>
        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // An empty dictionary makes First throw. The catch below then reports an empty
                    // result together with that exception.
                    Timeline timeline = timelinesWithTimestamps.Keys.First();

                    // The times of day are dropped below, leaving whole dates, so equal from and
                    // to times still give that whole day.
                    var start = new DateTime(fromLocalTime.Year, fromLocalTime.Month, fromLocalTime.Day, 00, 00, 20);
                    var end = new DateTime(toLocalTime.Year, toLocalTime.Month, toLocalTime.Day, 23, 59, 20);
                    // The timeline's saved sign-in is handed to the shared credentials, so a fetch after a
                    // restart starts with its token, and a renewed one is saved on the timeline.
                    var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
                    if (exchangeTimeline.AccessToken != null)
                    {
                        this.credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
                    }

                    // The blocking wait ties up the pool thread rather than the caller, because
                    // this runs inside the queued work item.
                    IList<CalendarItem> events = this.office365CalenderService.GetCalendarItems(start, end, exchangeTimeline).GetAwaiter().GetResult();

                    var result = new List<Activity>(events.Count);
                    Func<Group> groupCreator = () => this.timelineEntityFactory.Create<Group>(timeline);
                    Func<Activity> activityCreator = () => this.timelineEntityFactory.Create<Activity>(timeline);

                    foreach (CalendarItem calendarEvent in events)
                    {
                        Activity activity = activityCreator();
                        // A null organizer becomes an empty string through interpolation before
                        // Trim is applied.
                        activity.Tags = $"{this.office365CalenderService.GetEventOrganizer(calendarEvent)}".Trim();

                        if (CalendarService.CheckIsCancelled(calendarEvent))
                        {
                            // A cancelled event with no organizer is tagged " [Cancelled]",
                            // leading space included.
                            activity.Tags += " [Cancelled]";
                        }

                        activity.Category = GroupHelper.GetOrCreate(CalendarCategory.Office365, groupCreator);

                        activity.DisplayName = calendarEvent.Subject;
                        activity.DetailsDescription = $"{calendarEvent.Body}";
                        activity.Group = GroupHelper.GetOrCreate(CalendarGroup.Timeline, groupCreator);

                        // A null IsAllDay is handled as a timed event.
                        if (calendarEvent.IsAllDay == true)
                        {
                            DateTime startEvent = calendarEvent.Start?.DateTime ?? start;

                            // The all-day span runs midnight to midnight of the start date at
                            // offset zero, whatever time of day the service gave.
                            activity.StartTime = new DateTimeOffset(startEvent.Year, startEvent.Month, startEvent.Day, 0, 0, 0, TimeSpan.Zero);
                            activity.EndTime = activity.StartTime.AddDays(1);
                        }
                        else
                        {
                            // Missing times fall back to the window edges, 00:00:20 on the first
                            // day and 23:59:20 on the last.
                            activity.StartTime = calendarEvent.Start?.DateTime ?? start;
                            activity.EndTime = calendarEvent.End?.DateTime ?? end;
                        }

                        result.Add(activity);
                    }

                    // Every key is seeded with null first, so the callback receives an entry for
                    // each timeline passed in, even those this loader did not query.
                    Dictionary<Timeline, DayViewLoadResult> dictionary = timelinesWithTimestamps.Keys.ToDictionary(
                        a => a,
                        a => (DayViewLoadResult)null);

                    // Unlike the fetcher, the activities are passed in service order without
                    // sorting by end time, and the folder list is always empty.
                    dictionary[timeline] = new DayViewLoadResult(result.ToArray(), new Folder[0], null); // Activities are with Activity.Timeline filled already

                    onLoadComplete(dictionary, null);
                }
                catch (Exception ex)
                {
                    // The failure path returns a dictionary of nulls in place of partial results,
                    // so activities built before the exception are discarded.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null),
                        ex);
                }
            });
        }
    }
}
