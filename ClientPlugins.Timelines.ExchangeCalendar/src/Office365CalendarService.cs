/*
 * Fetches calendar items and the calendar time zone, first making sure the shared credentials
 * object holds a token valid for at least two more minutes. Both fetch methods call
 * PrepareActualAuthorization, then pass the access token from that credentials object to the data
 * access API. When a renewal happens and a timeline is given, the renewed credentials are copied
 * onto that timeline and saved.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class Office365CalendarService
	{
		private readonly Office365Authentication _authentication;
		private readonly Office365Credentials _globCredentials;
		private readonly TimelinesMessageClient _timelinesMessageClient;
		private readonly DataAccessApi _dataAccessApi;

		public Office365CalendarService(Office365Credentials globCredentials,
			Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
		{
			_globCredentials = globCredentials;
			_authentication = authentication;
			_timelinesMessageClient = timelinesMessageClient;
			_dataAccessApi = dataAccessApi;
		}

		public async Task<CalendarItem[]> GetCalendarItems(DateTime @from, DateTime to, ExchangeCalendarTimeline timeline = null)
		{
			await PrepareActualAuthorization(timeline).ConfigureAwait(false);

			return await _dataAccessApi.GetCalendarItems(_globCredentials.AccessToken, from, to).ConfigureAwait(false);
		}

		public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
		{
			await PrepareActualAuthorization(timeline).ConfigureAwait(false);

			return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
		}

		/// <summary>
		/// The organizer's name, or null when the item has none.
		/// </summary>
		public string GetEventOrganizer(CalendarItem calendarItem)
		{
			return calendarItem.Organizer?.EmailAddress?.Name;
		}

		private async Task PrepareActualAuthorization(ExchangeCalendarTimeline timeline)
		{
			// The two-minute margin renews tokens that would lapse mid-request: with ValidUntilUtc
			// at 10:01 and now at 10:00, 10:02 is later, so renewal runs.
			if (DateTimeOffset.Now + TimeSpan.FromMinutes(2) > _globCredentials.ValidUntilUtc)
			{
				// Without a serialized token cache there is nothing to refresh from, so full
				// authentication runs instead of a silent refresh.
				if (_globCredentials.SerializedTokenCache == null)
				{
					await _authentication.AuthenticateAsync().ConfigureAwait(false);
				}
				else
				{
					await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
				}

				// With a null timeline the renewed credentials are not persisted anywhere.
				if (timeline != null)
				{
					UpdateSavedCredentials(timeline);
				}
			}
		}
		
		private void UpdateSavedCredentials(ExchangeCalendarTimeline timeline)
		{
			timeline.AccessToken = _globCredentials.AccessToken;
			timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
			// Each cache element is stored as an int, one per element.
			timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(x => (int)x).ToArray();
			timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

			// Blocks on the save, then copies back the returned Timestamp so the in-memory
			// timeline matches the saved one.
			var saveTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
			timeline.Timestamp = saveTimeline.Timestamp;
		}
		
	}
}
