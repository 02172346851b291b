using System.IO.Compression;
using Finkit.ManicTime.Common.Export.Messaging;
using Finkit.ManicTime.Common.Messaging;
using Mtc;
using Mtc.Commands;
using Mtc.Commands.Export;
using Mtc.Outputs;
using Autofac;

namespace Tests;

[Collection("mtc")]
public class MtcTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("mtc-data").FullName;
    private readonly string _temp = Directory.CreateTempSubdirectory("mtc-temp").FullName;

    private string Core => Path.Combine(_data, "ManicTimeCore.db");

    private string Reports => Path.Combine(_data, "ManicTimeReports.db");

    private (string output, CommandResult? result) Run(params string[] args) => MtcRun.Run(_data, args);

    public void Dispose()
    {
        Directory.Delete(_data, true);
        Directory.Delete(_temp, true);
    }

    [Fact]
    public void HelpListsCommandsAndHelpsByNameOrAlias()
    {
        var (list, result) = Run();
        Assert.Contains("export       Exports timeline activities", list);
        Assert.Contains("resetdatabaseids Resets database ids", list);
        Assert.Contains("restore      Restores", list);
        Assert.DoesNotContain("Displays help", list);
        Assert.True(result!.WaitForCloseButton);

        Assert.StartsWith("Restores ManicTime database from backup\n\nWarning", Run("help", "RESTORE").output);
        Assert.StartsWith("Resets database ids", Run("/ui", "help", "resetdb").output.Replace("\n", ""));
        Assert.Equal(list, Run("help", "nosuch").output);
        Assert.Equal("'nosuch' is not a valid command.", Assert.Throws<ArgumentException>(() => Run("nosuch")).Message);
    }

    [Fact]
    public void ExportWithoutTrackerSaysSo_WithTrackerReportsTenPercentSteps()
    {
        var (output, _) = Run("export", "ManicTime/Tags", "/tmp/x.csv");
        Assert.Contains("Export command requires ManicTime Tracker to be running", output);

        ExportActivityRequest? request = null;
        var (progress, _) = MtcRun.Run(_data, ["export", "ManicTime/Tags", "/tmp/x.csv", "/fd:2026-1-1", "/td:2026-1-31", "/excel", "/q:a:b"], c =>
            c.Resolve<MessageClient>().Tracker = r =>
            {
                request = (ExportActivityRequest)r;
                return [new ExportActivityProgressResponse(0, 10), new ExportActivityProgressResponse(37, 100), new ExportActivityProgressResponse(38, 100), new ExportActivityProgressResponse(9, 10)];
            });
        Assert.Equal("0%\n40%\n90%\n100%", progress);
        Assert.Equal(new ExportActivityRequest("ManicTime/Tags", "/tmp/x.csv", Finkit.ManicTime.Shared.DataExport.ExportType.Xlsx,
            new DateOnly(2026, 1, 1).DayNumber, new DateOnly(2026, 1, 31).DayNumber, true, "a:b"), request);
    }

    [Theory]
    [InlineData("Invalid 'from date' parameter", "s", "f", "/fd:2026-13-1", "/td:2026-1-2")]
    [InlineData("When limiting export date, both 'from' and 'to' parameters have to be specified.", "s", "f", "/fd:2026-1-1")]
    [InlineData("Invalid command argument: /x", "s", "f", "/x")]
    [InlineData("File path not set", "s")]
    [InlineData(null, "s", "f", "/d:dir", "/w:1,2")]
    public void ExportArguments(string? error, params string[] args) => Assert.Equal(error, new ExportCommandArguments(args).Error);

    private string Zip(params (string name, string text)[] entries)
    {
        var path = Path.Combine(_temp, "backup.zip");
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(text);
        return path;
    }

    [Fact]
    public void RestoreReplacesDatabasesAndScreenshotsInsideTheDevice()
    {
        File.WriteAllText(Core, "old core");
        File.WriteAllText(Reports, "old reports");
        var device = Path.Combine(_data, "Screenshots", Environment.MachineName);
        Directory.CreateDirectory(device);
        File.WriteAllText(Path.Combine(device, "stale.jpg"), "");
        var backup = Zip(("ManicTimeCore.db", "new core"), ("ManicTimeReports.db", "new reports"),
            ("Screenshots/2026-12-07/a.jpg", "a"), ("Screenshots/../../outside.jpg", "x"));

        var (output, _) = Run("restore", backup, "/d:" + _data, "/t:" + _temp);

        Assert.EndsWith("Data restored successfully!", output);
        Assert.Equal(("new core", "new reports"), (File.ReadAllText(Core), File.ReadAllText(Reports)));
        Assert.Equal("old core", File.ReadAllText(Path.Combine(_temp, "ManicTimeCore.db.restore")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(device, "2026-12-07", "a.jpg")));
        Assert.False(File.Exists(Path.Combine(device, "stale.jpg")));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(_data)!, "outside.jpg", SearchOption.AllDirectories));
    }

    [Fact]
    public void RestoreWithoutBackupOrCoreDatabaseLeavesDatabasesInPlace()
    {
        File.WriteAllText(Core, "old core");
        File.WriteAllText(Reports, "old reports");

        var (missing, _) = Run("restore", Path.Combine(_temp, "none.zip"), "/d:" + _data, "/t:" + _temp);
        Assert.StartsWith("Error restoring data: Backup file does not exist", missing);

        var (noCore, _) = Run("restore", Zip(("ManicTimeReports.db", "new reports")), "/d:" + _data, "/t:" + _temp);
        Assert.Contains("Current databases moved back to original location.", noCore);
        Assert.Contains("Error restoring data: Invalid Backup data, core database not found.", noCore);
        Assert.Equal(("old core", "old reports"), (File.ReadAllText(Core), File.ReadAllText(Reports)));

        // A damaged reports entry, after the core database was restored: both old ones come back.
        var damaged = Zip(("ManicTimeCore.db", "new core"), ("ManicTimeReports.db", "new reports"));
        var bytes = File.ReadAllBytes(damaged);
        bytes[bytes.AsSpan().IndexOf("ManicTimeReports.db"u8) + 19] = 0b111; // a deflate block of the reserved type
        File.WriteAllBytes(damaged, bytes);
        var (broken, _) = Run("restore", damaged, "/d:" + _data, "/t:" + _temp);
        Assert.Contains("Current databases moved back to original location.", broken);
        Assert.Equal(("old core", "old reports"), (File.ReadAllText(Core), File.ReadAllText(Reports)));
    }

    [Fact]
    public void ResetDatabaseIdsWorksOnTemporaryCopies()
    {
        var (failed, _) = Run("resetdb", "/d:" + _data, "/t:" + _temp);
        Assert.Equal("Failed to reset database ids!", failed);

        File.WriteAllText(Core, "core");
        File.WriteAllText(Reports, "reports");
        var (output, result) = Run("resetdatabaseids", "/d:" + _data, "/t:" + _temp);
        Assert.Equal("Database ids reset successfully!", output);
        Assert.False(result!.WaitForCloseButton);
        Assert.Equal("core", File.ReadAllText(Core));
        Assert.Equal("core", File.ReadAllText(Path.Combine(_temp, "ManicTimeCore.db.Backup")));
        Assert.Equal("reports", File.ReadAllText(Reports));
        Assert.False(File.Exists(Path.Combine(_temp, "ManicTimeReports.db.Backup")));
        Assert.False(File.Exists(Path.Combine(_temp, "ManicTimeCore.db.ResetDatabaseIds")));

        // Copies that can't be made stop the run before the command.
        Assert.Throws<DirectoryNotFoundException>(() => Run("resetdb", "/d:" + _data, "/t:" + Path.Combine(_temp, "missing")));
        Assert.Equal(("core", "reports"), (File.ReadAllText(Core), File.ReadAllText(Reports)));
    }

    [Fact]
    public void StartupAndCommonArguments()
    {
        var startup = new MtcStartupArguments(["/UI", "restore", "b.zip", "/ui"]);
        Assert.True(startup.Ui);
        Assert.Equal("restore", startup.Command);
        Assert.Equal(["b.zip", "/ui"], startup.CommandArgs);
        Assert.Null(new MtcStartupArguments(["/ui"]).Command);

        var common = new CommonCommandArguments(["b.zip", "/d:C:/data", "/ca:-x", "/c:run", "/w:12, 34"]);
        Assert.Equal(("C:/data", "C:/data", "run", "-x"), (common.DatabaseDirectory, common.TemporaryDirectory, common.ShellCommand, common.ShellCommandArguments));
        Assert.Equal([12, 34], common.ProcessIds);
        Assert.Equal("/t", new CommonCommandArguments(["/d:/d", "/t:/t"]).TemporaryDirectory);
        Assert.Empty(new CommonCommandArguments(null!).ProcessIds);
    }

    [Fact]
    public void OutputFormatsArgumentsOnlyAndBuffersOneBlock()
    {
        var written = new List<string>();
        var text = new OutputText(written.Add);
        text.WriteLine("{0} of {1}", [1, 2]);
        text.WriteLine("error {in braces}", []);
        text.StartBuffer();
        text.WriteLine("a", []);
        text.WriteLine("b", []);
        Assert.Equal(2, written.Count);
        text.FlushBuffer();
        Assert.Equal(["1 of 2", "error {in braces}", $"a{Environment.NewLine}b"], written);
    }
}
