/*
 * View model for the single wizard page that adds or edits a Google Calendar timeline. For a new
 * timeline the user runs AuthorizeCommand, which obtains OAuth credentials stored under a
 * per-instance tag and then loads that account's calendars. For an existing timeline the calendars
 * are loaded on view load using the timeline's own key, and authorization is disabled.
 * CanMoveToNextPage runs its check on the UI dispatcher, requires at least one checked calendar,
 * and then adds or updates the timeline in the wizard state. The credential and the cancellation
 * source are shared between the authorize, validation and cancel paths.
 */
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

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        //used for calendars which are not yet added
        private readonly string newTimelineTag = Guid.NewGuid().ToString();

        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService calendarService;

        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        /// <summary>
        /// Null until authorization succeeds. For a new timeline, a non-null value is what lets
        /// ConnectionSuccessful and CanMoveToNextPageTask pass.
        /// </summary>
        private UserCredential credential;
        /// <summary>
        /// Non-null only while GetCredentials is awaiting, so OnCancel can tell whether an
        /// authorization is in progress.
        /// </summary>
        private CancellationTokenSource cancellationToken;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.calendarService = googleCalendarService;

            Name = Translation.Current["GoogleCalendar.GoogleCalendarTimelineFeedName"];
            Title = Translation.Current["GoogleCalendar.GoogleCalendarTimelineFeedName"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(OnAuthorize);
        }

        public DelegateCommand AuthorizeCommand { get; private set; }


        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful is derived and shown alongside the status, so the view is
                // told to re-read it too.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;

                error = value;
                OnPropertyChanged(nameof(Error));
                // Every change, including clearing the value back to null, is passed to
                // ViewHelper.ShowError.
                ViewHelper.ShowError(WindowHost, error);
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// An existing timeline counts as connected without a fresh credential, and any recorded
        /// error makes this false.
        /// </summary>
        public bool ConnectionSuccessful => (State.EditedTimeline != null || credential != null) && Error == null;


        /// <summary>
        /// The method is async void, so the calendar-list load catches its own exceptions and
        /// routes them into Error.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var isNewTimeline = State.EditedTimeline == null;

            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline?.DisplayName)
                    ? Translation.Current["GoogleCalendar.GoogleCalendarTimelineFeedName"]
                    : State.EditedTimeline?.DisplayName;
                try
                {
                    await RefreshCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Authorization is enabled only for a new timeline; an edited timeline reads its
            // calendars through its stored TimelineKey.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void OnAuthorize()
        {
            Error = null;
            IsRefreshing = true;

            try
            {
                ShowCancelButton = true;
                cancellationToken = new CancellationTokenSource();
                // A cancellation is swallowed silently, and it does not stop the calendar refresh
                // below.
                await GetCredentials(cancellationToken.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                credential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                cancellationToken = null;
            }

            // This runs even after a cancelled or failed authorization; any failure from the
            // service ends up in Error.
            try
            {
                await RefreshCalendarList();
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            // credential has no notifying setter, so the derived flag is raised explicitly before
            // the status becomes visible.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task<bool> GetCredentials(CancellationToken cancel)
        {
            // Credentials are requested under newTimelineTag, the same key the new timeline later
            // receives as its TimelineKey.
            credential = await calendarService.GetCredentialsAsync(newTimelineTag, cancel);
            return credential != null;
        }

        private async Task RefreshCalendarList()
        {
            var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

            // A new timeline looks up calendars by the wizard's tag, and an existing one by its
            // own key.
            CalendarList = editedTimeline == null ? await calendarService.GetCalendarList(newTimelineTag) : await calendarService.GetCalendarList(editedTimeline.TimelineKey);

            // Calendars that were previously selected are pre-checked. For example, with
            // CalendarsToShow {"a"} and a list of a and b, only a is checked, and b keeps whatever
            // state the service returned.
            if (editedTimeline?.CalendarsToShow != null)
            {
                CalendarList.Each(c =>
                {
                    if (editedTimeline.CalendarsToShow.Contains(c.Id)) c.IsChecked = true;
                });
            }

            CalendarListVisible = true;
        }

        private bool CanMoveToNextPageTask()
        {
            // The status is hidden first so that a validation failure below can show it again
            // along with its error.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline editedTimeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline without a credential fails quietly, with no error shown.
                if (credential == null)
                    return false;

                editedTimeline =
                    (GoogleCalendarTimeline)timelineFactory.Create(
                        GoogleCalendarPlugin.TimelineTypeName, string.Empty);

                editedTimeline.SourceTypeName = GoogleCalendarPlugin.TimelineTypeName;
                editedTimeline.SourceAddress = "";
                // Using the tag as the key ties the timeline to the credentials stored during
                // authorization.
                editedTimeline.TimelineKey = newTimelineTag;
            }
            else
            {
                editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            editedTimeline.DisplayName = !string.IsNullOrEmpty(Title)
                ? Title
                : Translation.Current["GoogleCalendar.Authorization.Title"];
            editedTimeline.UpdateInterval = TimeSpan.FromMinutes(10);

            // A calendar list that failed to load counts as no calendar checked.
            var checkedCalendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(c => c.IsChecked).ToArray();

            // At least one calendar must be checked; otherwise an error is raised and the page
            // stays open.
            if (!checkedCalendars.Any())
            {
                Error = new ArgumentException(Translation.Current["GoogleCalendartWizard.CalendarValidation.Error"]);
                ConnectionStatusVisible = true;
                return false;
            }

            editedTimeline.CalendarsToShow = checkedCalendars.Select(c => c.Id).ToArray();

            // A new timeline is added to the wizard state, while an edited one is updated in
            // place.
            if (State.EditedTimeline == null)
                State.AddTimeline(editedTimeline);
            else
                State.UpdateTimeline(editedTimeline);

            return true;
        }

        private bool CanMoveToNextPageOnDispatcher()
        {
            // Invoke blocks the calling worker thread until the check has run on the UI thread,
            // where the bound properties can be changed.
            return Application.Current.Dispatcher.Invoke<bool>(CanMoveToNextPageTask);
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // The dispatcher call is started on a worker task, so the UI thread stays free to
            // execute it instead of blocking on itself.
            return await Task.Factory.StartNew(CanMoveToNextPageOnDispatcher);
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // The wizard has only this one page, so there is never a next page.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Cancel does anything here only while authorization is awaiting; it then cancels the
            // request and asks the host to close with Cancel.
            if (cancellationToken != null)
            {
                cancellationToken.Cancel();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
