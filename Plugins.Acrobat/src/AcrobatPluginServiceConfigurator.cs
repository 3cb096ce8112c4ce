/*
 * Registers AcrobatRetreiver as the singleton IDocumentRetreiver, so one instance, with its cached
 * window title and result, is reused on each resolution.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Acrobat
{
  public class AcrobatPluginServiceConfigurator : IServiceConfigurator
  {
    public void ConfigureServices(IServiceCollection services)
    {
      services.AddSingleton<IDocumentRetreiver, AcrobatRetreiver>();
    }
  }
}
