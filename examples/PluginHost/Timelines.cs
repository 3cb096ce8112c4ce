/*
 * Drives a timeline plug-in through a TimelineRegistry, whose lookups are keyed by the timeline
 * type's name. Create makes a timeline of a named type and sets its properties from text. Fetch
 * enumerates its activities through that type's activity fetcher. LoadDayView runs the type's
 * asynchronous day-view loader and blocks until every timeline is answered. Describe turns one
 * activity into one line.
 */
using System.ComponentModel;
using System.Text.Json;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace PluginHost;

/// <summary>The client's use of a timeline plug-in: make a timeline, fetch it, load the day view.</summary>
public static class Timelines
{
    /// <summary>
    /// A timeline made by the registered factory, its properties set as the wizard sets them:
    /// "Name=Value", the value as text for text and simple types, else as JSON.
    /// </summary>
    public static Timeline Create(TimelineRegistry registry, string timelineType, IEnumerable<string> properties)
    {
        var timeline = registry.Create(timelineType, "PluginHost");
        foreach (var assignment in properties)
        {
            // Splits at the first '=', so "Query=a=b" gives name Query and text a=b; an assignment
            // with no '=' makes the range throw ArgumentOutOfRangeException.
            var (name, text) = (assignment[..assignment.IndexOf('=')], assignment[(assignment.IndexOf('=') + 1)..]);
            var property = timeline.GetType().GetProperty(name) ?? throw new ArgumentException($"{timeline.GetType().Name} has no property {name}");
            var converter = TypeDescriptor.GetConverter(property.PropertyType);
            // Types whose converter reads strings (numbers, bools, enums, dates, text) take the
            // raw text; anything else, such as a list, must be given as JSON like ["a","b"].
            property.SetValue(timeline, converter.CanConvertFrom(typeof(string))
                ? converter.ConvertFromInvariantString(text)
                : JsonSerializer.Deserialize(text, property.PropertyType));
        }
        return timeline;
    }

    /// <summary>
    /// DayNumber counts days from the start of year 1, which is day 0, so the fetcher receives
    /// plain day counts for both ends.
    /// </summary>
    public static IEnumerable<Activity> Fetch(TimelineRegistry registry, Timeline timeline, DateOnly from, DateOnly to) =>
        registry.ActivityFetchers[timeline.TimelineType.Name]
            .Enumerate(timeline, from.DayNumber, to.DayNumber, null, DefaultNodeBehavior.Include);

    /// <summary>Every callback of the day-view loader, until each timeline has been answered.</summary>
    public static List<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)> LoadDayView(
        TimelineRegistry registry, IReadOnlyCollection<Timeline> timelines, DateTime from, DateTime to)
    {
        var answers = new List<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        var answered = new HashSet<Timeline>();
        using var done = new ManualResetEventSlim();
        // The loader of the first timeline's type serves all the given timelines, and First throws
        // on an empty collection; each timeline is passed mapped to its Timestamp.
        registry.DayViewLoaders[timelines.First().TimelineType.Name].BeginLoad(
            timelines.ToDictionary(t => t, t => (object)t.Timestamp), from, to,
            (results, error) =>
            {
                // The callback may run on another thread and more than once, each time for some of
                // the timelines. The lock keeps the list and the set consistent. The event is set
                // once the answered keys cover every timeline; e.g. answers for {A} then {B, C}
                // end a load of three.
                lock (answers)
                {
                    answers.Add((results, error));
                    answered.UnionWith(results.Keys);
                    if (answered.Count == timelines.Count)
                        done.Set();
                }
            });
        // Gives up after two minutes rather than waiting forever for a timeline that is never
        // answered.
        if (!done.Wait(TimeSpan.FromMinutes(2)))
            throw new TimeoutException("The day view loader did not answer for every timeline");
        // Copied under the lock so that callbacks arriving after the wait cannot change the list
        // the caller reads.
        lock (answers)
            return answers.ToList();
    }

    /// <summary>
    /// Null parts are dropped before joining with two spaces. Category, tags, the inactive mark and
    /// details appear only when set, and details only when they differ from the display name. The
    /// group label always appears, empty when there is no group.
    /// </summary>
    public static string Describe(Activity activity) => string.Join("  ", new[]
    {
        $"{activity.StartTime:yyyy-MM-dd HH:mm zzz} - {activity.EndTime:yyyy-MM-dd HH:mm zzz}",
        activity.DisplayName,
        $"group: {activity.Group?.DisplayName}",
        activity.Category == null ? null : $"category: {activity.Category.DisplayName}",
        string.IsNullOrEmpty(activity.Tags) ? null : $"tags: {activity.Tags}",
        activity.IsActive ? null : "inactive",
        string.IsNullOrEmpty(activity.DetailsDescription) || activity.DetailsDescription == activity.DisplayName ? null : $"details: {activity.DetailsDescription}",
        $"source: {activity.SourceId}"
    }.Where(part => part != null));
}
