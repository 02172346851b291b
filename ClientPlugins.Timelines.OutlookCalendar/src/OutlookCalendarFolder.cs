/*
 * Holds an Outlook calendar folder's name and identifier, both optional.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarFolder
{
    public string? Name { get; set; }
    public string? Id { get; set; }
}
