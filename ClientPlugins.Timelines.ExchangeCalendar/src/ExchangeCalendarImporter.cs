/*
 * Turns Exchange calendar entries for a time range into activities. Entries are read with a stored
 * username and password or, failing that, through the Office 365 service using the timeline's
 * access token. GetEvents picks the path and fetches a range widened by a day on each side. The
 * matching builder then filters the items back to the requested range and maps each one to an
 * activity. Both builders put every activity into one new group made per call, and all-day items
 * become inactive activities spanning the whole range.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Password credentials win when both they and an access token are present. The Office 365
        /// calls block on their tasks through Result, so this method runs synchronously and a
        /// failed call surfaces as an exception thrown from Result.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift
        )
        {
            if (timeline.Properties.TryGetValue("Password", out var password) && timeline.Properties.TryGetValue("Username", out var username))
            {
                // The one-day padding on each side makes the fetch also return items that start
                // before or end after the range; the builders filter or trim them afterwards.
                var calendarItemsPassword = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)password), from.AddDays(-1), to.AddDays(1));

                return CreateActivities(getNewActivity, getNewGroup, calendarItemsPassword.ToArray(), from, to, dayStartShift);
            }

            if (timeline.AccessToken != null)
            {
                var calendarItems = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;

                var timeZoneSetting = office365CalenderService.GetTimezoneSetting(timeline).Result;

                return CreateActivitiesOffice365(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift, timeZoneSetting);
            }

            throw new Exception("Missing either password-username or OAuth token.");
        }

        private static Activity[] CreateActivitiesOffice365(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarItem[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift,
            Office365TimeZone timeZoneSetting)
        {
            var newActivityItems = new List<Activity>();

            // One group is made per call and shared by every activity built below, with a fixed
            // source id, name and color.
            var group = getNewGroup();
            group.SourceId = "1";
            group.DisplayName = "1";
            group.Color = ColorHelper.RgbValuesToColor(28, 144, 0);
            group.DisplayKey = group.DisplayName;

            // The mailbox's time zone id must name a zone known to this system, otherwise
            // FindSystemTimeZoneById throws and no activities are built.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneSetting.TimeZone);

            foreach (var calendarItem in calendarItems)
            {
                // An all-day item is kept only when its start equals the range start after
                // GetShiftedTime applies dayStartShift, so all-day items for other days in the
                // widened fetch are dropped.
                if (calendarItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                {
                    continue;
                }

                var times = CalendarItemService.GetTimes(calendarItem, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                // A null result from GetTimes drops a timed item; all-day items never read times.
                if (!calendarItem.IsAllDay && times == null)
                {
                    continue;
                }

                var activity = getNewActivity();
                activity.SourceId = calendarItem.Id;
                // Subject Standup, location Room A and categories Work and Team give "Standup
                // 'Room A' <Work, Team>"; an empty location or no categories leaves that part out.
                var summary = $"{calendarItem.Subject}{(string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : $" '{calendarItem.Location.DisplayName}'")}" +
                              $"{(calendarItem.Categories != null && calendarItem.Categories.Count > 0 ? $" <{string.Join(", ", calendarItem.Categories)}>" : "")}";
                activity.DisplayName = summary;
                var subject = calendarItem.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
                activity.Group = group;
                if (calendarItem.IsAllDay)
                {
                    // All-day items cover the whole requested range rather than the item's own
                    // times, and are marked inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = times.StartTime;
                    activity.EndTime = times.EndTime;
                }

                newActivityItems.Add(activity);
            }

            return newActivityItems.ToArray();
        }

        private static Activity[] CreateActivities(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarItemType[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift)
        {
            var newActivityItems = new List<Activity>();

            var group = getNewGroup();
            group.SourceId = "1";
            group.DisplayName = "1";
            group.Color = ColorHelper.RgbValuesToColor(28, 144, 0);
            group.DisplayKey = group.DisplayName;

            foreach (var calendarItem in calendarItems)
            {
                // Same all-day rule as the Office 365 path, except that the item's start is first
                // converted to local time before it is compared with the shifted range start.
                if (calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
                {
                    continue;
                }

                // A timed item wholly before or after the range, which the widened fetch also
                // returns, is skipped, as the Office 365 path skips it.
                if (!calendarItem.IsAllDayEvent && (calendarItem.End.ToLocalTime() <= from || calendarItem.Start.ToLocalTime() >= to))
                {
                    continue;
                }

                var activity = getNewActivity();
                activity.SourceId = calendarItem.ItemId.Id;
                // Built like the Office 365 summary, except that Location is a plain string here.
                var summary = $"{calendarItem.Subject}{(string.IsNullOrEmpty(calendarItem.Location) ? "" : $" '{calendarItem.Location}'")}" +
                              $"{(calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : $" <{string.Join(", ", calendarItem.Categories)}>")}";
                activity.DisplayName = summary;
                var subject = calendarItem.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
                activity.Group = group;
                if (calendarItem.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Clips the item to the range: an item from 8:00 to 10:00 with a range of 9:00
                    // to 17:00 becomes 9:00 to 10:00.
                    activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                    activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
                }
                
                newActivityItems.Add(activity);
            }

            return newActivityItems.ToArray();
        }
    }
}
