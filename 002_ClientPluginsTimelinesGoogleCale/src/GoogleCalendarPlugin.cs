using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source type and the timeline type share one string.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string TimelineTypeNameResource = "ManicTime.Plugin.GoogleCalendar.Name";

    private static string GetDefaultDisplayName(Timeline timeline) => timeline.TimelineType.GetDefaultDisplayName();

    private static SingleGroupActivity CreateActivity() => new();

    /// <summary>
    /// Builds the timeline with the fixed type name, the resource key for its name and a fallback
    /// display name taken from the timeline type.
    /// </summary>
    private static GoogleCalendarTimeline CreateTimeline(TimelineType timelineType) => new GoogleCalendarTimeline(
        timelineType,
        TimelineTypeName,
        $"{TimelineTypeNameResource}",
        GetDefaultDisplayName);
}
