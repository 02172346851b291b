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
        public const string HelpAddGoogleTimeline = "help/add-google-calendar-timeline";
        public const string HelpAddExchangeTimeline = "help/add-exchange-calendar-timeline";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    /// <summary>A command bound to a button: runs the action while it can execute.</summary>
    public class DelegateCommand : System.Windows.Input.ICommand
    {
        private readonly Action _execute;
        private bool _canExecute = true;

        public DelegateCommand(Action execute) => _execute = execute;

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool System.Windows.Input.ICommand.CanExecute(object? parameter) => CanExecute;

        public void Execute(object? parameter = null)
        {
            if (CanExecute)
                _execute();
        }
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

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public static class ViewHelper
    {
        /// <summary>The client shows the error in a dialog over the window; here it is logged.</summary>
        public static void ShowError(object? windowHost, Exception? error)
        {
            if (error != null)
                Shared.Logging.ApplicationLog.WriteError(error);
        }
    }

    /// <summary>One page of a wizard, bound to its view.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public string? Name { get; set; }

        public string? HelpTopic { get; set; }

        public TState State { get; set; } = default!;

        /// <summary>The window that shows the wizard.</summary>
        public object? WindowHost { get; set; }

        public bool IsRefreshing { get; set; }

        public bool ShowCancelButton { get; set; }

        /// <summary>Raised when the page asks the wizard to close, with the button that closed it.</summary>
        public event Action<MessageButtons>? CloseRequested;

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons button) => CloseRequested?.Invoke(button);

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        public abstract bool IsLastPage { get; }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
