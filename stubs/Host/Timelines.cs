// Stand-in of the time-tracking client's SDK (the host program that loads the plug-ins): the
// timeline part that the calendar plug-ins call, called members only, doing plainly what they
// rely on. TimelineRegistry is the client's side of the registries and factories.
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(string pluginSpec, string name, Func<string> getName)
    {
        public string PluginSpec => pluginSpec;
        public string Name => name;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getName();
    }

    /// <summary>A timeline: its type and a bag of named properties that the client stores.</summary>
    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
        }

        public TimelineType TimelineType { get; }
        public Dictionary<string, object> Properties { get; } = new();
        public string DisplayName { get; set; }
        public string SourceAddress { get; set; }
        public string SourceTypeName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public T GetPropertyValueOrDefault<T>(string key) =>
            Properties.TryGetValue(key, out var value) && value is T typed ? typed : default;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity);
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string systemName);
    }

    public interface ITimelineEntityFactory
    {
        /// <summary>An activity of the type the timeline's plug-in registered, or a new group.</summary>
        T Create<T>(Timeline timeline);
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public Timeline Timeline { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public string Tags { get; set; }
        public Group Group { get; set; }
        public Group Category { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public Timeline Timeline { get; set; }
        /// <summary>Given by the client when it makes the group.</summary>
        public int GroupId { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public class SourceType(string name, Func<string> getName, int order)
    {
        public string Name => name;
        public int Order => order;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; } = () => string.Empty;

        public string GetDisplayName() => getName();

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterActivityFetcher(string timelineTypeName, Client.Plugins.IActivityFetcher fetcher);
        void RegisterDayViewLoader(string timelineTypeName, Client.Views.DayView.IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory<T>(string timelineTypeName, Func<T> createViewModel);
        void RegisterSourceType(SourceType sourceType);
    }

    /// <summary>What the plug-ins registered, and the factories that make their timelines and entities.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly Dictionary<string, Func<object>> _entityFactories = new();
        private int _lastGroupId;

        public List<TimelineType> TimelineTypes { get; } = new();
        public List<SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Client.Plugins.IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, Client.Views.DayView.IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) =>
            _timelineFactories[timelineTypeName] = createTimeline;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) =>
            _entityFactories[timelineTypeName] = () => createEntity();

        public void RegisterActivityFetcher(string timelineTypeName, Client.Plugins.IActivityFetcher fetcher) =>
            ActivityFetchers[timelineTypeName] = fetcher;

        public void RegisterDayViewLoader(string timelineTypeName, Client.Views.DayView.IDayViewLoader loader) =>
            DayViewLoaders[timelineTypeName] = loader;

        public void RegisterAddTimelineViewModelFactory<T>(string timelineTypeName, Func<T> createViewModel) =>
            AddTimelineViewModelFactories[timelineTypeName] = () => createViewModel();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

        public Timeline Create(string timelineTypeName, string systemName)
        {
            var timeline = _timelineFactories[timelineTypeName]();
            timeline.SourceTypeName = timelineTypeName;
            return timeline;
        }

        public T Create<T>(Timeline timeline)
        {
            if (typeof(T) == typeof(Group))
                return (T)(object)new Group { Timeline = timeline, GroupId = Interlocked.Increment(ref _lastGroupId) };
            var entity = (T)_entityFactories[timeline.TimelineType.Name]();
            if (entity is Activity activity)
                activity.Timeline = timeline;
            return entity;
        }
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <summary>startDate and endDate are day numbers (DateOnly.DayNumber), both included.</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities => activities;
        public Folder[] Folders => folders;
        public object Timestamp => timestamp;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Shared.Time;

    public static class DayStartShiftAppSettingsExtensions
    {
        public const string DayStartShiftKey = "DayStartShift";

        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            new(snapshot.Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero);

        /// <summary>The day that a moment belongs to when days start at the shift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>A time moved back by the shift, so the start of a shifted day becomes midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int date, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(int date, TimeSpan dayStartShift) => AsStartDateTime(date + 1, dayStartShift);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked at random, the same one for the same seed text.</summary>
        public static int GetRandomColor(string seed)
        {
            var random = new Random(seed.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return Shared.Helpers.ColorHelper.RgbValuesToColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        }
    }

    public static class DateTimeHelper
    {
        /// <summary>The calendar day of a time given without the day-start shift, such as an all-day event's start.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ => work());
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => unchecked((int)0xFF000000) | red << 16 | green << 8 | blue;

        /// <summary>"#rrggbb" as an opaque ARGB value.</summary>
        public static int ToArgb(string htmlColor) =>
            unchecked((int)0xFF000000) | Convert.ToInt32(htmlColor.TrimStart('#'), 16);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : description;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>How far after midnight the user's day starts.</summary>
    public readonly struct DayStartShift(TimeSpan shift)
    {
        public DayStartShift(int dayNumber, TimeSpan shift, TimeSpan nextShift) : this(shift)
        {
        }

        public TimeSpan Shift => shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.Shift;
    }

    public enum DateKind
    {
        /// <summary>The midnight that starts the day.</summary>
        Start
    }

    public static class DayNumberExtensions
    {
        /// <summary>The date of a day number (DateOnly.DayNumber).</summary>
        public static DateTime GetDate(this int dayNumber, DateKind kind) =>
            DateOnly.FromDayNumber(dayNumber).ToDateTime(TimeOnly.MinValue);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>A client service that the calendar plug-ins are handed and do not use.</summary>
    public class IPE
    {
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Stores a changed timeline; the client gives it a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        public List<Timeline> Saved { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (Saved)
            {
                timeline.Timestamp++;
                Saved.Add(timeline);
            }
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }
}
