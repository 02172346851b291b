/*
 * Converts an event from the Google Calendar API into a plain CalendarEvent holding its id, text
 * fields, start and end times and an all-day flag.
 */
using Google.Apis.Calendar.v3.Data;
using System;
using System.Globalization;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class CalendarEvent
	{
		private string id;
		private DateTime startTime;
		private DateTime endTime;
		private string summary;
		private string description;
		private string location;
		private bool isAllDay;

		public string Id { get => id; set => id = value; }
		public DateTime StartTime { get => startTime; set => startTime = value; }
		public DateTime EndTime { get => endTime; set => endTime = value; }
		public string Summary { get => summary; set => summary = value; }
		public string Description { get => description; set => description = value; }
		public string Location { get => location; set => location = value; }
		public bool IsAllDay { get => isAllDay; set => isAllDay = value; }

		/// <summary>
		/// An event counts as all-day when Start.DateTime is null; its start and end then come from
		/// the date-only strings, parsed exactly as yyyy-MM-dd with the invariant culture, so each
		/// becomes midnight of that day with an unspecified DateTimeKind.
		/// </summary>
		public static CalendarEvent FromGoogleEvent(Event googleEvent)
		{
			return new CalendarEvent
			{
				Id = googleEvent.Id,
				Summary = googleEvent.Summary,
				Description = googleEvent.Description,
				Location = googleEvent.Location,
				IsAllDay = googleEvent.Start.DateTime == null,
				StartTime = googleEvent.Start.DateTime != null ? googleEvent.Start.DateTime.Value : DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture),
				EndTime = googleEvent.End.DateTime != null ? googleEvent.End.DateTime.Value : DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
			};
		}
	}
}
