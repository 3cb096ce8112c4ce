namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>
/// Translation keys of the wizard's texts, and the names of the view model's properties that the
/// view binds, raised in property changes.
/// </summary>
internal static class LocKeys
{
    public const string LookingForaTimeline = "ClientPlugins.GoogleCalendar.Wizard.LookingForaTimeline";
    public const string YouGoogleTimeline = "ClientPlugins.GoogleCalendar.Wizard.YourGoogleTimeline";
    public const string UntitledTimeline = "ClientPlugins.GoogleCalendar.Wizard.UntitledTimeline";

    public const string PageTitle = nameof(AddGoogleCalendarTimelineViewModel.Title);
    public const string ConnectionStatusVisible = nameof(AddGoogleCalendarTimelineViewModel.ConnectionStatusVisible);
    public const string ConnectionSuccessful = nameof(AddGoogleCalendarTimelineViewModel.ConnectionSuccessful);
    public const string Error = nameof(AddGoogleCalendarTimelineViewModel.Error);
    public const string CalendarList = nameof(AddGoogleCalendarTimelineViewModel.CalendarList);
    public const string CalendarListVisible = nameof(AddGoogleCalendarTimelineViewModel.CalendarListVisible);
}
