// Stand-in of the time-tracking client's SDK (the host program that loads the plug-ins): the
// wizard and view types that the add-timeline pages use, called members only.
using System.ComponentModel;
using System.Windows.Input;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    /// <summary>What an add- or edit-timeline wizard works on, and what it added or changed.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>One page of a wizard, bound to its view.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public string SystemName { get; set; }
        public object WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set
            {
                _showCancelButton = value;
                OnPropertyChanged(nameof(ShowCancelButton));
            }
        }

        public abstract bool IsLastPage { get; }

        public abstract WizardModel<TState> GetNextPage();

        public abstract Task<bool> CanMoveToNextPage();

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
    }

    public static class ViewHelper
    {
        /// <summary>The client shows a message box over the window; this stand-in logs it.</summary>
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public class DelegateCommand(Action execute) : ICommand
    {
        private bool _canExecute = true;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => _canExecute;

        void ICommand.Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The client's translations; this stand-in has no tables and answers with the key.</summary>
    public class Translation : Common.ITranslator
    {
        public static Translation Current { get; } = new();

        public string this[string key] => GetTranslation(key);

        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class StringExtensions
    {
        public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);
    }
}
