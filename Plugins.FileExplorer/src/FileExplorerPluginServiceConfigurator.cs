/*
 * Registers FileExplorerRetriever as the IDocumentRetreiver implementation when the host calls
 * ConfigureServices.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.FileExplorer;

public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // A singleton means one instance is shared by every consumer for the container's lifetime.
        services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
    }
}
