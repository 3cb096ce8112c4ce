/*
 * Reads a user's Google calendars and events with read-only OAuth access. Each public call first
 * goes through GetCalendarServiceAsync, which authorizes for the given timeline key and builds a
 * CalendarService that is disposed once that single request finishes. Calendar colors are fetched
 * on the first event request, cached in CalendarColors and passed along to every later event
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System.Threading;
using System.Threading.Tasks;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
	#region Fields

	/// <summary>
	/// Holds OAuth tokens under keyPath, used as a full folder path, with one entry per timeline
	/// key.
	/// </summary>
	private readonly FileDataStore _dataStore;
	private readonly string _googleClientSecret;
	private readonly string _googleClientId;
	private IDictionary<string, ColorDefinition>? _calendarColors;
	#endregion

	public IDictionary<string, ColorDefinition>? CalendarColors
	{
		get => this._calendarColors;
		set => this._calendarColors = value;
	}

	public GoogleCalendarService(string keyPath)
	{
		_googleClientSecret = StringLookup.GetString(25287);
		_googleClientId = StringLookup.GetString(25104);

		_dataStore = new FileDataStore(keyPath, true);
	}

	/// <summary>
	/// The timeline key is the user id for AuthorizeAsync, so each timeline keeps its own stored
	/// token; if none is stored, the user is asked to sign in. An ArgumentException is replaced by
	/// a plain Exception with a looked-up message, and the original exception is not kept.
	/// </summary>
	public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
	{
		try
		{
			var secrets = new ClientSecrets
			{
				ClientId = _googleClientId,
				ClientSecret = _googleClientSecret
			};

			var scopes = new[] { CalendarService.Scope.CalendarReadonly };
			return await GoogleWebAuthorizationBroker.AuthorizeAsync(
				secrets,
				scopes,
				timelineKey,
				cancellationToken,
				_dataStore).ConfigureAwait(false);
		}
		catch (ArgumentException)
		{
			throw new Exception(StringLookup.GetString(25184));
		}
	}

	/// <summary>
	/// Gets calendar events within specified range from specified set of calendars
	/// </summary>
	/// <param name="calendarIds">Array of calendar IDs</param>
	/// <param name="timelineKey">Timeline key parameter required by OAuth2 credentials</param>
	/// <param name="from">Start of date range</param>
	/// <param name="to">End of date range</param>
	/// <returns>List of events per calendarId</returns>
	public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
	{
		// Colors are loaded only while the cache is null, which opens a separate service just for
		// that request.
		if (this.CalendarColors == null)
			await this.LoadCalendarColors(timelineKey);

		// The using declaration disposes the service after the awaited fetch has completed.
		using var calendarService = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

		return await GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, this.CalendarColors).ConfigureAwait(false);
	}

	public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
	{
		using var service = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
		var list = await GoogleApiService.GetCalendarListAsync(service);

		// Every calendar starts unchecked, and its background color string becomes a WPF brush.
		return list.Items.Select(this.ToGoogleCalendarListItem).ToArray();
	}

	private GoogleCalendarListItem ToGoogleCalendarListItem(CalendarListEntry entry)
	{
		return new GoogleCalendarListItem
		{
			IsChecked = false,
			Summary = entry.Summary,
			Id = entry.Id,
			Description = entry.Description,
			BackgroundColor = new SolidColorBrush(ToColor(ColorHelper.ToArgb(entry.BackgroundColor)))
		};
	}

	private async Task LoadCalendarColors(string timelineKey)
	{
		using var service = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
		this.CalendarColors = await GoogleApiService.GetColorsAsync(service);
	}

	/// <summary>
	/// Unpacks a 32-bit ARGB value, so 0xFF3366CC gives A=255, R=0x33, G=0x66, B=0xCC.
	/// </summary>
	private Color ToColor(int argb)
	{
		var color = System.Drawing.Color.FromArgb(argb);
		return Color.FromArgb(color.A, color.R, color.G, color.B);
	}

	private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
	{
		// Uses CancellationToken.None, so callers of this helper cannot cancel authorization.
		var credential = await this.GetCredentialsAsync(timelineKey, CancellationToken.None);

		return new CalendarService(new BaseClientService.Initializer
		{
			HttpClientInitializer = credential,
			ApplicationName = StringLookup.GetString(25223)
		});
	}
}
