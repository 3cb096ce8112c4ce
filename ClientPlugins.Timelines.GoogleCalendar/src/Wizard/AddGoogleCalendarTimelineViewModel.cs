using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

using Google.Apis.Auth.OAuth2;

using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel :
        WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// A new id is made for each page instance. It keys the credentials obtained by
        /// GetCredentialsAsync and the calendar list fetched for a new timeline. On save it becomes
        /// the new timeline's TimelineKey, which later edits pass to GetCalendarList.
        /// </summary>
        private readonly string userId = Guid.NewGuid().ToString();

        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;

        public AddGoogleCalendarTimelineViewModel(
            ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService
        )
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current[LocKeys.LookingForaTimeline];
            Title = Translation.Current[LocKeys.LookingForaTimeline];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(Authorize);
        }

        #region UI properties

        private DelegateCommand authorizeCommand;
        public DelegateCommand AuthorizeCommand
        {
            get { return authorizeCommand; }
            private set { authorizeCommand = value; }
        }

        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                {
                    return;
                }
                title = value;
                // Change notifications use LocKeys names, so view bindings must use those same
                // keys.
                OnPropertyChanged(LocKeys.PageTitle);
            }
        }

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }
                connectionStatusVisible = value;
                // The view re-reads the signed-in state with it, so both are raised together.
                OnPropertyChanged(LocKeys.ConnectionStatusVisible);
                OnPropertyChanged(LocKeys.ConnectionSuccessful);
            }
        }

        private Exception error;
        public Exception Error
        {
            get { return error; }
            set
            {
                if (error == value)
                {
                    return;
                }
                error = value;
                // Each different exception assigned here opens an error dialog at once. Assigning
                // the same instance again is ignored by the equality check, and clearing it with
                // null before a new sign-in attempt opens none.
                if (error != null)
                    ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged(LocKeys.Error);
            }
        }

        private GoogleCalendarListItem[] calendarList;
        public GoogleCalendarListItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value)
                {
                    return;
                }
                calendarList = value;
                OnPropertyChanged(LocKeys.CalendarList);
            }
        }

        private bool calendarListVisible;
        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }
                calendarListVisible = value;
                OnPropertyChanged(LocKeys.CalendarListVisible);
            }
        }

        /// <summary>
        /// An edited timeline counts as connected without fresh credentials, because it already has
        /// a TimelineKey.
        /// </summary>
        public bool ConnectionSuccessful =>
            (State.EditedTimeline != null || credentials != null) &&
                Error == null;
        #endregion

        private UserCredential? credentials;
        private CancellationTokenSource tokenSource;

        #region Event handlers
        /// <summary>
        /// When editing, the stored calendars are loaded and ticked at once, and sign-in stays
        /// disabled. Only a new timeline can run Authorize.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            bool isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = State.EditedTimeline.DisplayName.IsNotEmpty() ?
                    State.EditedTimeline.DisplayName :
                    Translation.Current[LocKeys.YouGoogleTimeline];
                // A failed list request is shown like one after sign-in, so the handler still
                // sets the command state below.
                try
                {
                    await UpdateCalendarListAsync();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// async void, because this runs as a command handler. Cancellation ends quietly without
        /// setting Error. Any other failure clears credentials and shows the exception. In every
        /// case the calendar list is then requested and the connection status is shown.
        /// </summary>
        private async void Authorize()
        {
            try
            {
                // A failure of an earlier attempt no longer counts once the user tries again.
                Error = null;
                IsRefreshing = true;
                ShowCancelButton = true;
                // A fresh source is made on each attempt, so a previous cancel does not affect a
                // retry.
                tokenSource = new CancellationTokenSource();
                await AuthorizeAsync(tokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                credentials = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                tokenSource = null;
            }

            try
            {
                await UpdateCalendarListAsync();
            }
            catch (Exception ex)
            {
                Error = ex;
            }
            OnPropertyChanged(LocKeys.ConnectionSuccessful);
            ConnectionStatusVisible = true;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Get new credentials for importing Google calendar timelines
        /// </summary>
        private async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
        {
            credentials = await googleCalendarService.GetCredentialsAsync(
                userId,
                cancellationToken);
            return credentials != null;
        }

        private async Task UpdateCalendarListAsync()
        {
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(userId);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);
                if (timeline.CalendarsToShow != null)
                {
                    // Only calendars still returned by the service can be ticked. On save,
                    // CalendarsToShow is rebuilt from CalendarList, so stored ids missing from the
                    // current list are dropped.
                    CalendarList.Each(item =>
                    {
                        if (timeline.CalendarsToShow.Contains(item.Id))
                            item.IsChecked = true;
                    });
                }
            }

            CalendarListVisible = true;
        }

        private bool CreateGoogleCalendarTimeline()
        {
            // The status is hidden while saving. Of the failure exits, only the empty-selection
            // path shows it again.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline is null)
            {
                // if credentials are not present it means that sign in is still
                // not finished and correct calendar list could not be retrieved
                if (credentials is null)
                    return false;

                // This is a new timeline, so it is created by the factory, and its source fields
                // and key are filled once here. Edits keep the values already stored.
                timeline = (GoogleCalendarTimeline)timelineFactory
                    .Create(GoogleCalendarTimeline.TypeName, SystemName);

                timeline.SourceAddress = string.Empty;
                timeline.SourceTypeName = GoogleCalendarTimeline.TypeName;
                // The key ties this timeline to the credentials stored under userId.
                timeline.TimelineKey = userId;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            // A blank Title falls back to a localized default name.
            timeline.DisplayName = Title.IsNotEmpty() ? Title :
                Translation.Current[LocKeys.UntitledTimeline];

            // Update interval definition should be the
            // same for all google timelines and is not something
            // that should be configurable by user
            timeline.UpdateInterval = TimeSpan.FromMinutes(ResourceTables.GetDouble(0));

            // only share calendar IDs that user have selected in calendar selection step; a list
            // that could not be loaded holds none
            var selectedCalendars = (CalendarList ?? []).Where(a => a.IsChecked).ToArray();

            // Selected calendars should be present for clients to properly continue
            // with wizard procedure.
            // In the same vien without any calendars timeline should not be created
            if (!selectedCalendars.Any())
            {
                // Setting Error shows this message to the user. The page then returns false, so
                // the timeline is neither added nor updated.
                Error = new ArgumentException(
                    "For finishing procedure with Google timeline configuration " +
                    "at least one instance of google calendar must be defined " +
                    "on user platform.");

                // Allow page to reload and to allow user to retry procedure.
                ConnectionStatusVisible = true;
                return false;
            }
            // For example, if four calendars are listed and two are ticked, exactly those two ids
            // are stored.
            timeline.CalendarsToShow = selectedCalendars.Select(a => a.Id).ToArray();

            // The same object is either added as new or updated in place, depending on whether the
            // wizard opened with a timeline.
            if (State.EditedTimeline is null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }
        #endregion

        #region Base implementations and overrides
        /// <summary>
        /// got specify next page in a wizard sequence, or, set to null if this is the last page
        /// </summary>
        public override WizardModel<TimelineEditorWizardState>? GetNextPage() => null;

        public override bool IsLastPage => true;

        public override async Task<bool> CanMoveToNextPage()
        {
            // CanMoveToNextPage is awaited off the UI thread, but CreateGoogleCalendarTimeline
            // reads and sets bound properties and State, so the work is invoked back on the
            // dispatcher. A false result keeps the wizard on this page.
            return await Task.Factory.StartNew(
                () => Application.Current.Dispatcher.Invoke(CreateGoogleCalendarTimeline));
        }

        protected override void OnCancel()
        {
            // tokenSource is non-null only while Authorize is awaiting sign-in, because the
            // finally block clears it. Cancel therefore cancels the sign-in and closes the page
            // only in that window.
            if (tokenSource is not null)
            {
                // stop authentification Confirm workflow
                tokenSource.Cancel();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }
        #endregion
    }
}
