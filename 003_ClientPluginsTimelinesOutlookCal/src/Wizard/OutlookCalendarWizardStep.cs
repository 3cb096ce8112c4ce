using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using Finkit.ManicTime.Client.Main.Services;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common.Timelines;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Services;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}

public class OutlookCalendarModelItem : INotifyPropertyChanged 
{
    /// <summary>
    /// Fields back the properties so a change event fires only when the value really changes.
    /// </summary>
    private bool _isChecked;
    private OutlookCalendarFolder _outlookCalendarFolder;
        
    public bool IsChecked 
    { 
        get => _isChecked;
        set 
        { 
            // Setting the same value again raises no event, which avoids needless binding updates.
            if (_isChecked != value ) 
            { 
                _isChecked = value; 
                OnPropertyChanged(nameof(IsChecked)); 
            } 
        } 
    }
    public OutlookCalendarFolder OutlookCalendarFolder 
    { 
        get => _outlookCalendarFolder;
        set 
        { 
            // This compares references, so assigning a different but equal folder object still
            // raises the event.
            if (_outlookCalendarFolder != value ) 
            { 
                _outlookCalendarFolder = value; 
                OnPropertyChanged(nameof(OutlookCalendarFolder)); 
            } 
        } 
    }
    protected void OnPropertyChanged(string propertyName)
    {
        this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Starting with an empty delegate means the event is never null, so OnPropertyChanged can
    /// raise it with no listeners attached.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate{};
}
