/*
 * Holds the application identity, redirect target and Graph permission scopes that
 * Office365Authentication passes to both MSAL clients it builds.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    public const string ReplyUri = "http://localhost";

    public static string[] GraphScopes =
    {
            "user.read", "offline_access", "Mail.ReadBasic", "Calendars.Read"
        };
}
