using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>
/// One step of an <see cref="AutomationPath"/>: the first child of this control type that meets
/// the condition.
/// </summary>
public class AutomationNodeRule
{
    private readonly Func<AutomationElement, bool>? condition;

    public AutomationNodeRule(ControlType controlType, Func<AutomationElement, bool>? condition = null)
    {
        ControlType = controlType;
        this.condition = condition;
    }

    public ControlType ControlType { get; }

    public bool Matches(AutomationElement element)
        => element.Current.ControlType == ControlType && (condition == null || condition(element));
}

/// <summary>
/// A path of rules from a window's element down to the element wanted.
/// </summary>
public class AutomationPath
{
    private readonly AutomationNodeRule[] rules;
    private readonly ILogger log;
    private readonly bool handleErrors;

    /// <param name="handleErrors">An error while walking is logged and taken as the path not being there.</param>
    public AutomationPath(AutomationNodeRule[] rules, ILogger log, bool handleErrors)
    {
        this.rules = rules;
        this.log = log;
        this.handleErrors = handleErrors;
    }

    public bool TestPath(IntPtr windowHandle) => Find(windowHandle) != null;

    /// <summary>The value of the last element of the path, or null.</summary>
    public string? GetTextValue(IntPtr windowHandle)
    {
        var element = Find(windowHandle);
        return element == null ? null : AutomationHelpers.TryExtractPattern<ValuePattern>(element, ValuePattern.Pattern)?.Current.Value;
    }

    /// <summary>The name of the last element of the path, or null.</summary>
    public string? GetNameValue(IntPtr windowHandle) => Find(windowHandle)?.Current.Name;

    private AutomationElement? Find(IntPtr windowHandle)
    {
        try
        {
            var element = AutomationElement.FromHandle(windowHandle);
            for (int i = 0; i < rules.Length && element != null; i++)
            {
                var child = TreeWalker.ControlViewWalker.GetFirstChild(element);
                while (child != null && !rules[i].Matches(child))
                    child = TreeWalker.ControlViewWalker.GetNextSibling(child);
                if (child == null)
                    log.LogDebug("Automation path ends before step {Step}", i + 1);
                element = child;
            }

            return element;
        }
        catch (Exception e) when (handleErrors)
        {
            log.LogDebug(e, "Automation path failed");
            return null;
        }
    }
}

public static class AutomationHelpers
{
    /// <summary>The element's pattern, or null where the element doesn't have it.</summary>
    public static T? TryExtractPattern<T>(AutomationElement element, AutomationPattern pattern) where T : class
        => element.TryGetCurrentPattern(pattern, out var patternObject) ? patternObject as T : null;
}
