using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

namespace PluginHost;

/// <summary>The services that the client itself offers every plug-in's container.</summary>
public static class HostServices
{
    public static IServiceCollection Create(string dataDir)
    {
        var registry = new TimelineRegistry();
        var services = new ServiceCollection();
        services.AddSingleton(new GlobalAppSettings(dataDir));
        services.AddSingleton<ITranslator>(Translation.Current);
        services.AddSingleton(registry);
        services.AddSingleton<ITimelineTypeRegistry>(registry);
        services.AddSingleton<ISourceTypeRegistry>(registry);
        services.AddSingleton<ITimelineFactory>(registry);
        services.AddSingleton<ITimelineEntityFactory>(registry);
        return services;
    }
}
