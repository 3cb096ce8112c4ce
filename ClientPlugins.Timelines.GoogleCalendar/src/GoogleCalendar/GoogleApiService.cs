using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// The calendar client library's calls that the plug-in makes: the calendar list, the colours,
/// and the events of a range for a set of calendars.
/// </summary>
public static class GoogleApiService
{
    public static Task<CalendarList> GetCalendarListAsync(CalendarService service) =>
        service.CalendarList.List().ExecuteAsync();

    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
        (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;

    /// <summary>
    /// One group per listed calendar among calendarIds, with its events that overlap the range;
    /// recurring events come as their single occurrences.
    /// </summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(
        CalendarService service, DateTime from, DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> colors)
    {
        var calendars = (await GetCalendarListAsync(service).ConfigureAwait(false)).Items
            .Where(calendar => calendarIds.Contains(calendar.Id));
        var groups = new List<CalendarEventGroup>();
        foreach (var calendar in calendars)
        {
            var request = service.Events.List(calendar.Id);
            request.TimeMinDateTimeOffset = from;
            request.TimeMaxDateTimeOffset = to;
            request.SingleEvents = true;
            var events = await request.ExecuteAsync().ConfigureAwait(false);
            groups.Add(new CalendarEventGroup
            {
                Id = calendar.Id,
                Title = calendar.Summary,
                Color = ColorHelper.ToArgb(calendar.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out var color)
                    ? color.Background
                    : calendar.BackgroundColor),
                CalendarEvents = events.Items.Select(ToCalendarEvent).ToArray()
            });
        }
        return groups.ToArray();
    }

    /// <summary>
    /// A timed event's times are turned into this machine's local time. An all-day event has dates
    /// only: it starts at midnight of its first day.
    /// </summary>
    private static CalendarEvent ToCalendarEvent(Event item) => new()
    {
        Id = item.Id,
        Summary = item.Summary,
        Location = item.Location,
        Description = item.Description,
        IsAllDay = item.Start.Date != null,
        StartTime = item.Start.DateTimeDateTimeOffset?.ToLocalTime() ?? DateTimeOffset.Parse(item.Start.Date),
        EndTime = item.End.DateTimeDateTimeOffset?.ToLocalTime() ?? DateTimeOffset.Parse(item.End.Date)
    };
}

/// <summary>One calendar's events, with the calendar's id, title and colour.</summary>
public class CalendarEventGroup
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public CalendarEvent[] CalendarEvents { get; set; }
}

public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}

/// <summary>A calendar as the wizard lists it, ticked to be shown on the timeline.</summary>
public class GoogleCalendarListItem
{
    public bool IsChecked { get; set; }
    public string Summary { get; set; }
    public string Id { get; set; }
    public string Description { get; set; }
    public SolidColorBrush BackgroundColor { get; set; }
}
