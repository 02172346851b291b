using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;
using static Tests.TestHost;

namespace Tests;

public class CustomTitleTests
{
    private const string EnabledKey = "Plugins.CustomTitle.RecentFilePathIsEnabled";

    private static string LocalRules(TestHost host) => host.Host.Services.GetRequiredService<CustomTitleRetreiver>().GetLocalRulesFilePath();

    private static void AddLocalRule(TestHost host, params string[] columns) => File.AppendAllText(LocalRules(host), string.Join('\t', columns) + "\n");

    [Fact]
    public void RuleGivesDocument_LocalBeforeCommon_NoMatchGivesNone()
    {
        using var host = new TestHost();
        var document = host.Host.GetDocument(Window("Notepad", "*report.txt - Notepad"))!;
        Assert.Equal(("report.txt", "report.txt", "RTD"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        Assert.Null(host.Host.GetDocument(Window("notepad", "no rule matches this", handle: 2)));

        using var local = new TestHost();
        AddLocalRule(local, "notepad", "^(.+?) - Notepad$", "", "", "^(.+?) - Notepad$", "", "local $1");
        Assert.Equal("local report.txt", local.Host.GetDocument(Window("notepad", "report.txt - Notepad"))!.DocumentName);
    }

    [Fact]
    public void ChangedLocalRulesTakeEffectOnNextLookup()
    {
        using var host = new TestHost();
        Assert.Null(host.Host.GetDocument(Window("editor", "a.txt - Editor")));

        AddLocalRule(host, "editor", "^(.+) - Editor$");
        DocumentInfo? document = null;
        for (int i = 0; i < 100 && document == null; i++)
        {
            Thread.Sleep(50);
            document = host.Host.GetDocument(Window("editor", "a.txt - Editor", handle: i + 2));
        }

        Assert.Equal("a.txt", document?.DocumentName);
    }

    [Fact]
    public void OnStartOldRulesFileIsMovedOrDefaultWritten()
    {
        using (var fresh = new TestHost())
            Assert.StartsWith("//", File.ReadAllText(LocalRules(fresh)));

        var dataDir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dataDir, "CustomTitleRetreiver.txt"), "editor\t^(.+) - Editor$\n");
        using var host = new TestHost((Finkit.ManicTime.Shared.AppSettings.SettingsDirectories.DataDirKey, dataDir));
        Assert.False(File.Exists(Path.Combine(dataDir, "CustomTitleRetreiver.txt")));
        Assert.Equal("a.txt", host.Host.GetDocument(Window("editor", "a.txt - Editor"))?.DocumentName);
    }

    [Fact]
    public void RulesFile_CommentsShortLinesAndEmptyColumns()
    {
        using var host = new TestHost();
        File.WriteAllText(LocalRules(host), string.Join("\n",
            "// editor\t^(.+) - Editor$",
            "\t^(.+) - Editor$",
            "editor",
            "editor\t^(.+) - Editor$\t\t\t   \t\t  \t ",
            ""));
        var document = host.Host.GetDocument(Window("editor", "a.txt - Editor"))!;
        Assert.Equal(("a.txt", "a.txt"), (document.DocumentGroupName, document.DocumentName));
        Assert.Null(host.Host.GetDocument(Window("editor", "// a.txt", handle: 2)));
    }

    [Fact]
    public void ReplacementMustMatchWhileCaptureGroupsTakeFirstNonEmpty()
    {
        using var host = new TestHost();
        // The first rule's group replacement does not match "x - Editor", so the next rule is tried.
        AddLocalRule(host, "editor", "^Project (\\w+)", "", "", "", "", "", "$1");
        AddLocalRule(host, "editor", "^(\\d+)?(.+) - Editor$", "", "", "- (.+)$");
        var document = host.Host.GetDocument(Window("editor", "x - Editor"))!;
        Assert.Equal(("x", "Editor"), (document.DocumentGroupName, document.DocumentName));

        var replaced = host.Host.GetDocument(Window("editor", "Project alpha - Editor", handle: 2))!;
        Assert.Equal("alpha - Editor", replaced.DocumentGroupName);
    }

    [Fact]
    public void WindowCacheRetryLimit()
    {
        var cache = new RecentFileCache();
        var window = Window("editor", "a");
        cache.Cache(window, new DocumentInfo { DocumentName = "a" });
        Assert.Equal("a", cache.GetOrClearFromCache(window)?.DocumentName);
        Assert.Null(cache.GetOrClearFromCache(Window("editor", "a", handle: 2)));

        for (int i = 1; i < 8; i++)
            Assert.False(cache.CheckJumpListFileRetryExceeded());
        Assert.True(cache.CheckJumpListFileRetryExceeded());
        cache.Cache(window, new DocumentInfo { DocumentName = "a" });
        Assert.Null(cache.GetOrClearFromCache(Window("editor", "b")));
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
    }
}

[Collection("jumplists")]
public class JumpListTests
{
    private const string EnabledKey = "Plugins.CustomTitle.RecentFilePathIsEnabled";

    [Fact]
    public void SettingOnGivesFullPathFromJumpList_OffKeepsTitleName()
    {
        JumpListFile.Clear();
        JumpListFile.Write(Path.Combine(JumpListFile.Folder, "1b4dd67f29cb1962.automaticDestinations-ms"), 4,
            ("/home/me/old/report.txt", DateTime.Now.AddDays(-2)),
            ("/home/me/docs/report.txt", DateTime.Now.AddHours(-1)),
            ("/home/me/docs/other.txt", DateTime.Now),
            ("/home/me/site/index.html", DateTime.Now.AddHours(-2)));
        using var host = new TestHost();

        Assert.Equal("report.txt", host.Host.GetDocument(Window("notepad", "report.txt - Notepad"))!.DocumentName);
        host.Settings.Set(EnabledKey, "true");
        Assert.Equal("/home/me/docs/report.txt", host.Host.GetDocument(Window("notepad", "report.txt - Notepad", handle: 2))!.DocumentName);
        // A name that is a folder: the file directly in it.
        Assert.Equal("/home/me/site/index.html", host.Host.GetDocument(Window("notepad", "site - Notepad", handle: 3))!.DocumentName);
    }

    [Fact]
    public void MissedLookupsAreCachedOnlyAfterRetryLimit()
    {
        JumpListFile.Clear();
        using var host = new TestHost((EnabledKey, true));
        var window = Window("notepad", "report.txt - Notepad");
        for (int i = 0; i < 8; i++)
            Assert.Equal("report.txt", host.Host.GetDocument(window)!.DocumentName);

        JumpListFile.Write(Path.Combine(JumpListFile.Folder, "abc.automaticDestinations-ms"), 1, ("/d/report.txt", DateTime.Now));
        Assert.Equal("report.txt", host.Host.GetDocument(window)!.DocumentName);
        Assert.Equal("/d/report.txt", host.Host.GetDocument(Window("notepad", "report.txt - Notepad", handle: 2))!.DocumentName);

        // Without a jumplist folder no try counts, so nothing is cached and a later jumplist is found.
        Directory.Delete(JumpListFile.Folder, true);
        var other = Window("notepad", "x.txt - Notepad", handle: 3);
        for (int i = 0; i < 10; i++)
            Assert.Equal("x.txt", host.Host.GetDocument(other)!.DocumentName);
        JumpListFile.Clear();
        JumpListFile.Write(Path.Combine(JumpListFile.Folder, "abc.automaticDestinations-ms"), 1, ("/d/x.txt", DateTime.Now));
        Assert.Equal("/d/x.txt", host.Host.GetDocument(other)!.DocumentName);
    }

    [Fact]
    public void DestListParsesBothLayouts()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var modified = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
        foreach (var version in new[] { 1, 4 })
        {
            var file = JumpListFile.Write(Path.Combine(dir, $"f00d{version}.automaticDestinations-ms"), version,
                ("/a/first.txt", modified), ("/b/second file.docx", modified.AddDays(1)));
            var destination = JumpList.JumpList.LoadAutoJumplist(file);
            Assert.Equal($"f00d{version}", destination.AppId.AppId);
            Assert.Equal(file, destination.SourceFile);
            Assert.Equal(new[] { "/a/first.txt", "/b/second file.docx" }, destination.DestListEntries.Select(e => e.Path));
            Assert.Equal(modified.AddDays(1), destination.DestListEntries[1].LastModified.LocalDateTime);
        }
    }
}
