/*
 * Builds one JumpListRecentFileRetriever and one CustomTitleRetreiver that wraps it, and registers
 * both as singletons.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var recentFileRetriever = new JumpListRecentFileRetriever();
            services.AddSingleton(recentFileRetriever);
            var documentRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, recentFileRetriever);
            services.AddSingleton(documentRetreiver);
            // The same instance is registered under the interface too, so the concrete type and
            // IDocumentRetreiver resolve to one shared object.
            services.AddSingleton<IDocumentRetreiver>(documentRetreiver);
        }
    }
}
