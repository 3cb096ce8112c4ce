/*
 * Checks that loading the host registered everything the client needs for each of the three
 * calendar plug-ins, all under the plug-in's timeline type name. That means the timeline type, the
 * source type, the timeline factory, the activity factory, the activity fetcher, the day-view
 * loader and the add-timeline page. Each InlineData row gives the type name and the classes that
 * plug-in is expected to supply. LoadedHost is a class fixture, so xUnit builds it once and all
 * three rows share it.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;

namespace PluginTests;

public class CalendarRegistrationTests(LoadedHost host) : IClassFixture<LoadedHost>
{
    [Theory]
    [InlineData(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, typeof(ExchangeCalendarTimeline), typeof(ExchangeCalendarActivityFetcher),
        typeof(ExchangeCalendarDayViewLoader), typeof(AddExchangeCalendarSourceTimelineViewModel))]
    [InlineData(GoogleCalendarPlugin.TimelineTypeName, typeof(GoogleCalendarTimeline), typeof(GoogleCalendarActivityFetcher),
        typeof(GoogleCalendarDayViewLoader), typeof(AddGoogleCalendarTimelineViewModel))]
    [InlineData(OutlookCalendarPlugin.TimelineTypeName, typeof(OutlookCalendarTimeline), typeof(OutlookCalendarActivityFetcher),
        typeof(OutlookCalendarDayViewLoader), typeof(OutlookCalendarWizardStep))]
    public void EachCalendarPluginRegistersItsTypes(string type, Type timeline, Type fetcher, Type loader, Type wizard)
    {
        var registry = host.One<TimelineRegistry>();
        Assert.Contains(registry.TimelineTypes, t => t.Name == type);
        Assert.Contains(registry.SourceTypes, s => s.Name == type);
        // Create indexes the factory dictionary by name, so a plug-in that registered no timeline
        // factory fails here with KeyNotFoundException rather than at the type check below.
        var created = registry.Create(type, "test");
        Assert.IsType(timeline, created);
        // The entity factory is looked up by the created timeline's TimelineType.Name, not by the
        // row's type name. So this passes only if the timeline carries a type whose name matches
        // the key its plug-in registered the activity factory under.
        Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(created));
        Assert.IsType(fetcher, registry.ActivityFetchers[type]);
        Assert.IsType(loader, registry.DayViewLoaders[type]);
        // The stored factory is called here, so the check is on the page object it builds, not on
        // the factory itself.
        Assert.IsType(wizard, registry.AddTimelineViewModelFactories[type]());
    }
}
