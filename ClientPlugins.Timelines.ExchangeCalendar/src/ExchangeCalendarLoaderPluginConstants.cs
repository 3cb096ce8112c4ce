/*
 * Both names hold the same string, so the source type and the timeline type share one key.
 */
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }
}
