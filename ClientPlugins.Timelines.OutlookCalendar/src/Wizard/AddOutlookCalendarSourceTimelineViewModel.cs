/*
 * Wizard page for creating or editing an Outlook calendar timeline. OnViewLoaded asks the importer
 * for every calendar folder and wraps each one in a checkable item. When a timeline is being
 * edited, it restores that timeline's checked folders, title, interval and category setting. When
 * the user tries to go on, CanMoveToNextPage runs TestConnection on the UI thread. TestConnection
 * builds the timeline from the checked folders and imports today's events as a trial run. Only if
 * that succeeds is the timeline added to or updated in the shared wizard State. OnViewLoaded must
 * run first, since it fills OutlookCalendars.
 */
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Interval in whole seconds, kept as text for the input box and parsed only in
        /// TestConnection.
        /// </summary>
        private string updateInterval;
        private string title;
        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;
        /// <summary>
        /// Holds the exception caught by TestConnection so the view can show it.
        /// </summary>
        private Exception error;
        private bool useCategories;
        public string UpdateInterval
        {
            get { return updateInterval; }
            set
            {
                if (updateInterval == value) return;
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }
        public string Title
        {
            get { return title; }
            set
            {
                if (title == value) return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get { return outlookCalendars; }
            set
            {
                if (outlookCalendars == value) return;
                outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }
        public bool ConnectionStatusVisible
        {
            get { return connectionStatusVisible; }
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }
        public Exception Error
        {
            get { return error; }
            set
            {
                if (error == value) return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }
        /// <summary>
        /// Has no change notification of its own; OnViewLoaded raises it after filling the list.
        /// Null or one folder gives false, two or more give true.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null ? OutlookCalendars.Count > 1 : false;
        public bool UseCategories
        {
            get { return useCategories; }
            set
            {
                if (useCategories == value) return;
                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }
        public AddOutlookCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
            Name = Translation.Current["Outlook Calendar Timeline"];
            Title = Translation.Current["Outlook Calendar Timeline"];
            // 300 seconds, i.e. five minutes.
            UpdateInterval = "300";
            HelpTopic = Finkit.ManicTime.Common.WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var calendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
            OutlookCalendars = calendarFolders.Select(item => new OutlookCalendarModelItem()
            {
                OutlookCalendarFolder = item
            }).ToList();

            // A sole folder is pre-checked. When editing, the loop below can only add checks, so
            // this one stays even if the stored timeline does not list that folder.
            if (OutlookCalendars.Count() == 1)
            {
                //auto select on default calendar
                OutlookCalendars[0].IsChecked = true;
            }

            if (State.EditedTimeline != null)
            {
                // Re-checks each folder whose Id appears among the edited timeline's stored
                // calendars.
                OutlookCalendars.Where(IsCalendarChecked).Each(item => item.IsChecked = true);
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["OutlookCalendar"] : State.EditedTimeline.DisplayName;
                // A stored span of five minutes becomes "300".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }
            OnPropertyChanged(nameof(MultipleCalendars));
        }
        public override Task<bool> CanMoveToNextPage()
        {
            // The body is sent back to the UI thread with Dispatcher.Invoke because it reads and
            // writes bound properties.
            return Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Text that is empty or not an Int32, such as "abc" or an overflowing
                    // "99999999999", becomes "300", so int.Parse in TestConnection cannot fail on
                    // it.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    {
                        UpdateInterval = "300"; //defaultni
                    }

                    if (TestConnection()) return true;

                    // Reached when no folder is checked or the trial import threw.
                    ConnectionStatusVisible = true;
                    return false;
                });
            });
        }
        /// <summary>
        /// Keeps the colour stored for this folder Id when editing, otherwise uses dark grey (64,
        /// 64, 64). SingleOrDefault throws if two stored entries share the Id; TestConnection
        /// catches that as an error.
        /// </summary>
        private int GetCalendarColor(string id)
        {
            if (State.EditedTimeline != null)
            {
                var outlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == id);
                if (outlookCalendar != null)
                {
                    return outlookCalendar.Color;
                }
            }

            return ColorHelper.RgbValuesToColor(64, 64, 64);
        }
        /// <summary>
        /// Called only when State.EditedTimeline is not null.
        /// </summary>
        private bool IsCalendarChecked(OutlookCalendarModelItem item)
        {
            return ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(a => a.OutlookCalendarId == item.OutlookCalendarFolder.Id);
        }
        private bool TestConnection()
        {
            try
            {
                var outlookCalendars = OutlookCalendars
                    .Where(a => a.IsChecked)
                    .Select(item => new OutlookCalendar()
                    {
                        Name = item.OutlookCalendarFolder.Name,
                        OutlookCalendarId = item.OutlookCalendarFolder.Id,
                        Color = GetCalendarColor(item.OutlookCalendarFolder.Id)
                    })
                    .ToList();

                // With nothing checked it returns false without setting Error, so the view shows
                // only the connection status.
                if (outlookCalendars.Count() == 0)
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // Made through the factory that the plug-in registers under its timeline type
                    // name; the source type name is also written to SourceTypeName.
                    timeline = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    // The edited timeline is changed in place, so its fields change even if the
                    // import below then fails.
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["OutlookCalendar"] : Title;
                // UpdateInterval was already normalized, so "600", for example, gives ten minutes.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300 : int.Parse(UpdateInterval));
                timeline.UseCategories = UseCategories;
                timeline.OutlookCalendars = outlookCalendars;
                timeline.SourceAddress = "";
                // Trial import from today's midnight to tomorrow's midnight, with the global
                // day-start shift. Groups and activities are created for this timeline through the
                // entity factory. The return value is not used; success only means the call did
                // not throw.
                OutlookCalendarImporter.GetEvents(
                    outlookCalendars,
                    UseCategories,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    globalAppSettings.GetSnapshot().GetDayStartShift());

                // The timeline reaches the wizard State only after the trial import succeeds.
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
            catch (Exception ex)
            {
                // Any failure while building or importing ends here. The method then returns
                // false, and the caller shows the connection status.
                Error = ex;
            }
            return false;
        }
        /// <summary>
        /// The wizard has no further page, so the one after this one is null.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }
        public override bool IsLastPage => true;
    }
}
