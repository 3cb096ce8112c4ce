/*
 * Lists a Google Calendar timeline's events as activities, newest first, by asking the importer
 * for one local day at a time. Enumerate is an iterator, so nothing runs until the caller starts
 * iterating. A day is fetched only when the caller's iteration reaches it, so stopping early skips
 * the remaining days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using DayStartShiftAppSettingsExtensions = Finkit.ManicTime.Shared.DayStartShifting.DayStartShiftAppSettingsExtensions;
using WindowsDayStartShiftHelper = Finkit.ManicTime.Common.WindowsDayStartShiftHelper;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Fetches Google Calendar events as activities, day by day.
    /// </summary>
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleCalendarActivityFetcher"/> class.
        /// </summary>
        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        /// <inheritdoc />
        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The day start shift is read once per enumeration, so every day in this pass uses the
            // same boundaries even if the setting changes midway.
            var dayStartShift = DayStartShiftAppSettingsExtensions.GetDayStartShift(this.globalAppSettings.GetSnapshot(null, false));

            // The walk goes backwards from endDate to startDate inclusive, for example 7, 6 and
            // then 5 for startDate 5 and endDate 7. If endDate is below startDate, nothing is
            // yielded.
            for (var date = endDate; date >= startDate; date--)
            {
                // The timeline must be a GoogleCalendarTimeline, or the cast throws. Each day's
                // window is shifted by the day start shift, and the factories give new groups and
                // activities bound to this timeline.
                foreach (var activity in
                    this.googleCalendarImporter.GetEvents(
                        ((GoogleCalendarTimeline)timeline).TimelineKey,
                        () => this.timelineEntityFactory.Create<Group>(timeline),
                        () => this.timelineEntityFactory.Create<Activity>(timeline),
                        ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                        WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                        WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift)).OrderByDescending(a => a.EndTime))
                {
                    // Sorting within each day by descending end time, together with the descending
                    // day loop, keeps the whole sequence newest first.
                    yield return activity;
                }
            }
        }
    }
}
