/*
 * Registers the plugin's services with the dependency injection container. The Office 365
 * authentication, credentials and calendar service, the data access API, the loader and the
 * fetcher are each made once and shared, while the add-timeline view model is made anew for every
 * request.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<DataAccessApi>();
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
        }
    }
}
