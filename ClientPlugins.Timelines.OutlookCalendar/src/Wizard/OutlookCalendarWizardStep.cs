/*
 * Drives the page that adds or edits a calendar timeline. When the view loads, it copies the title
 * and category flag from the edited timeline, if there is one, and lists the mail client's folders
 * with that timeline's folders ticked. If listing fails, the exception goes to Error. Finishing
 * the page runs SaveTimeline on the UI dispatcher. SaveTimeline refuses an empty selection, writes
 * the title, the flag and the ticked folders to the edited timeline or to a new one, and then adds
 * or updates it in the wizard state. Setters raise change notifications so the bound view follows.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// The add-timeline page: the mail client's calendar folders to tick, and whether categories make
/// the groups. Saves a new timeline made by the factory, or the edited one, with the ticked folders.
/// </summary>
public class OutlookCalendarWizardStep : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private string _title;
    /// <summary>
    /// Starts empty, so if loading fails, a save reports that no calendar was chosen rather than
    /// failing on null.
    /// </summary>
    private OutlookCalendarModelItem[] _calendars = [];
    /// <summary>
    /// True matches the default a timeline gives when it has no stored setting.
    /// </summary>
    private bool _useCategories = true;
    private Exception _error;

    public OutlookCalendarWizardStep(ITimelineFactory timelineFactory)
    {
        _timelineFactory = timelineFactory;
        Name = Translation.Current["ClientControls.AddOutlookCalendarSourceTimelineViewModel.Name"];
        Title = Name;
    }

    public string Title
    {
        get => _title;
        set
        {
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public OutlookCalendarModelItem[] Calendars
    {
        get => _calendars;
        set
        {
            _calendars = value;
            OnPropertyChanged(nameof(Calendars));
        }
    }

    public bool UseCategories
    {
        get => _useCategories;
        set
        {
            _useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    public Exception Error
    {
        get => _error;
        set
        {
            _error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    /// <summary>
    /// Only one page exists, so finishing here ends the wizard.
    /// </summary>
    public override bool IsLastPage => true;

    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

    /// <summary>
    /// Lists the mail client's calendar folders; an edited timeline's folders come ticked.
    /// </summary>
    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        // EditedTimeline is null when adding, which is why each use below checks for null.
        var timeline = (OutlookCalendarTimeline)State.EditedTimeline;
        if (timeline != null)
        {
            // A blank display name keeps the translated page name as the title.
            Title = string.IsNullOrEmpty(timeline.DisplayName) ? Title : timeline.DisplayName;
            UseCategories = timeline.UseCategories;
        }

        try
        {
            Calendars = OutlookCalendarImporter.GetAllCalendarFolders()
                .Select(folder => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = folder,
                    IsChecked = timeline != null && timeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                })
                .ToArray();
        }
        catch (Exception ex)
        {
            // Calendars keep their earlier value, which is empty on the first load, and the view
            // can show Error.
            Error = ex;
        }
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // Bound properties and State are read on the UI thread.
        return Task.Run(() => Application.Current.Dispatcher.Invoke(SaveTimeline));
    }

    private bool SaveTimeline()
    {
        var ticked = Calendars.Where(item => item.IsChecked).Select(item => item.OutlookCalendarFolder).ToArray();
        if (ticked.Length == 0)
        {
            // Returning false keeps the wizard on this page.
            Error = new ArgumentException("Choose at least one calendar.");
            return false;
        }

        // An edited timeline is changed in place; otherwise the factory builds a new one of this
        // plugin's type.
        var timeline = (OutlookCalendarTimeline)State.EditedTimeline
                       ?? (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, SystemName);
        // A folder kept from the edited timeline keeps its colour.
        var colors = timeline.OutlookCalendars.ToDictionary(c => c.OutlookCalendarId ?? string.Empty, c => c.Color);
        timeline.DisplayName = Title;
        timeline.UseCategories = UseCategories;
        // The list is replaced, so unticked folders drop out. For example, with stored A(red) and
        // B(blue) and ticked B and C, B keeps blue and C gets a colour from RandomColorGenerator
        // for its name.
        timeline.OutlookCalendars = ticked.Select(folder => new OutlookCalendar
        {
            Name = folder.Name,
            OutlookCalendarId = folder.Id,
            Color = colors.TryGetValue(folder.Id, out var color) ? color : RandomColorGenerator.GetRandomColor(folder.Name)
        }).ToList();

        // Only a new timeline is added; an edited one is reported as updated.
        if (State.EditedTimeline == null)
        {
            State.AddTimeline(timeline);
        }
        else
        {
            State.UpdateTimeline(timeline);
        }

        return true;
    }
}

/// <summary>
/// One row in the folder list, raising PropertyChanged only when a value actually changes.
/// </summary>
public class OutlookCalendarModelItem : INotifyPropertyChanged 
{
    private bool _isChecked;
    private OutlookCalendarFolder _outlookCalendarFolder;
        
    public bool IsChecked 
    { 
        get => _isChecked;
        set 
        { 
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
    /// The empty delegate means OnPropertyChanged can invoke the event with no subscribers without
    /// a null check.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate{};
}
