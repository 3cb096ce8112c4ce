/*
 * Holds an access token, its UTC expiry, the account email and a serialized token cache with its
 * format label. Values come from the constructor, from a Microsoft.Identity.Client sign-in result,
 * or from a saved timeline's options.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;



namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class Office365Credentials
	{
		public Office365Credentials( DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache )
		{
			ValidUntilUtc = validUntilUtc;

			AccessToken = accessToken;

			Email = email;

			SerializedTokenCache = serializedTokenCache;
		}



		/// <summary>
		/// Leaves every property at its default (null or DateTimeOffset.MinValue) until a Set
		/// method fills it.
		/// </summary>
		public Office365Credentials()
		{
		}



		public void SetGlobalCredentials( AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat )
		{
			// Normalised to UTC, so an expiry of 10:00 +02:00 is stored as 08:00 +00:00.
			ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();

			AccessToken = authResult.AccessToken;

			Email = authResult.Account.Username;

			SerializedTokenCache = serializedTokenCache;

			SerializedTokenCacheFormat = serializedTokenCacheFormat;
		}



		public void SetGlobalCredentialsFromTimelineOptions( ExchangeCalendarTimeline timeline )
		{
			try
			{
				ValidUntilUtc = DateTimeOffset.Parse( timeline.ValidUntilUtc );
			}
			catch ( Exception ex ) when ( ex is FormatException or ArgumentNullException )
			{
				// A missing or unparsable expiry becomes the earliest possible value, which lies
				// before any real time.
				ValidUntilUtc = DateTimeOffset.MinValue;
			}

			AccessToken = timeline.AccessToken;

			// Each stored element is cast to a byte to rebuild the cache array.
			SerializedTokenCache = timeline.SerializedTokenCache.Select( a => ( byte )a ).ToArray();

			SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
		}



		internal DateTimeOffset ValidUntilUtc { get; private set; }

		internal string AccessToken { get; private set; }

		internal string Email { get; private set; }

		internal byte[] SerializedTokenCache { get; private set; }

		internal string SerializedTokenCacheFormat { get; private set; }
	}
}
