/*
 * Drives the Google Calendar plug-in through a freshly loaded host. The constructor writes
 * calendar JSON into the host's data folder, points an environment variable at that file and saves
 * a token response under key1. Each test then builds a timeline with that key through the
 * TimelineRegistry, or calls GoogleCalendarImporter directly. It runs it through
 * PluginHost.Timelines.Fetch or LoadDayView and compares the activities as tuples made by Row.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;

namespace PluginTests;

/// <summary>Through the Google Calendar plug-in as the example host loads it, over the calendar stand-in's data.</summary>
public sealed class GoogleCalendarTests : IDisposable
{
    private const string Type = GoogleCalendarPlugin.TimelineTypeName;
    /// <summary>
    /// Every expected time is built from this local midnight, so the assertions hold in any time
    /// zone.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 14);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own host and data folder,
    /// and Dispose deletes that folder afterwards.
    /// </summary>
    private readonly LoadedHost _host = new();
    private readonly TimelineRegistry _registry;

    public GoogleCalendarTests()
    {
        _registry = _host.One<TimelineRegistry>();
        // Renders Day plus the given hours as a round-trip ("O") timestamp carrying this machine's
        // offset, in the shape of an event's start or end object.
        string At(double hours) => $"{{ \"dateTime\": \"{new DateTimeOffset(Day.AddHours(hours)):O}\" }}";
        // The same moment given at an offset an hour east of this machine's.
        string East(double hours) => $"{{ \"dateTime\": \"{new DateTimeOffset(Day.AddHours(hours)).ToOffset(TimeZoneInfo.Local.GetUtcOffset(Day) + TimeSpan.FromHours(1)):O}\" }}";
        var data = Path.Combine(_host.DataDir, "calendar.json");
        // Work holds Standup, written at the shifted offset yet expected at 09:00 local, and
        // Release from 23:00 to 01:00, which crosses midnight. Home holds an all-day Holiday on
        // the day after Day, and gone has no events entry at all.
        File.WriteAllText(data, $$"""
            {
              "calendars": [ { "id": "work", "summary": "Work", "colorId": "1" }, { "id": "home", "summary": "Home", "backgroundColor": "#ff8800" },
                             { "id": "gone", "summary": "Not on the server" } ],
              "colors": { "1": { "background": "#3366cc" } },
              "events": {
                "work": [
                  { "id": "standup", "summary": "Standup", "location": "Room 4", "start": {{East(9)}}, "end": {{East(9.25)}} },
                  { "id": "release", "summary": "Release", "start": {{At(23)}}, "end": {{At(25)}} }
                ],
                "home": [ { "id": "holiday", "summary": "Holiday", "start": { "date": "2026-12-15" }, "end": { "date": "2026-12-16" } } ]
              }
            }
            """);
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_STANDIN_DATA", data);
        // The file name ends in key1, the same key every test passes as TimelineKey or to
        // GetEvents.
        File.WriteAllText(Path.Combine(_host.DataDir, "ClientPlugins.Timelines.GoogleCalendar", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-key1"),
            """{"access_token":"token","token_type":"Bearer","expires_in":3599,"refresh_token":"refresh","Issued":"2026-12-13T10:00:00Z","IssuedUtc":"2026-12-13T10:00:00Z"}""");
    }

    private GoogleCalendarTimeline Timeline(params string[] calendars)
    {
        // Create returns the registry's general timeline type, and the cast exposes TimelineKey
        // and CalendarsToShow.
        var timeline = (GoogleCalendarTimeline)_registry.Create(Type, "test");
        timeline.TimelineKey = "key1";
        timeline.CalendarsToShow = calendars;
        return timeline;
    }

    /// <summary>
    /// Flattens an activity into a tuple so that whole expected rows compare by value.
    /// </summary>
    private static (string, DateTimeOffset, DateTimeOffset, string, bool) Row(Activity a) =>
        (a.DisplayName, a.StartTime, a.EndTime, a.Group.DisplayName, a.IsActive);

    [Fact]
    public void TheTimelineGivesEachDaysEventsNewestDayFirstClippedToTheDay()
    {
        // Both DateOnly bounds are inclusive, so Day and the next day are fetched, and Release
        // comes back split at midnight into two rows.
        var activities = PluginHost.Timelines.Fetch(_registry, Timeline("work", "home"), DateOnly.FromDateTime(Day), DateOnly.FromDateTime(Day.AddDays(1))).ToList();

        // The next day's rows come first. The all-day Holiday spans exactly that day and is the
        // only row with IsActive false.
        Assert.Equal(
        [
            ("Holiday", Day.AddDays(1), Day.AddDays(2), "Home", false),
            ("Release", Day.AddDays(1), Day.AddHours(25), "Work", true),
            ("Release", Day.AddHours(23), Day.AddDays(1), "Work", true),
            ("Standup [Room 4]", Day.AddHours(9), Day.AddHours(9.25), "Work", true)
        ], activities.Select(Row));
        // Each SourceId must read as its group's id, a dot, then one further segment.
        Assert.All(activities, a => Assert.Equal($"{a.Group.GroupId}.{a.SourceId.Split('.')[1]}", a.SourceId));
        // activities[1] is a Release piece. Work's colorId 1 selects background #3366cc in the
        // colors table, which becomes 0xFF3366CC with full alpha, cast unchecked because that
        // exceeds int.MaxValue.
        Assert.Equal(unchecked((int)0xFF3366CC), activities[1].Group.Color);
    }

    [Fact]
    public void TheDayViewReportsAFailingTimelineAlone()
    {
        var good = Timeline("work");
        var failing = Timeline("gone");

        // The range runs from 08:00 to midnight of Day, and the answers are matched per timeline
        // below rather than by position.
        var answers = PluginHost.Timelines.LoadDayView(_registry, [good, failing], Day.AddHours(8), Day.AddHours(24));

        var (goodResults, goodError) = Assert.Single(answers, a => a.Results.ContainsKey(good));
        Assert.Null(goodError);
        // Order() keeps the check independent of the order in which activities return; Release is
        // included although it overlaps the range end.
        Assert.Equal(["Release", "Standup [Room 4]"], goodResults[good].Activities.Select(a => a.DisplayName).Order());
        var (failingResults, failingError) = Assert.Single(answers, a => a.Results.ContainsKey(failing));
        Assert.NotNull(failingError);
        // The failing timeline still appears as a key in its answer, mapped to null beside its
        // error.
        Assert.Null(failingResults[failing]);
    }

    [Fact]
    public void AnAllDayEventIsKeptOnlyWhenItSpansTheWholeRange()
    {
        var importer = _host.One<GoogleCalendarImporter>();
        Activity[] Import(DateTime from, DateTime to) =>
            importer.GetEvents("key1", () => new Group(), () => new Activity(), ["home"], from, to);

        // Holiday runs exactly from Day+1 to Day+2, so this range keeps it while the two-day range
        // below drops it.
        Assert.Single(Import(Day.AddDays(1), Day.AddDays(2)));
        Assert.Empty(Import(Day.AddDays(1), Day.AddDays(3)));
    }

    [Fact]
    public void TheDayStartShiftMovesTheDaysBounds()
    {
        _host.One<GlobalAppSettings>().Set("DayStartShift", TimeSpan.FromHours(4));

        var activities = PluginHost.Timelines.Fetch(_registry, Timeline("work", "home"), DateOnly.FromDateTime(Day), DateOnly.FromDateTime(Day));

        // With the four-hour shift, fetching Day alone returns Release whole rather than split at
        // midnight, and Holiday is absent.
        Assert.Equal(
        [
            ("Release", Day.AddHours(23), Day.AddHours(25), "Work", true),
            ("Standup [Room 4]", Day.AddHours(9), Day.AddHours(9.25), "Work", true)
        ], activities.Select(Row));
    }

    public void Dispose() => _host.Dispose();
}
