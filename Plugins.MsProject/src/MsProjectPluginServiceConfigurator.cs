/*
 * Registers MsProjectRetriever as a singleton IDocumentRetreiver, so one instance and its
 * per-window cache serve every lookup.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.MsProject
{
    public class MsProjectPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();
        }
    }
}
