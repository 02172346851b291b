/*
 * Reads appointments from Outlook over late-bound COM and turns them into activities with groups,
 * and lists the calendar folders available to pick from. GetEvents attaches to or starts Outlook
 * and builds one group per Outlook category. For each requested calendar it restricts the items to
 * the time range, filters them again in code and clips timed items to the range; all-day items
 * span the whole range and are marked inactive. Each activity's group comes either from the
 * category list via OutlookGroups, whose default is switched to the current calendar's group
 * before its items are read, or from a per-calendar dictionary keyed by the lowercased subject.
 * GetAllCalendarFolders walks the folder tree recursively to collect calendar folders under
 * path-like names.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

#nullable enable
namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// A list of groups with one designated default group that is also kept as a member of the
    /// list, so lookups by name can return it too.
    /// </summary>
    public class OutlookGroups :
        List<Group>
    {
        public Group DefaultGroup { get; private set; }

        /// <summary>
        /// Removes the previous default before adding the new one, so the list holds one default at
        /// a time and a previous calendar's group cannot be matched by name. On the first call
        /// DefaultGroup is null, Contains finds nothing and nothing is removed.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(DefaultGroup))
                Remove(DefaultGroup);
            DefaultGroup = defaultGroup;
            Add(DefaultGroup);
        }

        /// <summary>
        /// Turns an Outlook category colour index from 0 to 25 into a packed RGB value. Some
        /// indices share a value (11 and 13 both give 128,128,128). Any other index throws
        /// ArgumentOutOfRangeException, and since the category loop in GetEvents catches only
        /// COMException, that error leaves GetEvents.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0: // olCategoryColorNone 
                    return ColorHelper.RgbValuesToColor(255, 255, 255);
                case 1: // olCategoryColorRed    
                    return ColorHelper.RgbValuesToColor(255, 128, 128);
                case 2: // olCategoryColorOrange 
                    return ColorHelper.RgbValuesToColor(255, 128, 0);
                case 3: // olCategoryColorPeach
                    return ColorHelper.RgbValuesToColor(255, 219, 166);
                case 4: // olCategoryColorYellow
                    return ColorHelper.RgbValuesToColor(255, 255, 128);
                case 5: // olCategoryColorGreen  
                    return ColorHelper.RgbValuesToColor(128, 255, 128);
                case 6: // olCategoryColorTeal   
                    return ColorHelper.RgbValuesToColor(0, 128, 192);
                case 7: // olCategoryColorOlive  
                    return ColorHelper.RgbValuesToColor(12, 147, 103);
                case 8: // olCategoryColorBlue   
                    return ColorHelper.RgbValuesToColor(128, 128, 255);
                case 9: // olCategoryColorPurple  
                    return ColorHelper.RgbValuesToColor(255, 128, 255);
                case 10: // olCategoryColorMaroon
                    return ColorHelper.RgbValuesToColor(128, 0, 0);
                case 11: // olCategoryColorSteel 
                    return ColorHelper.RgbValuesToColor(128, 128, 128);
                case 12: // olCategoryColorDarkSteel
                    return ColorHelper.RgbValuesToColor(128, 128, 255);
                case 13: // olCategoryColorGray 
                    return ColorHelper.RgbValuesToColor(128, 128, 128);
                case 14: // olCategoryColorDarkGray 
                    return ColorHelper.RgbValuesToColor(64, 64, 64);
                case 15: // olCategoryColorBlack 
                    return ColorHelper.RgbValuesToColor(0, 0, 0);
                case 16: // olCategoryColorDarkRed 
                    return ColorHelper.RgbValuesToColor(192, 0, 0);
                case 17: // olCategoryColorDarkOrange 
                    return ColorHelper.RgbValuesToColor(255, 128, 64);
                case 18: // olCategoryColorBrass 
                    return ColorHelper.RgbValuesToColor(221, 128, 0);
                case 19: // olCategoryColorYellowGreen 
                    return ColorHelper.RgbValuesToColor(202, 255, 0);
                case 20: // olCategoryColorPine
                    return ColorHelper.RgbValuesToColor(0, 89, 48);
                case 21: // olCategoryColorDarkTeal 
                    return ColorHelper.RgbValuesToColor(0, 64, 255);
                case 22: // olCategoryColorDarkBlue
                    return ColorHelper.RgbValuesToColor(0, 0, 128);
                case 23: // olCategoryColorIndigo
                    return ColorHelper.RgbValuesToColor(65, 89, 169);
                case 24: // olCategoryColorOrchid 
                    return ColorHelper.RgbValuesToColor(128, 0, 255);
                case 25: // olCategoryColorDarkPurple
                    return ColorHelper.RgbValuesToColor(128, 128, 0);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Only the first comma-separated category is used, trimmed and matched by exact,
        /// case-sensitive DisplayName. For example "Work, Travel" looks up "Work" and falls back to
        /// DefaultGroup if no group has that name. Null or empty input also yields DefaultGroup,
        /// and calling this before SetDefaultGroup throws.
        /// </summary>
        public Group GetGroup(string? categories)
        {
            if (DefaultGroup == null)
                throw new Exception("There is no default group");

            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;

            var category = categories!.Split(',', StringSplitOptions.None).First().Trim();
            return this.FirstOrDefault(g => g.DisplayName == category)
                ?? DefaultGroup;
        }
    }

    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// The factory delegates supply fresh Group and Activity objects. Timed items are clipped
        /// to [from, to], and dayStartShift is used only in the all-day check.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            dynamic? outlook = null;
            try
            {
                try
                {
                    try
                    {
                        // First tries to attach to an Outlook instance that is already running.
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        // Only a FileNotFoundException whose message contains this code is logged
                        // and retried once. Any other one is rethrown.
                        if (!ex.Message.Contains("0x80040154"))
                            throw;
                        ApplicationLog.WriteError(ex);
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    // A COMException from either attach attempt, such as when no instance is
                    // running, is logged and a new instance is created from the ProgID instead.
                    ApplicationLog.WriteError(ex);
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // Folders looked up by entry id go through the session, and the default folder
                // comes from the MAPI namespace.
                dynamic session = outlook.Session;
                dynamic ns = outlook.GetNamespace("MAPI");
                var events = new List<Activity>();

                var outlookGroups = new OutlookGroups();
                try
                {
                    // Category groups are built once and shared by all calendars. Each category's
                    // name serves as display name, display key and source id.
                    dynamic categories = ns.Categories;
                    foreach (dynamic category in categories)
                    {
                        var newGroup = getNewGroup();
                        newGroup.Color = OutlookGroups.MapOutlookColorToColor((int)category.Color);
                        newGroup.DisplayName = category.Name.ToString();
                        newGroup.DisplayKey = newGroup.DisplayName;
                        newGroup.SourceId = newGroup.DisplayName;

                        outlookGroups.Add(newGroup);
                    }
                    // If reading categories fails with a COMException, the list stays empty and,
                    // with useCategories on, every item falls back to its calendar's default
                    // group.
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                }


                // The filter keeps items that overlap [from, to]: an item starting before "to" and
                // ending after "from". Dates are formatted with the current culture's short "g"
                // pattern, which drops seconds, so the in-loop check below compares exactly, and
                // drops items that only touch the range.
                string filter = $"[Start] <= \"{to.ToString("g")}\" AND [End] >= \"{from.ToString("g")}\"";

                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A null OutlookCalendarId selects the namespace's default folder for 9.
                    // Otherwise the folder is fetched by its entry id.
                    dynamic folder = outlookCalendar.OutlookCalendarId == null ? ns.GetDefaultFolder(9) : session.GetFolderFromID(outlookCalendar.OutlookCalendarId);
                    dynamic calendar = folder.Items;

                    // Subject groups are per calendar, so the same subject in two calendars gives
                    // two separate group objects.
                    var groups = new Dictionary<string, Group>();
                    var defaultGroup = getNewGroup();
                    defaultGroup.Color = outlookCalendar.Color;
                    defaultGroup.DisplayName = outlookCalendar.Name;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.SourceId = outlookCalendar.OutlookCalendarId;

                    // Occurrences of recurring appointments are expanded only when
                    // IncludeRecurrences is set and the items are sorted by Start, so both happen
                    // before Restrict.
                    calendar.IncludeRecurrences = true;
                    calendar.Sort("[Start]", false);
                    dynamic restrictedItems = calendar.Restrict(filter);
                    dynamic item = restrictedItems.GetFirst();
                    // Must run before the loop, because GetGroup throws when there is no default
                    // group.
                    outlookGroups.SetDefaultGroup(defaultGroup);

                    while (item != null)
                    {
                        DateTime start = item.Start;
                        DateTime end = item.End;
                        bool allDayEvent = item.AllDayEvent;

                        // Timed items must overlap the range strictly and have positive length.
                        // With from 9:00 and to 10:00, an item from 8:00 to 9:00 fails end > from
                        // and is dropped. All-day items are kept only when their start, converted
                        // by FromUnshiftedDateTime, is on or before from's start date under
                        // dayStartShift.
                        if ((!allDayEvent && start < to && end > from && start < end) || (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
                        {
                            string name = item.Subject.ToString();
                            string location = item.Location.ToString();
                            string description = item.Body.ToString();
                            string entryId = item.EntryID.ToString();
                            string category = item.Categories.ToString();

                            var newActivity = getNewActivity();
                            newActivity.SourceId = entryId;
                            // For example, subject "Standup" with location "Room 4" gives "Standup
                            // (Room 4)". An empty location adds nothing.
                            newActivity.DisplayName = name + (string.IsNullOrEmpty(location) ? "" : $" ({location})");

                            if (useCategories)
                            {
                                newActivity.Group = outlookGroups.GetGroup(category);
                            }
                            else
                            {
                                // Keys are lowercased, so "Standup" and "standup" share one group,
                                // which keeps the casing of the subject seen first. Its colour is
                                // derived from the subject by RandomColorGenerator.
                                var key = name;
                                if (!groups.ContainsKey(key.ToLower()))
                                {
                                    var group = getNewGroup();
                                    group.DisplayName = key;
                                    group.DisplayKey = group.DisplayName;
                                    group.Color = RandomColorGenerator.GetRandomColor(key);
                                    group.SourceId = key;
                                    groups.Add(key.ToLower(), group);
                                }
                                newActivity.Group = groups[key.ToLower()];
                            }

                            // With both values set this gives "Location: X", a newline, then the
                            // body. With only a location it gives "Location: X", with only a body
                            // the body, and with neither an empty string.
                            newActivity.AdditionalData = !string.IsNullOrEmpty(location) || !string.IsNullOrEmpty(description)
                                ? (!string.IsNullOrEmpty(location) 
                                      ? !string.IsNullOrEmpty(description) 
                                          ? "Location: " + location + Environment.NewLine + description
                                          : "Location: " + location
                                      : description)
                                : "";

                            // All-day items cover the whole requested range and are flagged
                            // inactive.
                            if (allDayEvent)
                            {
                                newActivity.StartTime = from;
                                newActivity.EndTime = to;
                                newActivity.IsActive = false;
                            }
                            else
                            {
                                // Clipping example: with a range from 9:00 to 17:00, an item from
                                // 8:00 to 10:00 becomes 9:00 to 10:00.
                                newActivity.StartTime = (from > start ? from : start);
                                newActivity.EndTime = (to < end ? to : end);
                            }
                            events.Add(newActivity);
                        }
                        // Each item is released before the next one is fetched, so only one item
                        // proxy is held at a time.
                        Marshal.ReleaseComObject(item);
                        item = restrictedItems.GetNext();
                    }
                    // The per-calendar COM objects are released once their items are read, before
                    // the next calendar is opened.
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(calendar);
                    Marshal.ReleaseComObject(folder);
                }
                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(session);
                return events.ToArray();
            }
            finally
            {
                // The application object is released here, whether the method returns normally or
                // throws.
                if (outlook != null)
                    Marshal.ReleaseComObject(outlook);
            }
        }

        /// <summary>
        /// Always creates the application object from the ProgID. The session's top-level Folders
        /// are the roots passed to the recursive walk, starting at level 0.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            dynamic? outlook = null;
            try
            {
                outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                dynamic ns = outlook.Session;
                var calendars = ns.Folders;

                var calendarFolders = new List<OutlookCalendarFolder>();
                enumerateFolders(calendarFolders, "", calendars);
                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(calendars);
                return calendarFolders;
            }
            finally
            {
                if (outlook != null)
                    Marshal.ReleaseComObject(outlook);
            }
        }

        /// <summary>
        /// A folder whose DefaultItemType is 1 is added under a name joined with " \ ", such as
        /// "Mailbox \ Calendar \ Team". The walk descends into every top-level folder (level 0),
        /// but below that only into folders of type 1. A folder that throws is logged and skipped,
        /// and the finally block still releases it and moves on to the next sibling.
        /// </summary>
        static void enumerateFolders(List<OutlookCalendarFolder> calendarFolders, string path, dynamic calendars, int level = 0)
        {
            dynamic folder = calendars.GetFirst();
            while (folder != null)
            {
                try
                {
                    dynamic folderType = folder.DefaultItemType;
                    string name = folder.Name;
                    dynamic id = folder.EntryID;
                    if ((int)folderType == 1)
                    {
                        calendarFolders.Add(new OutlookCalendarFolder()
                        {
                            Name = string.IsNullOrEmpty(path) ? name : $"{path} \\ {name}",
                            Id = id.ToString()
                        });
                    }
                    dynamic folders = folder.Folders;
                    if ((int)folderType == 1 || level <= 0)
                    {
                        enumerateFolders(calendarFolders, string.IsNullOrEmpty(path) ? name : $"{path} \\ {name}", folders, level + 1);
                    }
                    Marshal.ReleaseComObject(folders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {

                    Marshal.ReleaseComObject(folder);
                    folder = calendars.GetNext();
                }
            }
        }

        /// <summary>
        /// Calls the named member on the object's runtime type through Type.InvokeMember with the
        /// given binding flags and arguments, and returns the result.
        /// </summary>
        private static object? InvokeMember(object anObject, string methodName, System.Reflection.BindingFlags bindFlags, params object?[] args)
            => anObject.GetType().InvokeMember(methodName, bindFlags, null, anObject, args);
    }
}
#nullable restore
