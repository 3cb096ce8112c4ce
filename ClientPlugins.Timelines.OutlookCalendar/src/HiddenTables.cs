// Stands in for the plug-in's hidden string and number tables, which this repository does not
// hold: no value is decoded or restored here; each lookup answers from its id alone.
namespace ClientPlugins.Timelines.OutlookCalendar;

internal static class ResourceStrings
{
    public static string GetString(int id) => $"ResourceStrings.{id}";
}

internal static class IntConstants
{
    public static int GetInt(int id) => id;
}
