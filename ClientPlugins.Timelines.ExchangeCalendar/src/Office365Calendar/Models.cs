/*
 * Plain classes into which the Graph calendar JSON is read. With the web serializer defaults in
 * DataAccessApi, their Pascal-case names match the JSON's camel-case properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

/// <summary>An event of the calendar view, as Microsoft Graph gives it.</summary>
public class CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public ItemBody Body { get; set; }
    public Location Location { get; set; }
    public List<string> Categories { get; set; }
    public bool IsAllDay { get; set; }
    public bool IsCancelled { get; set; }
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
    public Recipient Organizer { get; set; }
}

public class ItemBody
{
    public string ContentType { get; set; }
    public string Content { get; set; }

    /// <summary>
    /// Returns the body content, so formatting a body as text yields its content rather than the
    /// type name.
    /// </summary>
    public override string ToString() => Content;
}

public class Location
{
    public string DisplayName { get; set; }
}

public class DateTimeTimeZone
{
    /// <summary>
    /// A wall-clock time without a zone of its own. CalendarItemService.GetTimes reads it in the
    /// zone named by TimeZone, or in UTC when that is null.
    /// </summary>
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Recipient
{
    public EmailAddress EmailAddress { get; set; }
}

public class EmailAddress
{
    public string Name { get; set; }
    public string Address { get; set; }
}

/// <summary>The mailbox's time zone setting: a Windows time zone id.</summary>
public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}
