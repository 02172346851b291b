/*
 * Fetches calendar events for a time range and turns them into ManicTime activities, with one
 * group per calendar. GetEvents blocks on the service's task. For each returned calendar it builds
 * a group through the supplied factory, then maps that calendar's events to activities linked to
 * the group. Timed events are clipped to the requested range. All-day events are kept only when
 * they span the whole range, and then fill it as inactive activities.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarImporter
	{
		readonly GoogleCalendarService googleCalendarService;
		readonly GlobalAppSettings globalAppSettings;

		public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
		{
			this.googleCalendarService = googleCalendarService;
			this.globalAppSettings = globalAppSettings;
		}

		public Activity[] GetEvents(
			string timelineKey,
			Func<Finkit.ManicTime.Plugins.Groups.Group> createGroup,
			Func<Activity> createActivity,
			string[] calendarIds,
			DateTime from,
			DateTime to)
		{
			return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
					 .SelectMany(calendarGroup =>
					 {
						 // The day start shift comes from a fresh settings snapshot for each
						 // calendar; the range bounds are turned into shifted start dates, and the
						 // all-day dates are compared against those.
						 DayStartShift shift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

						 // create group for each calendar
						 var group = createGroup();
						 group.Color = calendarGroup.Color;
						 group.SourceId = calendarGroup.Id;
						 group.DisplayName = calendarGroup.Title;
						 group.DisplayKey = group.DisplayName;

						 // keep timed events, and all-day events only when they cover the whole range
						 return calendarGroup.CalendarEvents
								 .Where(c => !c.IsAllDay
									 || (DateTimeHelper.FromUnshiftedDateTime(c.StartTime) <= 
											from.AsStartDate((TimeSpan)shift)
									 && DateTimeHelper.FromUnshiftedDateTime(c.EndTime) >= 
											to.AsStartDate((TimeSpan)shift)))
								 .Select(calendarEvent =>
								 {
									 Activity activity = createActivity();
									 activity.SourceId = calendarEvent.Id;
									 // The location is appended in parentheses only when it is
									 // non-empty, so "Standup" with location "Room 2" shows as
									 // "Standup (Room 2)".
									 activity.DisplayName = calendarEvent.Summary + (!string.IsNullOrEmpty(calendarEvent.Location) ? $" ({calendarEvent.Location})" : "");
									 activity.AdditionalData = calendarEvent.Description;
									 activity.Group = group;

									 if (calendarEvent.IsAllDay)
									 {
										 activity.StartTime = from;
										 activity.EndTime = to;
										 activity.IsActive = false;
									 }
									 else
									 {
										 // The event is clipped to the range: an event from 09:00
										 // to 11:00, fetched for a range from 10:00 to 12:00,
										 // becomes 10:00 to 11:00.
										 activity.StartTime = (from > calendarEvent.StartTime ? from : calendarEvent.StartTime);
										 activity.EndTime = (to < calendarEvent.EndTime ? to : calendarEvent.EndTime);
									 }
									 return activity;
								 });
					 })
					 .ToArray();
		}
	}
}
