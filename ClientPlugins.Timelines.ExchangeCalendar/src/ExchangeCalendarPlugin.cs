/*
 * Plugin entry point that registers the Exchange calendar timeline type and its source type with
 * the host when it is constructed. The constructor wires the injected fetcher, day view loader and
 * add-timeline view model factory to the shared type key. It also registers factories that create
 * the timeline and its activities. Nothing is kept in fields once the constructor returns.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [PluginAttribute]
    public class ExchangeCalendarPlugin
    {
        private const string PluginNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher
            )
        {
            // The name is passed as a lambda, so the translation is read each time the name is
            // needed rather than once here. Allowing multiple instances lets more than one
            // timeline of this type exist.
            var timelineType =
                new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(PluginNameKey))
                    .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each new timeline gets the type and two fixed strings, and its default display name
            // comes from the timeline type.
            timelineTypeRegistry
                .RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
                    new ExchangeCalendarTimeline(
                        timelineType,
                        "ExchangeCalendar",
                        "ExchangeCalendar",
                        timeline => timeline.TimelineType.GetDefaultDisplayName())
                );
            // Entities of this timeline type are created as SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            // All registrations use the same type key; the fetcher, loader and add-timeline
            // view model are looked up by it.
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
            // Registered under SourceTypeName, which holds the same string as TimelineTypeName;
            // the name and description are also translated on demand.
            sourceTypeRegistry
                .RegisterSourceType(
                    new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation("SourceType.ExchangeCalendar.Name"), 90)
                        .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                        .WithIcon32Path("32/ExchangeCalendar32.png")
                        .WithGetDescription(() => translator.GetTranslation("SourceType.ExchangeCalendar.Description")));
        }
    }
}
