/*
 * Describes a calendar timeline whose settings all live in the base Timeline's Properties
 * dictionary, with each property reading through GetPropertyValueOrDefault and writing under its
 * own name as key. Besides a color and the calendar id, it carries token data: an access token, a
 * serialized token cache with a format string beside it, and a validity time kept as a string.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get => GetPropertyValueOrDefault<int>(nameof(Color));
            set => Properties[nameof(Color)] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
            set => Properties[nameof(AccessToken)] = value;
        }

        /// <summary>
        /// Stored as int[], unlike the byte[] cache Office365Authentication handles, so moving data
        /// between the two needs an element-wise conversion.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
            set => Properties[nameof(SerializedTokenCache)] = value;
        }
        /// <summary>
        /// Held as a string, so callers must format and parse the time themselves.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
            set => Properties[nameof(ValidUntilUtc)] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
            set => Properties[nameof(SerializedTokenCacheFormat)] = value;
        }


        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
            set => Properties[nameof(ExchangeCalendarId)] = value;
        }

        /// <summary>
        /// Passes every argument unchanged to Timeline; no fields are set here because all state
        /// sits in Properties.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
