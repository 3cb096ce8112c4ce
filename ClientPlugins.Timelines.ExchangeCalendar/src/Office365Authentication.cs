/*
 * Obtains Microsoft Graph tokens through MSAL and hands each result, with the serialized token
 * cache, to the shared Office365Credentials. RefreshTokenSilentlyAsync loads the stored cache into
 * _cacheBytes, feeds it to a fresh client through the before-access callback, and tries a silent
 * acquire for the first cached account. It falls back to interactive sign-in when asked or when
 * MSAL demands user interaction. The after-access callback captures the cache whenever it changes,
 * so _cacheBytes holds the latest state when SetGlobalCredentials runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    private readonly Office365Credentials _globalCredentials;
    /// <summary>
    /// Shared by both callbacks and SetGlobalCredentials; loaded from the credentials at the start
    /// of each refresh and replaced whenever a cache access changes state.
    /// </summary>
    private byte[] _cacheBytes;

    private const string UserSettingMsalV3 = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync()
    {
        var app = PublicClientApplicationBuilder
            .Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();

        // Only the after-access callback is registered here, so this client starts from an empty
        // cache and its writes replace _cacheBytes.
        app.UserTokenCache.SetAfterAccess(ApplicationTokenCacheSetAfterAccess);

        var authenticationResult = await app
            .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync()
            .ConfigureAwait(true);

        _globalCredentials.SetGlobalCredentials(authenticationResult, _cacheBytes, UserSettingMsalV3);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
    {
        _cacheBytes = _globalCredentials.SerializedTokenCache;
        try
        {
            if (shouldAuthenticate)
            {
                await AuthenticateAsync().ConfigureAwait(false);
                return;
            }

            var app = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Must be registered before GetAccountsAsync so the stored cache is loaded and its
            // accounts can be found.
            app.UserTokenCache.SetBeforeAccess(ApplicationTokenCacheSetBeforeAccess);

            var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

            app.UserTokenCache.SetAfterAccess(ApplicationTokenCacheSetAfterAccess);

            var authenticationResult = await app
                .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                .ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(authenticationResult, _cacheBytes, UserSettingMsalV3);
        }
        catch (Exception ex)
        {
            // Interaction is required, for example when no account was cached so FirstOrDefault
            // gave null, so sign in interactively; any other failure is only logged.
            if (ex is MsalUiRequiredException)
            {
                await AuthenticateAsync().ConfigureAwait(false);
            }
            else
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }

    private void ApplicationTokenCacheSetBeforeAccess(TokenCacheNotificationArgs args)
    {
        if (_cacheBytes != null)
        {
            try
            {
                // Tries the MSAL v3 format first, then the ADAL v3 format, logging each failure;
                // if both fail the cache stays empty.
                args.TokenCache.DeserializeMsalV3(_cacheBytes);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                try
                {
                    args.TokenCache.DeserializeAdalV3(_cacheBytes);
                }
                catch (Exception ex2)
                {
                    ApplicationLog.WriteError(ex2);
                }
            }
        }
    }

    private void ApplicationTokenCacheSetAfterAccess(TokenCacheNotificationArgs a)
    {
        // Serializes only when the operation changed the cache, so a read-only access keeps the
        // previous bytes.
        if (a.HasStateChanged)
        {
            _cacheBytes = a.TokenCache.SerializeMsalV3();
        }
    }
}
