/*
 * Fetches events for the given calendar ids over a from–to window and turns them into activities,
 * one group per returned calendar. The service call is blocked on with .Result, and then each
 * calendar's events are filtered, named and clipped to the window. A timed event is clamped to the
 * range. An all-day event is kept only when its unshifted start is at or before the start date of
 * from and its end is at or after the start date of to, both taken under the configured day-start
 * shift.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    private readonly GoogleCalendarService _googleCalendarService = googleCalendarService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
    {
        return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
             .SelectMany(calendar =>
             {
                 // The day-start shift is read from a new settings snapshot for each calendar.
                 var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                 // A new group is made for each calendar, and its GroupId becomes the prefix of
                 // every activity SourceId in that calendar.
                 var group = createGroup();
                 group.SourceId = calendar.Id;
                 group.DisplayName = calendar.Title;
                 group.DisplayKey = group.DisplayName;
                 group.Color = calendar.Color;
                 return calendar.CalendarEvents
                     .Where(calendarEvent => !calendarEvent.IsAllDay ||
                                             calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift) &&
                                             calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() >= to.AsStartDate(dayStartShift))
                     .Select(calendarEvent =>
                     {
                         var activity = createActivity();
                         // Example: group id "g1" and event id "abc" give "g1.abc", so the same
                         // event id in two calendars yields two different SourceIds.
                         activity.SourceId = $"{group.GroupId}.{calendarEvent.Id}";
                         // The location is added in brackets only when it is non-empty, for
                         // example "Standup [Room 2]"; otherwise the summary stands alone.
                         activity.DisplayName =
                             $"{calendarEvent.Summary}{(string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" [{calendarEvent.Location}]")}";
                         activity.Group = group;

                         var description = calendarEvent.Description;
                         activity.TooltipDescription =
                             activity.DisplayName.GetPluginTooltipDescription(description);
                         activity.DetailsDescription =
                             activity.DisplayName.GetPluginDetailsDescription(description);

                         // An all-day event that passed the filter covers the whole requested
                         // window and is marked inactive.
                         if (calendarEvent.IsAllDay)
                         {
                             activity.StartTime = from;
                             activity.EndTime = to;
                             activity.IsActive = false;
                         }
                         else
                         {
                             // Example: an event from 08:00 to 10:00 in a window from 09:00 to
                             // 17:00 becomes 09:00 to 10:00.
                             activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                             activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                         }

                         return activity;
                     });
             })
             .ToArray();
    }
}
