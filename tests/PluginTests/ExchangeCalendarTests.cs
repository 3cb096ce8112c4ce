/*
 * Drives the Exchange calendar plug-in through a loaded host. Each test writes a mailbox of four
 * events to a new JSON file, points GRAPH_STANDIN_DATA at it and builds its own host. It then
 * reads the events through the registry's fetcher, the day-view loader or the importer directly.
 * Timelines come from the registry's factory and are given a saved token, an expiry text and a
 * serialized MSAL token cache before use. The checks cover time-zone conversion, cutting events at
 * midnight, cancelled and all-day items, the missing-credentials error, unreadable expiries and
 * renewal of a token near its end.
 */
using System.Text;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;

namespace PluginTests;

/// <summary>Through the Exchange calendar plug-in as the example host loads it, against the Graph stand-in.</summary>
public sealed class ExchangeCalendarTests : IDisposable
{
    private const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    /// <summary>
    /// Every event is placed relative to this date, whose Kind is Unspecified; the mailbox zone, W.
    /// Europe Standard Time, is one hour ahead of UTC on it, which the importer test's local times
    /// rely on.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 14);
    private readonly LoadedHost _host;
    private readonly TimelineRegistry _registry;

    public ExchangeCalendarTests()
    {
        // CreateTempSubdirectory makes a new folder each time, and xUnit makes a new instance of
        // this class for each test, so no two tests share a data file or a host.
        var data = Path.Combine(Directory.CreateTempSubdirectory("graph-").FullName, "graph.json");
        // Writes a time in Graph's dateTime plus timeZone shape: At(Day.AddHours(17), "Tokyo
        // Standard Time") gives a dateTime ending T17:00:00.0000000 with zone Tokyo Standard Time,
        // which is 08:00 UTC.
        static string At(DateTime time, string zone = "UTC") => $"{{ \"dateTime\": \"{time:yyyy-MM-ddTHH:mm:ss}.0000000\", \"timeZone\": \"{zone}\" }}";
        // Standup is given in Tokyo time (UTC+9), Review is cancelled, Late ends an hour before
        // midnight UTC and so crosses midnight in the mailbox zone, and Holiday is an all-day item
        // on the day after Day.
        File.WriteAllText(data, $$"""
            {
              "timeZone": "W. Europe Standard Time",
              "events": [
                { "id": "standup", "subject": "Standup", "body": { "content": "Daily" }, "location": { "displayName": "Room 4" }, "categories": ["Work"],
                  "start": {{At(Day.AddHours(17), "Tokyo Standard Time")}}, "end": {{At(Day.AddHours(17.25), "Tokyo Standard Time")}}, "organizer": { "emailAddress": { "name": "Ann Lee" } } },
                { "id": "review", "subject": "Review", "isCancelled": true, "start": {{At(Day.AddHours(6))}}, "end": {{At(Day.AddHours(9))}},
                  "organizer": { "emailAddress": { "name": "Bo Chen" } } },
                { "id": "late", "subject": "Late", "start": {{At(Day.AddHours(22.5))}}, "end": {{At(Day.AddHours(23.5))}} },
                { "id": "holiday", "subject": "Holiday", "isAllDay": true, "start": {{At(Day.AddDays(1))}}, "end": {{At(Day.AddDays(2))}} }
              ]
            }
            """);
        // The path is passed through a process-wide environment variable, set before the host
        // below is built.
        Environment.SetEnvironmentVariable("GRAPH_STANDIN_DATA", data);
        _host = new LoadedHost();
        _registry = _host.One<TimelineRegistry>();
    }

    /// <summary>
    /// Makes a timeline the way the client would and fills in what a sign-in leaves on it: the
    /// access token, its expiry as text, and the MSAL token cache as one int per byte.
    /// </summary>
    private ExchangeCalendarTimeline Timeline(string validUntilUtc, int[] tokenCache)
    {
        var timeline = (ExchangeCalendarTimeline)_registry.Create(Type, "test");
        timeline.AccessToken = "saved-token";
        timeline.ValidUntilUtc = validUntilUtc;
        timeline.SerializedTokenCache = tokenCache;
        return timeline;
    }

    /// <summary>
    /// Signed in with an hour left and an empty token cache, so nothing needs renewing.
    /// </summary>
    private ExchangeCalendarTimeline SignedIn() => Timeline(DateTimeOffset.UtcNow.AddHours(1).ToString("o"), []);

    private Activity[] Import(ExchangeCalendarTimeline timeline, DateTime day)
    {
        // GetEvents fails with the missing-credentials error when this step is skipped, as
        // TheImporterNeedsAPasswordOrAToken shows, so it must run first.
        _host.One<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);
        // The group and activity factories make plain objects, the password function hands its
        // value back unchanged, and the range is the single day from day to day plus one.
        return ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(), day, day.AddDays(1),
            _host.One<Office365CalendarService>(), password => password, TimeSpan.Zero);
    }

    [Fact]
    public void TheTimelineGivesTheMailboxEventsOrderedByEndAtTheirMoments()
    {
        // Both day numbers are included, so this covers Day and the next day, and the all-day
        // Holiday on the second day comes back too.
        var activities = PluginHost.Timelines.Fetch(_registry, SignedIn(), DateOnly.FromDateTime(Day), DateOnly.FromDateTime(Day.AddDays(1))).ToList();

        DateTimeOffset Utc(double hours) => new(Day.AddHours(hours), TimeSpan.Zero);
        // Expected UTC moments, in order of end time. Standup at 17:00 Tokyo time is 08:00 UTC.
        // Review keeps its UTC times and gets [Cancelled] after its organizer. Holiday runs from
        // hour 24 to hour 48 after Day, the whole next day.
        Assert.Equal(
        [
            ("Standup", Utc(8), Utc(8.25), "Ann Lee"),
            ("Review", Utc(6), Utc(9), "Bo Chen [Cancelled]"),
            ("Late", Utc(22.5), Utc(23.5), ""),
            ("Holiday", Utc(24), Utc(48), "")
        ], activities.Select(a => (a.DisplayName, a.StartTime, a.EndTime, a.Tags)));
        Assert.Equal("Daily", activities[0].DetailsDescription);
        // Distinct compares by reference here, so all four activities must hold the very same
        // Group object and the very same category object.
        Assert.Single(activities.Select(a => a.Group).Distinct());
        Assert.Single(activities.Select(a => a.Category).Distinct());
    }

    [Fact]
    public void TheDayViewGivesTheSameEventsThroughTheCallback()
    {
        var timeline = SignedIn();

        // Exactly one result and error pair is expected for the one timeline asked for.
        var (results, error) = Assert.Single(PluginHost.Timelines.LoadDayView(_registry, [timeline], Day, Day.AddHours(12)));

        Assert.Null(error);
        // Sorted by name so the check does not depend on the loader's order; Holiday, on the next
        // day, is not among them.
        Assert.Equal(["Late", "Review", "Standup"], results[timeline].Activities.Select(a => a.DisplayName).Order());
    }

    [Fact]
    public void TheImporterClipsToTheMailboxTimeZoneAndKeepsAllDayItemsOnTheirFirstDay()
    {
        // Day and the next day are imported separately to see how an event crossing midnight and
        // an all-day item are split between them.
        var day = Import(SignedIn(), Day);
        var next = Import(SignedIn(), Day.AddDays(1));

        // Local times in the mailbox zone, one hour ahead of UTC. Standup at 08:00 UTC shows at
        // 09:00, and Review at 06:00 to 09:00 shows at 07:00 to 10:00. Late at 22:30 to 23:30 UTC
        // becomes 23:30 to 00:30 and is cut at midnight. Standup's name also gains its location in
        // quotes and its category in angle brackets.
        Assert.Equal(
        [
            ("Standup 'Room 4' <Work>", Day.AddHours(9), Day.AddHours(9.25), true),
            ("Review", Day.AddHours(7), Day.AddHours(10), true),
            ("Late", Day.AddHours(23.5), Day.AddDays(1), true)
        ], day.Select(a => (a.DisplayName, a.StartTime.DateTime, a.EndTime.DateTime, a.IsActive)));
        // The next day gets the rest of Late, 00:00 to 00:30, and the Holiday on its first day
        // only, marked inactive.
        Assert.Equal(
        [
            ("Late", Day.AddDays(1), Day.AddHours(24.5), true),
            ("Holiday", Day.AddDays(1), Day.AddDays(2), false)
        ], next.Select(a => (a.DisplayName, a.StartTime.DateTime, a.EndTime.DateTime, a.IsActive)));
    }

    [Fact]
    public void TheImporterNeedsAPasswordOrAToken()
    {
        // A fresh timeline with no token or expiry, and no credentials taken from it beforehand.
        var timeline = (ExchangeCalendarTimeline)_registry.Create(Type, "test");

        var error = Assert.Throws<Exception>(() => ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(),
            Day, Day.AddDays(1), _host.One<Office365CalendarService>(), password => password, TimeSpan.Zero));
        Assert.Equal("Missing either password-username or OAuth token.", error.Message);
    }

    [Theory]
    [InlineData("not a date")]
    [InlineData(null)]
    public void AnUnreadableSavedExpiryCountsAsExpired(string? validUntilUtc)
    {
        var credentials = _host.One<Office365Credentials>();

        // The saved expiry is text that does not parse, or null.
        credentials.SetGlobalCredentialsFromTimelineOptions(Timeline(validUntilUtc, []));

        // MinValue makes the saved token count as already expired.
        Assert.Equal(DateTimeOffset.MinValue, credentials.ValidUntilUtc);
    }

    [Fact]
    public async Task ATokenNearItsEndIsRenewedBeforeTheRequestAndTheTimelineSaved()
    {
        // The saved expiry is one minute away. The cache holds a still-valid access token with a
        // new value, stored one int per byte as the timeline keeps it.
        var timeline = Timeline(DateTimeOffset.UtcNow.AddMinutes(1).ToString("o"), TokenCache("renewed-token").Select(b => (int)b).ToArray());

        // Runs on the thread pool so that a hang during renewal trips the 60-second limit below
        // instead of blocking the test.
        var fetch = Task.Run(() => PluginHost.Timelines.Fetch(_registry, timeline, DateOnly.FromDateTime(Day), DateOnly.FromDateTime(Day)).ToList());

        // WhenAny returns whichever task ends first; getting the fetch itself back shows it
        // finished inside the limit.
        Assert.Same(fetch, await Task.WhenAny(fetch, Task.Delay(TimeSpan.FromSeconds(60))));
        // Day to Day is one day, so its three events come back and the Holiday on the next day
        // does not.
        Assert.Equal(3, (await fetch).Count);
        // The token from the cache is written back to the timeline, along with its expiry.
        Assert.Equal("renewed-token", timeline.AccessToken);
        // The cached token's expires_on is 3600 seconds after now, so more than 30 minutes remain.
        Assert.True(DateTimeOffset.Parse(timeline.ValidUntilUtc) > DateTimeOffset.UtcNow.AddMinutes(30));
        // The changed timeline was stored through the message client.
        Assert.Contains(timeline, _host.One<TimelinesMessageClient>().Saved);
    }

    /// <summary>A sign-in's token cache (MSAL v3) that holds a valid access token for the plug-in's scopes.</summary>
    private static byte[] TokenCache(string accessToken)
    {
        // Built with the plug-in's own client id, which appears in the cache keys and client_id
        // fields so the cached tokens match it.
        const string client = AuthenticationConstants.ClientId;
        // Unix seconds, the unit of cached_at and expires_on below; the token expires 3600
        // seconds, one hour, later.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Encoding.UTF8.GetBytes($$"""
            {
              "Account": { "uid.utid-login.microsoftonline.com-utid": { "home_account_id": "uid.utid", "environment": "login.microsoftonline.com",
                "realm": "utid", "local_account_id": "uid", "username": "user@example.com", "authority_type": "MSSTS" } },
              "RefreshToken": { "uid.utid-login.microsoftonline.com-refreshtoken-{{client}}--": { "home_account_id": "uid.utid",
                "environment": "login.microsoftonline.com", "client_id": "{{client}}", "credential_type": "RefreshToken", "secret": "refresh" } },
              "AccessToken": { "uid.utid-login.microsoftonline.com-accesstoken-{{client}}-utid-user.read mail.readbasic calendars.read": {
                "home_account_id": "uid.utid", "environment": "login.microsoftonline.com", "client_id": "{{client}}", "credential_type": "AccessToken",
                "realm": "utid", "target": "user.read Mail.ReadBasic Calendars.Read", "secret": "{{accessToken}}",
                "cached_at": "{{now}}", "expires_on": "{{now + 3600}}", "extended_expires_on": "{{now + 3600}}" } }
            }
            """);
    }

    /// <summary>
    /// Disposes the host built for this test.
    /// </summary>
    public void Dispose() => _host.Dispose();
}
