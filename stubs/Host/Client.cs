// Stand-ins for the client's translations, help topics and add-timeline wizard pages.
using System.ComponentModel;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>No translation tables here: a key is its own text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddOutlookTimeline = "help/add-outlook-calendar-timeline";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Client.Views
{
    /// <summary>What the timeline editor's wizard works on: the edited timeline, and the timelines it adds or updates.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline? EditedTimeline { get; set; }

        public List<Timeline> AddedTimelines { get; } = new();

        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    /// <summary>One page of a wizard, bound to its view.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string? Name { get; set; }

        public string? HelpTopic { get; set; }

        public TState State { get; set; } = default!;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        public abstract bool IsLastPage { get; }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
