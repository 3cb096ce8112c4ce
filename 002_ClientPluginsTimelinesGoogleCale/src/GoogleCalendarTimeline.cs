namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Oblatix.ManicTime.Plugins.Timelines.Timeline
    {
        public int GroupColor
        {
            get
            {
                // The getter and setter take their key from different StringLookup ids, so this
                // pair only round-trips if both ids yield the same key; a missing value reads as
                // the type default.
                return base.GetPropertyValueOrDefault<int>(StringLookup.GetString(25119));
            }
            set
            {
                base.Properties[StringLookup.GetString(25390)] = value;
            }
        }
        public string[] CalendarsToShow
        {
            get
            {
                // Reads with a separate id from the setter below; an absent entry gives the
                // default for string[] rather than an empty array.
                return base.GetPropertyValueOrDefault<string[]>(StringLookup.GetString(24811));
            }
            set
            {
                base.Properties[StringLookup.GetString(24649)] = value;
            }
        }
        public GoogleCalendarTimeline(Oblatix.ManicTime.Plugins.Timelines.TimelineType timelineType, string typeName, string genericTypeName, System.Func<Oblatix.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
