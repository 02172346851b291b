// Stand-in for the Windows desktop: windows (handle, title, UI Automation element tree) held in
// memory, filled by the example or a test. WindowsFunctions and the UIAComWrapper stand-in read it.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace Finkit.ManicTime.Common.Win32
{
    public class DesktopElement
    {
        public string ControlType { get; set; } = "Pane";

        public string Name { get; set; } = "";

        public bool IsEnabled { get; set; } = true;

        /// <summary>The value pattern's value; null where the element has no value pattern.</summary>
        public string? Value { get; set; }

        public string Description { get; set; } = "";

        public string DefaultAction { get; set; } = "";

        public List<DesktopElement> Children { get; set; } = new();
    }

    public class DesktopWindow
    {
        public long Handle { get; set; }

        public string Title { get; set; } = "";

        public DesktopElement Element { get; set; } = new();
    }

    public static class Desktop
    {
        private static readonly ConcurrentDictionary<IntPtr, DesktopWindow> Windows = new();

        public static DesktopWindow Add(DesktopWindow window) => Windows[(IntPtr)window.Handle] = window;

        public static DesktopWindow? Find(IntPtr handle) => Windows.GetValueOrDefault(handle);

        /// <summary>Adds the window described in a JSON file.</summary>
        public static DesktopWindow Load(string file)
            => Add(JsonSerializer.Deserialize<DesktopWindow>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
    }

    public static class WindowsFunctions
    {
        public static int GetWindowTextLength(IntPtr windowHandle) => Desktop.Find(windowHandle)?.Title.Length ?? 0;

        /// <summary>Copies at most maxCount - 1 characters of the title; returns how many.</summary>
        public static int GetWindowText(IntPtr windowHandle, StringBuilder text, int maxCount)
        {
            string title = Desktop.Find(windowHandle)?.Title ?? "";
            int count = Math.Max(0, Math.Min(title.Length, maxCount - 1));
            text.Clear().Append(title, 0, count);
            return count;
        }
    }
}
