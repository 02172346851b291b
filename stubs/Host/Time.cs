// Stand-ins for the host's time helpers: day numbers, the day-start shift and the clock. A day
// number counts days from 0001-01-01; a shifted day starts at midnight plus the shift.
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>How long after midnight the user's day starts.</summary>
    public readonly record struct DayStartShift(TimeSpan Shift)
    {
        public static implicit operator TimeSpan(DayStartShift shift) => shift.Shift;
    }

    public static class WindowsDayStartShiftHelper
    {
        public const string DayStartShiftKey = "DayStartShift";

        /// <summary>The setting's shift (a TimeSpan, or text such as "04:00"); none when unset.</summary>
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot)
            => new(snapshot.Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero);

        /// <summary>The start of the shifted day with this day number.</summary>
        public static DateTime AsStartDateTime(this int day, TimeSpan shift)
            => DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + shift;

        /// <summary>The date of the shifted day that holds <paramref name="time"/>.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan shift) => (time - shift).Date;

        /// <summary>The calendar time that a shifted day's time stands for: the start of a shifted day gives its midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan shift) => time - shift;
    }

    public static class DateTimeHelper
    {
        /// <summary>The calendar date of a time that no day-start shift applies to.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class TimeHelper
    {
        /// <summary>The day number of a time, with the time of day as its fraction.</summary>
        public static double AsDayId(this DateTime time) => DateOnly.FromDateTime(time).DayNumber + time.TimeOfDay.TotalDays;

        /// <summary>The day number of the day that holds <paramref name="dayId"/>.</summary>
        public static double ToStartTime(double dayId) => Math.Floor(dayId);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        /// <summary>Runs the action on the thread pool; an exception it throws is logged.</summary>
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logging.ApplicationLog.WriteError(ex);
            }
        });
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class ColorHelper
    {
        /// <summary>A colour as one RGB number, 0xRRGGBB.</summary>
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the key, the same for the same key in every run.</summary>
        public static int GetRandomColor(string key)
        {
            uint hash = 2166136261;
            foreach (char c in key)
                hash = (hash ^ c) * 16777619;
            return (int)(hash & 0xFFFFFF);
        }
    }
}
