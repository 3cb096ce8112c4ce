/*
 * Checks the Outlook Calendar plug-in. One test loads a timeline through the shared host's
 * registry and LoadDayView. The rest exercise OutlookGroups directly: how a category string picks
 * a group, how the default group is replaced, and which colour indexes MapOutlookColorToColor
 * rejects.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;

namespace PluginTests;

/// <summary>
/// IClassFixture makes xUnit share one LoadedHost across every test in this class, so each Registry
/// lookup reaches the same host.
/// </summary>
public class OutlookCalendarTests(LoadedHost host) : IClassFixture<LoadedHost>
{
    private const string Type = OutlookCalendarPlugin.TimelineTypeName;
    private TimelineRegistry Registry => host.One<TimelineRegistry>();

    [Fact]
    public void WithoutTheMailClientTheDayViewReportsTheFailureForItsTimeline()
    {
        var timeline = Registry.Create(Type, "test");

        var (results, error) = Assert.Single(PluginHost.Timelines.LoadDayView(Registry, [timeline], new DateTime(2026, 12, 14), new DateTime(2026, 12, 15)));

        Assert.NotNull(error);
        Assert.Null(results[timeline]);
    }

    private static Group Named(string name) => new() { DisplayName = name };

    [Fact]
    public void GetGroupTakesTheFirstKnownCategoryElseTheDefault()
    {
        var groups = new OutlookGroups { Named("A"), Named("B") };
        // Until a default is set, GetGroup throws a plain Exception even for a known category.
        Assert.Throws<Exception>(() => groups.GetGroup("A"));
        var calendar = Named("Calendar");
        groups.SetDefaultGroup(calendar);

        // In "A; B" the first listed known category wins, while unknown or empty input falls back
        // to the default.
        Assert.Same(groups[0], groups.GetGroup("A; B"));
        Assert.Same(groups[1], groups.GetGroup("B"));
        Assert.Same(calendar, groups.GetGroup("C"));
        Assert.Same(calendar, groups.GetGroup(""));
    }

    [Fact]
    public void SetDefaultGroupReplacesOnlyThePreviousDefault()
    {
        var category = Named("A");
        var first = Named("First");
        var second = Named("Second");
        var groups = new OutlookGroups { category };

        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(second);

        // The second default takes the first one's place in the list, leaving the category
        // untouched.
        Assert.Equal([category, second], groups);
        Assert.Same(second, groups.DefaultGroup);
    }

    /// <summary>
    /// -1 and 26 sit one step outside the accepted range of 0 to 25.
    /// </summary>
    [Theory]
    [InlineData(-1)]
    [InlineData(26)]
    public void ACategoryColourOutsideZeroToTwentyFiveIsRejected(int index)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(index));
    }
}
