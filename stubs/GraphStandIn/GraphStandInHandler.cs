// Stand-in of the Microsoft Graph server, which can't be had here: an HTTP message handler that
// answers the two requests of the Exchange calendar plug-in, the signed-in user's calendar view
// for a range and the mailbox's time zone, from a JSON file:
//   { "timeZone": "W. Europe Standard Time", "events": [ <events as Graph gives them> ] }
// Event times are read in the time zone that each names. With the request header
// Prefer: outlook.timezone="<zone>", each timed event's start and end are converted into that zone
// and name it; all-day events keep their dates and name it. A request without a bearer token is
// refused.
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace GraphStandIn;

public class GraphStandInHandler(string dataFile) : HttpMessageHandler
{
    public const string DataFileVariable = "GRAPH_STANDIN_DATA";

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter.Length: > 0 })
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));

        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        JsonNode value;
        switch (request.RequestUri!.AbsolutePath)
        {
            case "/v1.0/me/mailboxSettings/timeZone":
                value = data["timeZone"]!.DeepClone();
                break;
            case "/v1.0/me/calendarView":
                var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
                var from = DateTimeOffset.Parse(query["startDateTime"]!);
                var to = DateTimeOffset.Parse(query["endDateTime"]!);
                var preferred = Regex.Match(request.Headers.TryGetValues("Prefer", out var prefer) ? string.Join(",", prefer) : "",
                    "outlook\\.timezone=\"([^\"]+)\"");
                var zoneId = preferred.Success ? preferred.Groups[1].Value : null;
                value = new JsonArray(data["events"]!.AsArray()
                    .Select(e => InTimeZone(e!.DeepClone(), zoneId))
                    .Where(e => Moment(e["start"]!) < to && Moment(e["end"]!) > from).ToArray());
                break;
            default:
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new JsonObject { ["value"] = value }) });
    }

    /// <summary>The event with its times in the requested zone; as it is when none was requested.</summary>
    private static JsonNode InTimeZone(JsonNode calendarEvent, string? zoneId)
    {
        if (zoneId == null)
            return calendarEvent;
        var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
        foreach (var time in new[] { calendarEvent["start"]!, calendarEvent["end"]! })
        {
            if ((bool?)calendarEvent["isAllDay"] != true)
                time["dateTime"] = TimeZoneInfo.ConvertTime(Moment(time), zone).ToString("yyyy-MM-ddTHH:mm:ss.fffffff");
            time["timeZone"] = zoneId;
        }
        return calendarEvent;
    }

    private static DateTimeOffset Moment(JsonNode time)
    {
        var local = DateTime.Parse((string)time["dateTime"]!);
        var zone = TimeZoneInfo.FindSystemTimeZoneById((string?)time["timeZone"] ?? "UTC");
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }
}
