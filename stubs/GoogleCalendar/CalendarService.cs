// Stand-in of the Google.Apis.Calendar.v3 package, which is not served here, and of the calendar
// server behind it: the members that the Google Calendar plug-in calls. It answers from the JSON
// file named by the GOOGLE_CALENDAR_STANDIN_DATA environment variable (calendars, colours and
// each calendar's events), filtered by calendar and time range.
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : IDisposable
    {
        public const string DataFileVariable = "GOOGLE_CALENDAR_STANDIN_DATA";

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        /// <summary>
        /// The initializer is ignored and nothing goes over the network, unlike the library, whose
        /// service uses the initializer's credentials for requests to the Calendar API; here the
        /// data file is read once, at construction.
        /// </summary>
        public CalendarService(BaseClientService.Initializer initializer)
        {
            var file = Environment.GetEnvironmentVariable(DataFileVariable)
                       ?? throw new InvalidOperationException($"{DataFileVariable} names no calendar data file");
            var data = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            CalendarList = new CalendarListResource(data);
            Colors = new ColorsResource(data);
            Events = new EventsResource(data);
        }

        public CalendarListResource CalendarList { get; }
        public ColorsResource Colors { get; }
        public EventsResource Events { get; }

        /// <summary>The stand-in holds no connection, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    public class CalendarData
    {
        public List<CalendarListEntry> Calendars { get; set; } = new();
        public Dictionary<string, ColorDefinition> Colors { get; set; } = new();
        public Dictionary<string, List<Event>> Events { get; set; } = new();
    }

    public class CalendarListResource(CalendarData data)
    {
        public ListRequest List() => new(data);

        public class ListRequest(CalendarData data)
        {
            /// <summary>
            /// All calendars come back in one page without a page token, while the API pages its
            /// calendar list.
            /// </summary>
            public Task<Data.CalendarList> ExecuteAsync() => Task.FromResult(new Data.CalendarList { Items = data.Calendars });
        }
    }

    public class ColorsResource(CalendarData data)
    {
        public GetRequest Get() => new(data);

        public class GetRequest(CalendarData data)
        {
            public Task<Colors> ExecuteAsync() => Task.FromResult(new Colors { Calendar = data.Colors });
        }
    }

    public class EventsResource(CalendarData data)
    {
        public ListRequest List(string calendarId) => new(data, calendarId);

        public class ListRequest(CalendarData data, string calendarId)
        {
            public DateTimeOffset? TimeMinDateTimeOffset { get; set; }
            public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }
            /// <summary>Recurring events as their single instances; the data file holds only those.</summary>
            public bool? SingleEvents { get; set; }

            /// <summary>The calendar's events that overlap the requested range.</summary>
            public Task<Events> ExecuteAsync()
            {
                // An unknown calendar throws InvalidOperationException here, whereas the library
                // throws GoogleApiException for a Not Found answer.
                if (!data.Events.TryGetValue(calendarId, out var events))
                    throw new InvalidOperationException($"Not Found: no calendar {calendarId}");
                return Task.FromResult(new Events
                {
                    Items = events.Where(e => (TimeMaxDateTimeOffset == null || e.Start.ToDateTimeOffset() < TimeMaxDateTimeOffset) &&
                                              (TimeMinDateTimeOffset == null || e.End.ToDateTimeOffset() > TimeMinDateTimeOffset)).ToList()
                });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string BackgroundColor { get; set; }
        public string ColorId { get; set; }
    }

    public class Colors
    {
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        public string Background { get; set; }
        public string Foreground { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
    }

    /// <summary>Date ("yyyy-MM-dd") for an all-day event, else the moment.</summary>
    public class EventDateTime
    {
        public string Date { get; set; }

        [JsonPropertyName("dateTime")]
        public DateTimeOffset? DateTimeDateTimeOffset { get; set; }

        internal DateTimeOffset ToDateTimeOffset() => DateTimeDateTimeOffset ?? DateTimeOffset.Parse(Date);
    }
}
