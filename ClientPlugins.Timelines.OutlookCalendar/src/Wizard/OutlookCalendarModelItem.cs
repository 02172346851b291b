/*
 * Pairs an Outlook calendar folder with a checked flag for the wizard's list. It raises
 * PropertyChanged when either value really changes, so bound controls stay in step.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        bool _isChecked;
        OutlookCalendarFolder _OutlookCalendarFolder;

        public bool IsChecked
        {
            get { return this._isChecked; }
            set
            {
                // Returning on an equal value keeps the event from firing when nothing changed.
                if (this._isChecked == value) return;
                this._isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => _OutlookCalendarFolder;
            set
            {
                // For a class, == compares references unless OutlookCalendarFolder overloads it.
                if (this._OutlookCalendarFolder == value) return;
                this._OutlookCalendarFolder = value;
                this.OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty delegate lets OnPropertyChanged invoke the event with no null
        /// check, even when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
