/*
 * Drives the wizard page that creates or edits an Exchange calendar timeline through Office 365
 * sign-in. When the page loads for an existing timeline, it restores the title, update interval
 * and stored token, then tests the connection at once. TestConnection refreshes the token and runs
 * a calendar query, and it sets IsAuthSuccess or exposes the error. CanMoveToNextPage, run on the
 * UI dispatcher, refuses to finish until authentication has succeeded. It then writes the display
 * name, interval, color and token data into a new or existing timeline and adds or updates it in
 * the wizard state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Authentication authentication;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService calendarService;
    private readonly IPE ipe;
    private readonly GlobalAppSettings appSettings;

    /// <summary>
    /// Stays false for a new timeline and is set true once an edited timeline loads; TestConnection
    /// passes its negation to RefreshTokenSilentlyAsync.
    /// </summary>
    private bool _shouldShowEnterCredentials;
    private DelegateCommand testConnectionCommand;
    private string updateInterval;
    private string title;
    private bool connectionStatusVisible;
    private bool isAuthSuccess;
    private Exception error;

    public DelegateCommand TestConnectionCommand
    {
        get => testConnectionCommand;
        set => testConnectionCommand = value;
    }

    /// <summary>
    /// Seconds held as text for binding; it is parsed, and reset to 60 if invalid, only in
    /// CanMoveToNextPage.
    /// </summary>
    public string UpdateInterval
    {
        get => updateInterval;
        set
        {
            // Each setter below raises a change notification only when the value actually differs.
            if (updateInterval == value)
            {
                return;
            }
            updateInterval = value;
            OnPropertyChanged("UpdateInterval");
        }
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value)
            {
                return;
            }
            title = value;
            OnPropertyChanged("Title");
        }
    }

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
            OnPropertyChanged("ConnectionStatusVisible");
        }
    }

    public bool IsAuthSuccess
    {
        get { return isAuthSuccess; }
        set
        {
            if (isAuthSuccess == value)
            {
                return;
            }
            isAuthSuccess = value;
            OnPropertyChanged("IsAuthSuccess");
        }
    }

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
            OnPropertyChanged("Error");
        }
    }

    public AddExchangeCalendarSourceTimelineViewModel(
        ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365Authentication authentication,
        Office365CalendarService office365CalendarService,
        IPE ipe,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineFactory = timelineFactory;
        this.timelineEntityFactory = timelineEntityFactory;
        this.credentials = credentials;
        this.authentication = authentication;
        calendarService = office365CalendarService;
        this.ipe = ipe;
        appSettings = globalAppSettings;

        Name = Translation.Current["ExchangeCalendar_ExchangeServerTitle"];
        Title = Translation.Current["ExchangeCalendar_ExchangeServerTitle"];
        // Default interval of 60 seconds for a new timeline.
        UpdateInterval = "60";
        HelpTopic = WebTopics.HelpAddExchangeTimeline;

        IsAuthSuccess = false;
        // The command starts TestConnection without awaiting it; CanExecute is always true.
        TestConnectionCommand = new DelegateCommand(() => TestConnection()) { CanExecute = true };
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        // Only edit mode tests the connection automatically; a new timeline waits for the user to
        // run the command.
        if (State.EditedTimeline != null)
        {
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["ExchangeCalendar_DefaultTimelineDisplayName"] : State.EditedTimeline.DisplayName;
            // For example, an interval of five minutes shows as "300".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            ExchangeCalendarTimeline exchangeCalendarTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            // A stored token is copied into the shared credentials only when present, so the
            // refresh in TestConnection can start from it.
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            _shouldShowEnterCredentials = true;
            TestConnection();
        }
    }

    /// <summary>
    /// Errors are caught inside because async void has no caller to observe them. After
    /// ConfigureAwait(false) the remaining property sets may run off the UI thread.
    /// </summary>
    private async void TestConnection()
    {
        Error = null;
        ConnectionStatusVisible = false;

        try
        {
            await authentication.RefreshTokenSilentlyAsync(_shouldShowEnterCredentials == false).ConfigureAwait(false);
            // Today's midnight is both start and end, so the query only proves the token works;
            // its result is discarded.
            await calendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);

            IsAuthSuccess = true;
        }
        catch (Exception e)
        {
            // A failure shows the status area and clears IsAuthSuccess, which blocks
            // CanMoveToNextPage.
            Error = e;
            ConnectionStatusVisible = true;
            IsAuthSuccess = false;
            ApplicationLog.WriteError(e);
        }
    }

    /// <summary>
    /// An edited timeline keeps its saved color; a new one gets the fixed RGB 77, 80, 51.
    /// </summary>
    private int GetColorRgb()
    {
        if (State.EditedTimeline != null)
        {
            return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
        }

        return ColorHelper.RgbValuesToColor(77, 80, 51);
    }

    /// <summary>
    /// There is no following page, so with IsLastPage true CanMoveToNextPage acts as the finish
    /// step.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;

    public override Task<bool> CanMoveToNextPage()
    {
        // Dispatcher.Invoke runs the body synchronously on the UI thread because it reads and sets
        // bound properties; Task.Run only wraps it in a task.
        return Task.Run(() => System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // An empty or non-numeric interval such as "abc" is reset to "60" and 60 seconds; any
            // value that parses as an int, including a negative one, passes as entered.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var timelineUpdateInterval))
            {
                UpdateInterval = "60";
                timelineUpdateInterval = 60;
            }

            // Finishing is refused until a connection test has succeeded, and the status area is
            // shown to explain why.
            if (!IsAuthSuccess)
            {
                ConnectionStatusVisible = true;
                return false;
            }

            ExchangeCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["ExchangeCalendar_DefaultTimelineDisplayName"] : Title;
            timeline.UpdateInterval = TimeSpan.FromSeconds(timelineUpdateInterval);
            timeline.Color = GetColorRgb();
            // The signed-in token, its expiry and the token cache, so the timeline loads without
            // signing in again.
            timeline.AccessToken = credentials.AccessToken;
            timeline.ValidUntilUtc = credentials.ValidUntilUtc.FormatIso8601();
            // The byte cache is stored as an int per byte, each in 0–255; a null cache stays null.
            timeline.SerializedTokenCache = credentials.SerializedTokenCache?.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;

            // A new timeline is added and an edited one is updated, matching the branch that
            // produced it.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }));
    }
}
