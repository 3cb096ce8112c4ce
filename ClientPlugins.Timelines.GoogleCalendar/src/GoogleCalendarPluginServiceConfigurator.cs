/*
 * Registers the plugin's calendar service, importer, day-view loader and activity fetcher as
 * singletons. The assembly attribute exposes this configurator to the host as its
 * IServiceConfigurator.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

[assembly: Finkit.ManicTime.Shared.Plugins.Metadata.PluginMetadata(typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPluginServiceConfigurator), typeof(ManicTime.IServiceConfigurator))]

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : ManicTime.IServiceConfigurator
{
    private readonly PluginContext _pluginContext = pluginContext;

    public void ConfigureServices(IServiceCollection services)
    {
        // The service is built once from the plugin's content directory. The container supplies
        // this same instance to the importer's constructor.
        services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
    }
}
