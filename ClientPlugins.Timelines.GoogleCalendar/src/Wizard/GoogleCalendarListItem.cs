using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// One calendar of the signed-in account in the wizard's list, checked to be shown on the
    /// timeline.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        bool _isChecked;

        public bool IsChecked
        {
            get { return this._isChecked; }
            set
            {
                if (this._isChecked == value) return;
                this._isChecked = value;
                this.OnPropertyChanged("IsChecked");
            }
        }

        public string Id { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public Brush BackgroundColor { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
