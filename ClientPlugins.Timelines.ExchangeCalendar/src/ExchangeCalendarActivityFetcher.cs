/*
 * Turns calendar items from the Office 365 calendar service into timeline activities for a date
 * range. Enumerate widens the two day numbers to a whole-day window, hands the timeline's saved
 * token to the shared credentials when there is one, and fetches the items synchronously. Each
 * item is mapped to an Activity with organizer tags, a shared category and group, and start and
 * end times. All activities are built before any is yielded, and they come out ordered by end
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

// ReSharper disable once CheckNamespace
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE ipe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(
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
        /// This is an iterator, so the cast, the credential hand-off and the fetch run only when
        /// the caller starts enumerating. Any exception, such as a failed cast when the timeline is
        /// not an ExchangeCalendarTimeline, surfaces at that point.
        /// </summary>
        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            var shift = new DayStartShift(0, globalAppSettings.DayStartShift, globalAppSettings.DayStartShift);

            // Only the year, month and day of these values are used below, so any time of day they
            // carry is discarded.
            DateTime endTime = endDate.GetDate(DateKind.Start);
            DateTime startTime = startDate.GetDate(DateKind.Start);

            // The query window runs from 20 seconds past midnight on the first day to 23:59:20 on
            // the last, so a range that starts and ends on the same date covers that whole day. For
            // example, 3 to 4 May queries 3 May 00:00:20 to 4 May 23:59:20.
            DateTime start = new DateTime(startTime.Year, startTime.Month, startTime.Day, 00, 00, 20);
            DateTime end = new DateTime(endTime.Year, endTime.Month, endTime.Day, 23, 59, 20);

            // The timeline's saved sign-in is handed to the shared credentials, so a fetch after a
            // restart starts with its token, and a renewed one is saved on the timeline.
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeTimeline.AccessToken != null)
            {
                this.credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
            }

            // GetAwaiter().GetResult() blocks the enumerating thread until the service answers. A
            // failure is rethrown as the original exception rather than wrapped in an
            // AggregateException.
            IList<CalendarItem> events = this.office365CalenderService.GetCalendarItems(start, end, exchangeTimeline).GetAwaiter().GetResult();

            var result = new List<Activity>(events.Count);
            Func<Group> groupCreator = () => this.timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> activityCreator = () => this.timelineEntityFactory.Create<Activity>(timeline);

            foreach (CalendarItem calendarEvent in events)
            {
                Activity activity = activityCreator();
                // Interpolation turns a null organizer into an empty string, so Trim never runs on
                // null.
                activity.Tags = $"{this.office365CalenderService.GetEventOrganizer(calendarEvent)}".Trim();

                if (CalendarService.CheckIsCancelled(calendarEvent))
                {
                    // The marker is appended after trimming, so a cancelled event with no
                    // organizer gets the tag " [Cancelled]" with its leading space.
                    activity.Tags += " [Cancelled]";
                }

                activity.Category = GroupHelper.GetOrCreate(CalendarCategory.Office365, groupCreator);

                activity.DisplayName = calendarEvent.Subject;
                // Interpolation renders a null body as an empty string rather than leaving
                // DetailsDescription null.
                activity.DetailsDescription = $"{calendarEvent.Body}";
                activity.Group = GroupHelper.GetOrCreate(CalendarGroup.Timeline, groupCreator);

                // IsAllDay is nullable here, and a null value is treated as a timed event.
                if (calendarEvent.IsAllDay == true)
                {
                    DateTime startEvent = calendarEvent.Start?.DateTime ?? start;

                    // The time of day is dropped and the offset is forced to zero. An all-day item
                    // whose start reads 22:00 still becomes midnight to midnight of that date at
                    // +00:00.
                    activity.StartTime = new DateTimeOffset(startEvent.Year, startEvent.Month, startEvent.Day, 0, 0, 0, TimeSpan.Zero);
                    activity.EndTime = activity.StartTime.AddDays(1);
                }
                else
                {
                    // A missing start or end falls back to the window edge, 00:00:20 on the first
                    // day or 23:59:20 on the last. The DateTime is converted implicitly, which
                    // uses a zero offset for UTC values and the local offset otherwise.
                    activity.StartTime = calendarEvent.Start?.DateTime ?? start;
                    activity.EndTime = calendarEvent.End?.DateTime ?? end;
                }

                result.Add(activity);
            }

            // OrderBy is stable, so activities with equal end times keep the order the service
            // returned them in.
            foreach (Activity activity in result.OrderBy(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
