
/*
 * Holds one chosen Outlook calendar's settings: its name, an int color and its Outlook identifier,
 * each a plain get/set over a backing field.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        string _name;

        int _color;

        string _OutlookCalendarId;

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public int Color
        {
            get => _color;
            set => _color = value;
        }

        public string OutlookCalendarId
        {
            get => _OutlookCalendarId;
            set => _OutlookCalendarId = value;
        }
    }
}
