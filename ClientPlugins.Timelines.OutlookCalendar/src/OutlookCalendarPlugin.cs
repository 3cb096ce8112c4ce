/*
 * Registers a calendar timeline type with the host and defines the settings that such a timeline
 * stores. The plugin constructor registers the timeline type, a factory for new timelines, the
 * entity type, the activity fetcher, the day view loader, the add-timeline page factory and the
 * source type shown to users. All of these are keyed on the same type string. The service
 * configurator must run first, because it registers the loader and fetcher as singletons that the
 * constructor then receives. The timeline keeps its settings in its Properties dictionary, and
 * each getter writes a default back on the first read.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    private const string NameKey = "ManicTime.Plugin.OutlookCalendar.Name";

    /// <summary>
    /// Both strings are the same, so the source type and every timeline registration below resolve
    /// to one key.
    /// </summary>
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        OutlookCalendarDayViewLoader loader,
        System.Func<OutlookCalendarWizardStep> createOutlookCalendarWizardStep,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // The display name is read through the translator each time it is requested, and more than
        // one timeline of this type may exist at once.
        var timelineType =
            new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameKey))
                .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Every timeline the factory creates shares the single timelineType above and takes its
        // default display name from that type.
        timelineTypeRegistry
            .RegisterTimelineFactory(TimelineTypeName, () =>
                new OutlookCalendarTimeline(
                    timelineType,
                    "OutlookCalendar",
                    "OutlookCalendar",
                    timeline => timeline.TimelineType.GetDefaultDisplayName())
            );
        // Entities on timelines of this type are created as SingleGroupActivity.
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        // The registry gets a delegate, so it can create a page when one is needed rather than
        // holding a single page.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createOutlookCalendarWizardStep);
        sourceTypeRegistry
            .RegisterSourceType(
                new SourceType(SourceTypeName, () => translator.GetTranslation("SourceType.OutlookCalendar.Name"), 92)
                    .WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
                    .WithIcon32Path("32/OutlookCalendar32.png")
                    .WithGetDescription(() => translator.GetTranslation("SourceType.OutlookCalendar.Description")));
    }
}

/// <summary>
/// The loader and fetcher are singletons, so the same instance that the plugin registers is the one
/// the container hands out.
/// </summary>
public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
    }
}

/// <summary>
/// One selected calendar folder as stored on a timeline; OutlookCalendarId holds the folder's Id,
/// and that match is how folders are ticked again on edit.
/// </summary>
public class OutlookCalendar
{
    public string Name { get; set; }
    public int Color { get; set; }
    public string OutlookCalendarId { get; set; }
}

public class OutlookCalendarTimeline : Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            // When the property is missing, a new empty list is stored in Properties before it is
            // returned.
            var item = GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars));
            if (item == null)
            {
                item = OutlookCalendars = new();
            }

            return item;
        }
        set => Properties[nameof(OutlookCalendars)] = value;
    }

    public bool UseCategories
    {
        get
        {
            // Reading as bool? tells a missing value apart from false; a missing value is saved as
            // true, so categories are on by default.
            var item = GetPropertyValueOrDefault<bool?>(nameof(UseCategories));
            if (item == null)
            {
                UseCategories = true;
                return true;
            }

            return item.Value;
        }
        set => Properties[nameof(UseCategories)] = value;
    }

    public OutlookCalendarTimeline(
        TimelineType timelineType, 
        string typeName, 
        string genericTypeName, 
        System.Func<Timeline, string> getDefaultDisplayName) : base(
        timelineType, 
        typeName, 
        genericTypeName, 
        getDefaultDisplayName)
    {
    } 
}
