/*
 * Drives a one-page wizard step for an Exchange calendar timeline, holding the bound title, update
 * interval and connection status, and testing the Office 365 connection. When the view loads with
 * an existing timeline, OnViewLoaded copies its name, interval and stored token into this model
 * and the shared credentials, then runs Test. Test refreshes the token and fetches one day of
 * calendar items, setting IsAuthSuccess on success or Error on failure. Moving on runs VerifyModel
 * off the UI thread; it returns to the dispatcher to normalize the interval and call SaveTimeline,
 * and a failed save shows the status and blocks the step.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Authentication _office365Authentication;
        private readonly Office365Credentials _office365Credentials;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly IPE _iIpe;
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Set by OnViewLoaded just before its Test call; Test passes the negation to
        /// RefreshTokenSilentlyAsync.
        /// </summary>
        private bool _isFirstRun;
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;

        public DelegateCommand TestConnectionCommand { get; set; }

        public string UpdateInterval 
        { 
            get
            {
                return _updateInterval;
            }
            set
            {
                // Skips the notification when the value is unchanged; the other setters in this
                // class follow the same pattern.
                if (_updateInterval == value)
                {
                    return;
                }

                _updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                {
                    return;
                }

                _title = value;
                OnPropertyChanged(nameof (Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value)
                {
                    return;
                }

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => _isAuthSuccess;
            set
            {
                if (_isAuthSuccess == value)
                {
                    return;
                }

                _isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => _error;
            set
            {
                // Exceptions are compared by reference, so a new instance with the same message
                // still raises a notification.
                if (_error == value)
                {
                    return;
                }

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        private async void Test()
        {
            try
            {
                // Clears the previous error and hides the status before trying, so a stale failure
                // is not shown during a retry.
                Error = null;
                ConnectionStatusVisible = false;

                // Passes false whenever _isFirstRun is true, as for the test started from
                // OnViewLoaded.
                await _office365Authentication.RefreshTokenSilentlyAsync(!_isFirstRun).ConfigureAwait(false);
                // Requests items from today's date to today's date only as a probe; the items are
                // discarded, and an exception here or in the refresh goes to the catch.
                await _office365CalendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);

                IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                // Exposes the exception for binding, shows the status and clears success, then
                // logs the error.
                Error = e;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(e);
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings
        )
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _office365Credentials = credentials;
            _office365Authentication = authentication;
            _office365CalendarService = office365CalenderService;
            _iIpe = iIpe;
            _globalAppSettings = globalAppSettings;

            Name = Translation.Current["ClientControls.AddExchangeCalendarSourceTimelineViewModel.Name"];
            Title = Translation.Current["ClientControls.AddExchangeCalendarSourceTimelineViewModel.Name"];
            UpdateInterval = "1";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;

            // CanExecute is set to true once, so the test command starts enabled.
            TestConnectionCommand = new DelegateCommand(Test) {CanExecute = true};
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Only an existing timeline is loaded and tested; a new one keeps the constructor
            // defaults, with IsAuthSuccess false.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["ClientControls.AddExchangeCalendarSourceTimelineViewModel.Name"]
                    : State.EditedTimeline.DisplayName;

                var editedTimeline = (ExchangeCalendarTimeline) State.EditedTimeline;
                // Shown in seconds: a 60-second interval becomes "60", while 90.5 seconds becomes
                // "90.5" and is later reset to "1" by VerifyModelOnMainThread.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                // Only a timeline with a stored token overwrites the shared credentials before the
                // test runs.
                if (editedTimeline.AccessToken != null)
                {
                    _office365Credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
                }

                _isFirstRun = true;
                Test();
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Runs verification on a thread-pool task, and the returned task completes with the
            // dispatcher's result.
            return Task.Run(VerifyModel);
        }

        private int GetCurrentColor()
        {
            // An existing timeline keeps its own color; a new one falls back to the color built
            // from RGB 255, 136, 0.
            return State.EditedTimeline != null
                ? ((ExchangeCalendarTimeline) State.EditedTimeline).Color
                : ColorHelper.RgbValuesToColor(255, 136, 0);
        }

        /// <summary>
        /// Returning null together with IsLastPage being true makes this the wizard's only page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
        private bool VerifyModel()
        {
            // Invoke blocks the pool thread until the UI thread finishes the check, so the bound
            // properties are read and set on the UI thread.
            return Application.Current.Dispatcher.Invoke(VerifyModelOnMainThread);
        }

        private bool VerifyModelOnMainThread()
        {
            // An empty or non-integer interval, such as "abc" or "1.5", is replaced with "1"
            // before saving.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = "1";
            }

            // A false result from SaveTimeline shows the status and returns false, which keeps the
            // wizard on this page.
            if (!SaveTimeline())
            {
                ConnectionStatusVisible = true;
                
                return false;
            }

            return true;
        }
    }
}
