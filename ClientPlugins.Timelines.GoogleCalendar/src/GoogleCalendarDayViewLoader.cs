/*
 * Loads Google Calendar events for the day view on a worker thread and reports each timeline
 * separately through the completion callback. BeginLoad returns at once. The callback then runs on
 * the worker thread, once per timeline, with a single-entry dictionary. One failing timeline does
 * not stop the others, and only a failure outside the per-timeline step reports every timeline at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Loads Google Calendar timelines into the day view.
    /// </summary>
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleCalendarDayViewLoader"/> class.
        /// </summary>
        public GoogleCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        /// <inheritdoc />
        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The work is queued to a worker thread, so the caller is not blocked while the
            // importer fetches events. The callback must cope with being called from a thread
            // other than the caller's.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // Only the dictionary keys are used here, and each timeline is loaded on its
                    // own.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // Each result holds the events for the same fromLocalTime to
                            // toLocalTime range, an empty folder array and null as the third
                            // argument. It is passed with a null exception to show success.
                            onLoadComplete(new[] { timeline }.ToDictionary(
                                       a => a,
                                       a =>
                                           new DayViewLoadResult(
                                               this.googleCalendarImporter.GetEvents(
                                                                       ((GoogleCalendarTimeline)a).TimelineKey,
                                                                       () => this.timelineEntityFactory.Create<Group>(
                                                                           timeline),
                                                                       () => this.timelineEntityFactory.Create<Activity>(
                                                                           timeline),
                                                                       ((GoogleCalendarTimeline)a).CalendarsToShow,
                                                                       fromLocalTime,
                                                                       toLocalTime),
                                               new Folder[0],
                                               null)),
                                   null);
                        }
                        catch (Exception ex)
                        {
#pragma warning disable CA1031 // Do not catch general exception types
                            // A failure for this timeline is reported as a null result with the
                            // exception, and the loop goes on to the next timeline. An exception
                            // thrown by the success callback itself also ends up here, so the
                            // callback is then called a second time for the same timeline.
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null),
                                ex);
#pragma warning restore CA1031 // Do not catch general exception types
                        }
                    }
                }
                catch (Exception ex)
                {
#pragma warning disable CA1031 // Do not catch general exception types
                    // This catch only runs for errors outside the per-timeline try, such as a
                    // failure while enumerating the keys. It reports a null result for every
                    // timeline with the same exception, including timelines that may already have
                    // been reported.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null),
                        ex);
#pragma warning restore CA1031 // Do not catch general exception types
                }
            });
        }
    }
}
