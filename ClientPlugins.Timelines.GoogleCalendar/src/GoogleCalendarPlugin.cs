/*
 * Registers the Google Calendar timeline and source type with the host when the plugin is
 * constructed. A single string serves as both the source type name and the timeline type name. It
 * keys every registration: the timeline type, which allows multiple instances, its timeline and
 * activity factories, the activity fetcher, the day-view loader and the add-timeline view model
 * factory. Display names and descriptions are passed as lambdas, so translation happens only when
 * they are requested.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    /// <summary>
    /// This resource key is translated to name the timeline type and is also passed to each created
    /// timeline.
    /// </summary>
    private const string TimelineTypeNameResource = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        var timelineType =
            new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(TimelineTypeNameResource))
                .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // The factory captures this timelineType, so every created timeline shares the registered
        // instance.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => CreateTimeline(timelineType));
        // Activities on this timeline are SingleGroupActivity objects produced by CreateActivity.
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, CreateActivity);

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry
            .RegisterSourceType(
                new SourceType(SourceTypeName, () => translator.GetTranslation("SourceType.GoogleCalendar.Name"), 91)
                    .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                    .WithIcon32Path("32/GoogleCalendar32.png")
                    .WithGetDescription(() => translator.GetTranslation("SourceType.GoogleCalendar.Description")));
    }

    /// <summary>
    /// A timeline's default display name comes from its timeline type.
    /// </summary>
    private static string GetDefaultDisplayName(Timeline timeline) => timeline.TimelineType.GetDefaultDisplayName();

    private static SingleGroupActivity CreateActivity() => new();

    private static GoogleCalendarTimeline CreateTimeline(TimelineType timelineType) => new GoogleCalendarTimeline(
        timelineType,
        TimelineTypeName,
        TimelineTypeNameResource,
        GetDefaultDisplayName);
}
