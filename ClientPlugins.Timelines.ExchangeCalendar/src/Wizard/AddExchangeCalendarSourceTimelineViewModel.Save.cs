using System;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Saves a new timeline made by the factory, or the edited one, with the signed-in token
        /// and its cache; false while not signed in.
        /// </summary>
        private bool SaveTimeline()
        {
            if (_office365Credentials.AccessToken == null)
            {
                return false;
            }

            ExchangeCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, SystemName);
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
            }
            else
            {
                timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = Title;
            // The interval is typed in seconds; VerifyModelOnMainThread has made it a whole number.
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
            timeline.Color = GetCurrentColor();
            timeline.AccessToken = _office365Credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_office365Credentials.ValidUntilUtc);
            timeline.SerializedTokenCache = _office365Credentials.SerializedTokenCache?.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = _office365Credentials.SerializedTokenCacheFormat;

            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }
    }
}
