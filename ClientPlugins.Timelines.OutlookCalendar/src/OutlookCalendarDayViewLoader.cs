/*
 * Loads calendar events for the day view inside a queued delegate and reports them through
 * onLoadComplete. The caller gets one callback per timeline, each with a single-entry dictionary.
 * Any exception is logged and reported alongside null results. The timestamp values in the input
 * dictionary are never read; only its keys are used.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;

		private readonly GlobalAppSettings globalAppSettings;

		public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(delegate
			{
				try
				{
					foreach (Timeline key in timelinesWithTimestamps.Keys)
					{
						try
						{
							OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)key;
							// The from/to local times are passed straight through as the event
							// range. The result carries no folders.
							onLoadComplete(new[] { key }.ToDictionary((Timeline a) => a, (Timeline a) => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), fromLocalTime, toLocalTime, globalAppSettings.GetSnapshot().GetDayStartShift()), new Folder[0], null)), null);
						}
						catch (Exception ex)
						{
							ApplicationLog.WriteError(ex);
							// A failure on one timeline reports that timeline as null with its
							// exception, and the loop moves on to the rest.
							onLoadComplete(new[] { key }.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), ex);
						}
					}
				}
				catch (Exception ex2)
				{
					ApplicationLog.WriteError(ex2);
					// This reports every timeline as null, including any already reported. It can
					// run if the inner catch's own callback throws.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), ex2);
				}
			});
		}
	}
}
