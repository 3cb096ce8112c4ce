using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// The signed-in user's calendar and mailbox settings over the Microsoft Graph REST API, with the
/// bearer token. The HTTP message handler comes from the container when the host registers one.
/// </summary>
public class DataAccessApi
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;

    public DataAccessApi(HttpMessageHandler messageHandler = null)
    {
        _httpClient = messageHandler == null ? new HttpClient() : new HttpClient(messageHandler, false);
        _httpClient.BaseAddress = new Uri("https://graph.microsoft.com/v1.0/");
    }

    /// <summary>
    /// The occurrences of the user's calendar that overlap the range, every page of them, with their
    /// times given in this machine's time zone.
    /// </summary>
    public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
    {
        var items = new List<CalendarItem>();
        var url = $"me/calendarView?startDateTime={Uri.EscapeDataString(from.ToUniversalTime().ToString("o"))}" +
                  $"&endDateTime={Uri.EscapeDataString(to.ToUniversalTime().ToString("o"))}&$top=100";
        while (url != null)
        {
            var page = await Get<CalendarViewPage>(accessToken, url, TimeZoneInfo.Local.Id).ConfigureAwait(false);
            items.AddRange(page.Value);
            url = page.NextLink;
        }
        return items.ToArray();
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        Get<Office365TimeZone>(accessToken, "me/mailboxSettings/timeZone");

    private async Task<T> Get<T>(string accessToken, string url, string timeZone = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (timeZone != null)
        {
            request.Headers.TryAddWithoutValidation("Prefer", $"outlook.timezone=\"{timeZone}\"");
        }
        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
    }

    private class CalendarViewPage
    {
        public CalendarItem[] Value { get; set; } = [];

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}

public static class CalendarService
{
    public static bool CheckIsCancelled(CalendarItem calendarItem) => calendarItem.IsCancelled;
}

public static class CalendarItemService
{
    /// <summary>
    /// The item's start and end in the mailbox's time zone, clipped to the range; null when the
    /// item lies outside it.
    /// </summary>
    public static CalendarItemTimes GetTimes(CalendarItem calendarItem, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = ToTimeZone(calendarItem.Start, timeZone);
        var end = ToTimeZone(calendarItem.End, timeZone);
        if (end <= from || start >= to)
        {
            return null;
        }
        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }

    /// <summary>Graph gives times in UTC unless the item names another zone.</summary>
    private static DateTime ToTimeZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
            TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone ?? "UTC"), timeZone);
}

public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);
