/*
 * Holds one calendar's id, title, integer color and its events; the importer turns each instance
 * into one timeline group.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class CalendarGroup
	{
		private string id;
		private string title;
		private int color;
		private CalendarEvent[] calendarEvents;

		public string Id { get => id; set => id = value; }
		public string Title { get => title; set => title = value; }
		public int Color { get => color; set => color = value; }
		public CalendarEvent[] CalendarEvents { get => calendarEvents; set => calendarEvents = value; }
	}
}
