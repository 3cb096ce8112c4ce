// Stands in for the plug-in's hidden string and number tables, which this repository does not
// hold: no value is decoded or restored here; each lookup answers from its id alone.
namespace ClientPlugins.Timelines.GoogleCalendar;

internal static class StringLookup
{
    public static string GetString(int id) => $"StringLookup.{id}";
}

internal static class ResourceTables
{
    public static int GetInt(int id) => id;

    public static double GetDouble(int id) => id;
}
