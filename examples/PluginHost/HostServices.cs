/*
 * Builds the service collection that the client gives each plug-in's container: app settings under
 * the data directory, the current translator, one shared timeline registry and a messaging client.
 * It also adds an HttpMessageHandler when the Graph data variable is set.
 */
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using GraphStandIn;
using Microsoft.Extensions.DependencyInjection;

namespace PluginHost;

/// <summary>The services that the client itself offers every plug-in's container.</summary>
public static class HostServices
{
    public static IServiceCollection Create(string dataDir)
    {
        // One registry instance is registered under its own type and four interfaces, so all five
        // resolve to the same object.
        var registry = new TimelineRegistry();
        var services = new ServiceCollection();
        services.AddSingleton(new GlobalAppSettings(dataDir));
        services.AddSingleton<ITranslator>(Translation.Current);
        services.AddSingleton(registry);
        services.AddSingleton<ITimelineTypeRegistry>(registry);
        services.AddSingleton<ISourceTypeRegistry>(registry);
        services.AddSingleton<ITimelineFactory>(registry);
        services.AddSingleton<ITimelineEntityFactory>(registry);
        services.AddSingleton(new TimelinesMessageClient());
        services.AddSingleton(new IPE());
        // The Graph stand-in answers the calendar plug-in's requests when a run names its data.
        if (Environment.GetEnvironmentVariable(GraphStandInHandler.DataFileVariable) is { } graphData)
            services.AddSingleton<HttpMessageHandler>(new GraphStandInHandler(graphData));
        // Returned unbuilt, so the caller can add to it before building the container.
        return services;
    }
}
