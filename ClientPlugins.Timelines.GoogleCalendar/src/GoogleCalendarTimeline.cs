namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline
    {
        public int GroupColor
        {
            get
            {
                // A missing value reads as the type default.
                return base.GetPropertyValueOrDefault<int>(StringLookup.GetString(25119));
            }
            set
            {
                base.Properties[StringLookup.GetString(25119)] = value;
            }
        }
        public string[] CalendarsToShow
        {
            get
            {
                // An absent entry gives the default for string[] rather than an empty array.
                return base.GetPropertyValueOrDefault<string[]>(StringLookup.GetString(24811));
            }
            set
            {
                base.Properties[StringLookup.GetString(24811)] = value;
            }
        }
        /// <summary>
        /// Keys the sign-in token stored for this timeline in the plug-in's data store.
        /// </summary>
        public string TimelineKey
        {
            get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
            set => Properties[nameof(TimelineKey)] = value;
        }
        public const string TypeName = GoogleCalendarPlugin.TimelineTypeName;
        public GoogleCalendarTimeline(Finkit.ManicTime.Plugins.Timelines.TimelineType timelineType, string typeName, string genericTypeName, System.Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
