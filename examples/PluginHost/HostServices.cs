using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

namespace PluginHost;

/// <summary>The services that the client itself offers every plug-in's container.</summary>
public static class HostServices
{
    public static IServiceCollection Create(string dataDir)
    {
        var services = new ServiceCollection();
        services.AddSingleton(new GlobalAppSettings(dataDir));
        return services;
    }
}
