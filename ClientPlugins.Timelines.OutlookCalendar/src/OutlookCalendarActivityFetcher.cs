/*
 * Streams calendar activities for one timeline, one day at a time. Enumerate reads the day-start
 * shift once. It then walks the dates from newest to oldest. For each date it asks
 * OutlookCalendarImporter for the events inside that shifted day, passing factories that create
 * groups and activities bound to the timeline. Because Enumerate is an iterator, a day is only
 * imported when the caller reaches it, so stopping early skips the older days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
	private readonly ITimelineEntityFactory timelineEntityFactory;

	private readonly GlobalAppSettings globalAppSettings;

	public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
	{
		this.timelineEntityFactory = timelineEntityFactory;
		this.globalAppSettings = globalAppSettings;
	}

	public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
	{
		// The cast throws InvalidCastException for any other timeline type. Being inside an
		// iterator, it fails on the first MoveNext, not on the call.
		OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
		DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
		// The loop runs backward. For example, startDate 5 and endDate 7 give days 7, 6, 5. If
		// startDate is after endDate, nothing is yielded.
		for (int date = endDate; date >= startDate; date--)
		{
			Activity[] events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift), dayStartShift);
			// Within each day, the events are returned latest end time first.
			foreach (Activity activity in events.OrderByDescending((Activity a) => a.EndTime))
			{
				yield return activity;
			}
		}
	}
}
