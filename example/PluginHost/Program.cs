using System.Globalization;
using Finkit.ManicTime.Common.Win32;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win;
using PluginHost;

const string usage = """
    usage:
      document <process> "<window title>" [--version N] [--pid N] [--window FILE] [--data DIR] [--set key=value]...
      status <process> [--version N] --window FILE
      calendar <timeline type> <from yyyy-M-d> <to yyyy-M-d> --timeline FILE [--set key=value]...
    """;

var positional = new List<string>();
var options = new Dictionary<string, string>();
var settings = new GlobalAppSettings();
for (int i = 0; i < args.Length; i++)
{
    if (!args[i].StartsWith("--"))
    {
        positional.Add(args[i]);
    }
    else if (i + 1 >= args.Length)
    {
        Console.Error.WriteLine($"{args[i]} needs a value\n{usage}");
        return 2;
    }
    else if (args[i] == "--set")
    {
        var pair = args[++i].Split('=', 2);
        settings.Set(pair[0], pair.Length > 1 ? pair[1] : "");
    }
    else
    {
        options[args[i][2..]] = args[++i];
    }
}

if (options.TryGetValue("data", out var dataDir))
{
    settings.Set(SettingsDirectories.DataDirKey, Path.GetFullPath(dataDir));
}

var window = options.TryGetValue("window", out var windowFile) ? Desktop.Load(windowFile) : null;
int? productVersion = options.TryGetValue("version", out var version) ? int.Parse(version) : null;

switch (positional.FirstOrDefault())
{
    case "document" when positional.Count == 3:
    {
        using var host = new Host(settings);
        var application = new ApplicationInfo
        {
            ProcessName = positional[1],
            WindowTitle = positional[2],
            ProcessId = options.TryGetValue("pid", out var pid) ? int.Parse(pid) : Environment.ProcessId,
            ProductMajorPart = productVersion,
            WindowHandle = (IntPtr)(window?.Handle ?? 0),
        };
        var document = host.GetDocument(application);
        Console.WriteLine(document == null
            ? "no document"
            : $"group: {document.DocumentGroupName}\nname: {document.DocumentName}\ntype: {document.DocumentType}");
        return 0;
    }
    case "status" when positional.Count == 2 && window != null:
    {
        using var host = new Host(settings);
        var status = host.GetApplicationStatus(new ActiveProcess { ProcessName = positional[1], ProductMajorPart = productVersion }, (IntPtr)window.Handle);
        Console.WriteLine(status == null ? "no status" : $"status: {status}");
        return 0;
    }
    case "calendar" when positional.Count == 4 && options.ContainsKey("timeline"):
    {
        using var host = new Host(settings);
        var from = DateOnly.Parse(positional[2], CultureInfo.InvariantCulture);
        var to = DateOnly.Parse(positional[3], CultureInfo.InvariantCulture);
        var timeline = host.LoadTimeline(positional[1], options["timeline"]);
        Console.WriteLine($"timeline: {timeline.DisplayName} ({timeline.GetType().Name})");

        var (result, error) = host.LoadDayView(timeline, from.ToDateTime(TimeOnly.MinValue), to.AddDays(1).ToDateTime(TimeOnly.MinValue));
        Console.WriteLine("day view:");
        Print(result?.Activities ?? [], error);

        Console.WriteLine("activities:");
        try
        {
            Print(host.FetchActivities(timeline, from, to), null);
        }
        catch (Exception ex)
        {
            Print([], ex);
        }

        return 0;
    }
    default:
        Console.Error.WriteLine(usage);
        return 2;
}

static void Print(IEnumerable<Activity> activities, Exception? error)
{
    foreach (var a in activities)
    {
        Console.WriteLine($"  {a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm}  [{a.Group?.DisplayName} #{a.Group?.Color:x6}] {a.DisplayName}{(a.IsActive ? "" : " (inactive)")}");
    }

    if (error != null)
    {
        Console.WriteLine($"  error: {error.GetBaseException().GetType().Name}: {error.GetBaseException().Message}");
    }
}
