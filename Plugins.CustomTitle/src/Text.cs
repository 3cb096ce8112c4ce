namespace Plugins.CustomTitle;

internal static class Text
{
    /// <summary>Settings key of the recent-file (jump list) lookup: true turns it on.</summary>
    public const string NameOptionId = "Plugins.CustomTitle.RecentFileLookup";
}
