using Finkit.ManicTime.Common.Win32;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.Win;

namespace Tests;

public class BraveTests
{
    private static int nextHandle = 1000;

    private static DesktopElement E(string type, string name = "", params DesktopElement[] children)
        => new() { ControlType = type, Name = name, Children = children.ToList() };

    /// <summary>A window whose element tree holds Brave's address bar (Pane x4, Group, Edit) when a value is given.</summary>
    private static IntPtr Window(string title, string name, string? address, params DesktopElement[] buttons)
    {
        var bar = address == null ? E("Group") : E("Group", "", new DesktopElement { ControlType = "Edit", Value = address });
        var panes = E("Pane", "", E("Pane", "", E("Group", "Tabs"), E("Pane", "", E("Pane", "", buttons.Append(bar).ToArray()))));
        var handle = Interlocked.Increment(ref nextHandle);
        Desktop.Add(new DesktopWindow { Handle = handle, Title = title, Element = E("Pane", name, panes) });
        return handle;
    }

    private static string? Url(TestHost host, string? address, int version = 120, string process = "braveshell")
    {
        var handle = Window("Brave", "Page - Brave", address);
        var application = TestHost.Window(process, "Page - Brave", (int)handle, version: version);
        return host.Host.GetDocument(application) is { } d ? $"{d.DocumentGroupName} {d.DocumentName} {d.DocumentType}" : null;
    }

    [Fact]
    public void AddressBarGivesWebPageDocument()
    {
        using var host = new TestHost();
        Assert.Equal("example.com https://example.com/a Web page", Url(host, "example.com/a"));
        Assert.Null(Url(host, null));
        Assert.Null(Url(host, "https://example.com/", version: 87));
    }

    [Fact]
    public void UrlParsingAndProcessName()
    {
        using var host = new TestHost();
        Assert.Equal("x.org http://x.org/p?q=1 Web page", Url(host, "http://x.org/p?q=1"));
        Assert.Equal("yandex.ru https://yandex.ru/ Web page", Url(host, "yandex.ru"));
        Assert.Null(Url(host, "just some words"));
        Assert.NotNull(Url(host, "example.com", process: "BraveShell"));
        Assert.Null(Url(host, "example.com", process: "brave"));
    }

    private static ApplicationStatus? Status(TestHost host, IntPtr handle, int version, string process = "braveshell")
        => host.Host.GetApplicationStatus(new ActiveProcess { ProcessName = process, ProductMajorPart = version }, handle);

    [Fact]
    public void MainWindowDominantOtherSupervised()
    {
        using var host = new TestHost();
        var main = Window("Brave", "Example Domain - Brave", "example.com");
        var other = Window("Brave", "Downloads", null);
        Assert.Equal(ApplicationStatus.Dominant, Status(host, main, 120));
        Assert.Equal(ApplicationStatus.Supervised, Status(host, other, 120));
        Assert.Equal(ApplicationStatus.Dominant, Status(host, main, 70));
        Assert.Equal(ApplicationStatus.Supervised, Status(host, other, 70));
        Assert.Null(Status(host, main, 80));
        Assert.Null(Status(host, main, 120, "chrome"));
    }

    [Fact]
    public void Brave88TitlePatternsAndUserProfileButton()
    {
        using var host = new TestHost();
        // Name starting with the window text: the rest must read "Brave (...) - ...".
        Assert.Equal(ApplicationStatus.Supervised, Status(host, Window("Page", "Page - Brave", null), 120));
        Assert.Equal(ApplicationStatus.Dominant, Status(host, Window("Page", "Page Brave (Work) - Ann", null), 120));

        // With the profile's button in the window, a window naming that profile is not the main one.
        var button = new DesktopElement { ControlType = "Button", Name = "Brave (Work) - Ann", DefaultAction = "press" };
        Assert.Equal(ApplicationStatus.Supervised, Status(host, Window("Page", "Page Brave (Work) - Ann", null, button), 120));
        button.IsEnabled = false;
        Assert.Equal(ApplicationStatus.Dominant, Status(host, Window("Page", "Page Brave (Work) - Ann", null, button), 120));

        // No window text: no title to compare, so not the main window.
        Assert.Equal(ApplicationStatus.Supervised, Status(host, Window("", "Page - Brave", null), 120));
    }

    [Fact]
    public void Brave70TitlePatterns()
    {
        using var host = new TestHost();
        Assert.Equal(ApplicationStatus.Dominant, Status(host, Window("Page", "Page Brave - Ann - x", null), 70));
        Assert.Equal(ApplicationStatus.Supervised, Status(host, Window("Page", "Page Brave", null), 70));
        Assert.Equal(ApplicationStatus.Supervised, Status(host, Window("", "Page - Brave", null), 70));
    }
}
