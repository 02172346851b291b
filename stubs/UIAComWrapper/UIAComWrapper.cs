// Stand-in for the UIAComWrapper package (UI Automation), which is not served: elements are read
// from the host stand-in's in-memory desktop. Only the members the Brave plug-in calls.
using Finkit.ManicTime.Common.Win32;

namespace UIAComWrapper
{
    public sealed class ControlType
    {
        public static readonly ControlType Pane = new("Pane");
        public static readonly ControlType Group = new("Group");
        public static readonly ControlType Edit = new("Edit");
        public static readonly ControlType Button = new("Button");

        private ControlType(string programmaticName) => ProgrammaticName = programmaticName;

        public string ProgrammaticName { get; }

        internal static ControlType? LookupByName(string name)
            => new[] { Pane, Group, Edit, Button }.FirstOrDefault(t => string.Equals(t.ProgrammaticName, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class AutomationPattern
    {
        internal AutomationPattern(Func<DesktopElement, object?> create) => Create = create;

        internal Func<DesktopElement, object?> Create { get; }
    }

    public class AutomationElement
    {
        private readonly DesktopElement _element;

        internal AutomationElement(DesktopElement element, AutomationElement? parent)
        {
            _element = element;
            Parent = parent;
        }

        internal AutomationElement? Parent { get; }

        internal DesktopElement Element => _element;

        public AutomationElementInformation Current => new(_element);

        /// <summary>The window's element, or null for a handle that is no window.</summary>
        public static AutomationElement? FromHandle(IntPtr windowHandle)
            => Desktop.Find(windowHandle) is { } window ? new AutomationElement(window.Element, null) : null;

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object? patternObject)
        {
            patternObject = pattern.Create(_element);
            return patternObject != null;
        }
    }

    public readonly struct AutomationElementInformation(DesktopElement element)
    {
        public string Name => element.Name;

        public bool IsEnabled => element.IsEnabled;

        public ControlType? ControlType => UIAComWrapper.ControlType.LookupByName(element.ControlType);
    }

    /// <summary>Walks the element tree: an element's first child, then its next sibling.</summary>
    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new();

        public AutomationElement? GetFirstChild(AutomationElement element)
            => element.Element.Children.Count > 0 ? new AutomationElement(element.Element.Children[0], element) : null;

        public AutomationElement? GetNextSibling(AutomationElement element)
        {
            if (element.Parent == null)
                return null;
            var siblings = element.Parent.Element.Children;
            int index = siblings.IndexOf(element.Element) + 1;
            return index < siblings.Count ? new AutomationElement(siblings[index], element.Parent) : null;
        }
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new(e => e.Value == null ? null : new ValuePattern(e));

        private ValuePattern(DesktopElement element) => Current = new ValuePatternInformation(element);

        public ValuePatternInformation Current { get; }

        public readonly struct ValuePatternInformation(DesktopElement element)
        {
            public string Value => element.Value ?? "";
        }
    }

    public class LegacyIAccessiblePattern
    {
        public static readonly AutomationPattern Pattern = new(e => new LegacyIAccessiblePattern(e));

        private LegacyIAccessiblePattern(DesktopElement element) => Current = new LegacyIAccessiblePatternInformation(element);

        public LegacyIAccessiblePatternInformation Current { get; }

        public readonly struct LegacyIAccessiblePatternInformation(DesktopElement element)
        {
            public string Description => element.Description;

            public string DefaultAction => element.DefaultAction;
        }
    }
}
