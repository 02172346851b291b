/*
 * Fetches calendar events for one timeline and a time window, then turns them into activities.
 * GetEvents picks the data source from what the timeline stores: the legacy Exchange service when
 * a username and password are present, otherwise the Office 365 service when an access token is
 * set. Each source returns its own item type, so there is a matching GetActivities overload for
 * each. Both overloads apply the same rules. They put every activity in one new group, keep only
 * all-day events that start at the shifted day start, and clip timed events to the requested
 * window.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public static class ExchangeCalendarImporter
	{
		/// <summary>
		/// Returns activities for the window from..to. It throws when the timeline has neither a
		/// username and password pair nor an access token.
		/// </summary>
		public static Activity[] GetEvents(
			ExchangeCalendarTimeline timeline,
			Func<Group> getNewGroup,
			Func<Activity> getNewActivity,
			DateTime from,
			DateTime to,
			Office365CalendarService office365CalendarService,
			Func<string, string> decryptPassword,
			TimeSpan dayStartShift)
		{
			// Stored username and password take precedence over an access token, even when both
			// are present.
			if (timeline.Properties.TryGetValue("Username", out var username) &&
				timeline.Properties.TryGetValue("Password", out var password))
			{
				var items = ExchangeCalendarService.GetCalendarItems(
					(string)username,
					decryptPassword((string)password),
					from,
					to);

				return GetActivities(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
			}

			if (timeline.AccessToken != null)
			{
				// Blocks on the asynchronous call with Result, so this method waits until the
				// Office 365 request completes.
				var items = office365CalendarService.GetCalendarItems(
					from,
					to,
					timeline).Result;

				return GetActivities(getNewActivity, getNewGroup, items, from, to, dayStartShift);
			}

			throw new Exception("Cannot retrieve calendar data dues to missing credentials");
		}

		/// <summary>
		/// Builds activities from Office 365 items. All activities created in one call share the
		/// single group made here.
		/// </summary>
		private static Activity[] GetActivities(
			Func<Activity> getNewActivity,
			Func<Group> getNewGroup,
			Office365CalendarItem[] calendarItems,
			DateTime from,
			DateTime to,
			TimeSpan dayStartShift)
		{
			var list = new List<Activity>();

			// A new group is requested on every call, and its fixed source id and display key
			// identify it.
			var group = getNewGroup();

			group.SourceId = "exchange-calendar";
			group.DisplayName = "exchange-calendar";
			group.DisplayKey = group.DisplayName;
			group.Color = ColorHelper.RgbValuesToColor(77, 148, 255);

			for (var i = 0; i < calendarItems.Length; i++)
			{
				var item = calendarItems[i];

				// In ClientTimelines, we shift day start when building activities,
				// so all-day activities are kept only when they start at the shifted day start.
				if (item.isAllDay && from.GetShiftedTime(dayStartShift) != item.start.dateTime)
				{
					continue;
				}

				var activity = getNewActivity();

				activity.SourceId = item.id;
				// Builds the name as subject, then " @ location" when a location is set, then the
				// comma-joined categories in parentheses. For example, "Standup", "Room 1" and
				// [Work, Team] give "Standup @ Room 1 (Work,Team)".
				activity.DisplayName =
					item.subject +
					(string.IsNullOrEmpty(item.location.displayName) ? "" : $" @ {item.location.displayName}") +
					(item.categories != null && item.categories.Count > 0 ? $" ({string.Join(",", item.categories)})" : "");
				activity.Group = group;
				activity.AdditionalData = item.subject;

				// An all-day event covers the whole requested window and is marked inactive rather
				// than keeping its own times.
				if (item.isAllDay)
				{
					activity.StartTime = from;
					activity.EndTime = to;
					activity.IsActive = false;
				}
				else
				{
					// Clamps the event to the window in local time. With a window of 06:00 to
					// 06:00 the next day, a meeting from 05:30 to 07:00 becomes 06:00 to 07:00.
					activity.StartTime = from > item.start.dateTime.ToLocalTime() ? from : item.start.dateTime.ToLocalTime();
					activity.EndTime = to < item.end.dateTime.ToLocalTime() ? to : item.end.dateTime.ToLocalTime();
				}

				list.Add(activity);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Legacy Exchange counterpart of the overload above, with the same group, naming and
		/// clipping rules. It converts Start to local time before the all-day comparison, and it
		/// reads the id, location and categories from the legacy item shape.
		/// </summary>
		private static Activity[] GetActivities(
			Func<Activity> getNewActivity,
			Func<Group> getNewGroup,
			CalendarItemType[] calendarItems,
			DateTime from,
			DateTime to,
			TimeSpan dayStartShift)
		{
			var list = new List<Activity>();

			var group = getNewGroup();

			group.SourceId = "exchange-calendar";
			group.DisplayName = "exchange-calendar";
			group.DisplayKey = group.DisplayName;
			group.Color = ColorHelper.RgbValuesToColor(77, 148, 255);

			for (var i = 0; i < calendarItems.Length; i++)
			{
				var item = calendarItems[i];

				// In ClientTimelines, we shift day start when building activities,
				// so all-day activities are kept only when they start at the shifted day start.
				if (item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
				{
					continue;
				}

				var activity = getNewActivity();

				activity.SourceId = item.ItemId.Id;
				activity.DisplayName =
					item.Subject +
					(string.IsNullOrEmpty(item.Location) ? "" : $" @ {item.Location}") +
					(item.Categories == null || item.Categories.Length == 0 ? "" : $" ({string.Join(",", item.Categories)})");
				activity.Group = group;
				activity.AdditionalData = item.Subject;

				if (item.IsAllDayEvent)
				{
					activity.StartTime = from;
					activity.EndTime = to;
					activity.IsActive = false;
				}
				else
				{
					activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
					activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
				}

				list.Add(activity);
			}

			return list.ToArray();
		}
	}
}
