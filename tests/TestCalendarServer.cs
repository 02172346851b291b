using Google.Apis.Calendar.v3;

namespace Tests;

/// <summary>stubs/CalendarServer on a free port, over the test's calendar data, with the calendar plug-ins pointed at it.</summary>
public static class TestCalendarServer
{
    public const string Data = """
        {
          "colors": { "1": { "background": "#ac725e" }, "9": { "background": "#7bd148" } },
          "calendars": [
            { "id": "work", "summary": "Work", "colorId": "1", "backgroundColor": "#ac725e", "events": [
              { "id": "w1", "summary": "Standup", "location": "Room 1", "start": { "dateTime": "2026-12-07T09:00:00" }, "end": { "dateTime": "2026-12-07T09:15:00" } },
              { "id": "w2", "summary": "Planning", "start": { "dateTime": "2026-12-07T13:00:00" }, "end": { "dateTime": "2026-12-07T15:00:00" } },
              { "id": "w3", "summary": "Late release", "start": { "dateTime": "2026-12-08T22:00:00" }, "end": { "dateTime": "2026-12-09T02:00:00" } },
              { "id": "w4", "summary": "Review", "start": { "dateTime": "2026-12-08T10:00:00" }, "end": { "dateTime": "2026-12-08T11:00:00" } },
              { "id": "w5", "summary": "Next week", "start": { "dateTime": "2026-12-14T10:00:00" }, "end": { "dateTime": "2026-12-14T11:00:00" } } ] },
            { "id": "holidays", "summary": "Holidays", "colorId": "9", "backgroundColor": "#7bd148", "events": [
              { "id": "h1", "summary": "Day off", "start": { "date": "2026-12-08" }, "end": { "date": "2026-12-09" } } ] },
            { "id": "private", "summary": "Private", "colorId": "1", "backgroundColor": "#ac725e", "events": [
              { "id": "p1", "summary": "Dentist", "start": { "dateTime": "2026-12-07T08:00:00" }, "end": { "dateTime": "2026-12-07T08:30:00" } } ] }
          ],
          "office365": [
            { "id": "o1", "subject": "Standup", "location": { "displayName": "Room 1" }, "categories": [ "Team", "Daily" ], "isAllDay": false,
              "start": { "dateTime": "2026-12-07T09:00:00" }, "end": { "dateTime": "2026-12-07T09:15:00" } },
            { "id": "o2", "subject": "Call", "location": { "displayName": "" }, "categories": [], "isAllDay": false,
              "start": { "dateTime": "2026-12-07T16:00:00" }, "end": { "dateTime": "2026-12-07T17:30:00" } },
            { "id": "o3", "subject": "Conference", "location": { "displayName": "Berlin" }, "isAllDay": true,
              "start": { "dateTime": "2026-12-08T00:00:00" }, "end": { "dateTime": "2026-12-09T00:00:00" } },
            { "id": "o4", "subject": "Night deploy", "location": { "displayName": "" }, "isAllDay": false,
              "start": { "dateTime": "2026-12-08T23:00:00" }, "end": { "dateTime": "2026-12-09T01:00:00" } },
            { "id": "o5", "subject": "Early", "location": { "displayName": "" }, "isAllDay": false,
              "start": { "dateTime": "2026-12-06T23:00:00" }, "end": { "dateTime": "2026-12-07T01:00:00" } }
          ]
        }
        """;

    private static readonly Lazy<CalendarServer.CalendarServer> Server = new(() =>
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, Data);
        var server = CalendarServer.CalendarServer.StartOnFreePort(file);
        Environment.SetEnvironmentVariable(CalendarService.BaseUriVariable, server.Url + "calendar/v3/");
        return server;
    });

    public static string Url => Server.Value.Url;

    public static string CalendarViewAddress => Url + "api/v2.0/me/calendarview";
}
