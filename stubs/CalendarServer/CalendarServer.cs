// Stand-in for the calendar servers the calendar plug-ins call (Google Calendar and the Office 365
// calendar view): serves, on
// 127.0.0.1, the calls the plug-ins make, from a JSON file of colours, calendars and events, each
// events call filtered by its range. A call without a bearer token is refused (401).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace CalendarServer;

public sealed class CalendarServer : IDisposable
{
    private readonly JsonNode _data;
    private readonly HttpListener _listener = new();

    public CalendarServer(string dataFile, int port)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string Url { get; }

    /// <summary>A server on a free port of this machine.</summary>
    public static CalendarServer StartOnFreePort(string dataFile)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new CalendarServer(dataFile, port);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int status, JsonNode body) Answer(HttpListenerRequest request)
    {
        var authorization = request.Headers["Authorization"] ?? "";
        if (!authorization.StartsWith("Bearer ") || authorization.Length <= "Bearer ".Length)
            return (401, Error(401, "A bearer token is required"));

        var path = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var query = request.QueryString;
        try
        {
            switch (path)
            {
                case ["calendar", "v3", "colors"]:
                    return (200, new JsonObject { ["kind"] = "calendar#colors", ["calendar"] = _data["colors"]?.DeepClone() });
                case ["calendar", "v3", "users", "me", "calendarList"]:
                    var calendars = Calendars().Select(c =>
                    {
                        var entry = c.DeepClone().AsObject();
                        entry.Remove("events");
                        return (JsonNode)entry;
                    });
                    return (200, new JsonObject { ["items"] = new JsonArray(calendars.ToArray()) });
                case ["calendar", "v3", "calendars", var calendarId, "events"]:
                    var calendar = Calendars().FirstOrDefault(c => (string?)c["id"] == calendarId);
                    if (calendar == null)
                        return (404, Error(404, "Not Found"));
                    var events = Filter(calendar["events"]?.AsArray(), query["timeMin"], query["timeMax"], e => Google(e["start"]!), e => Google(e["end"]!));
                    return (200, new JsonObject { ["items"] = new JsonArray(events) });
                case ["api", "v2.0", "me", "calendarview"]:
                    var items = Filter(_data["office365"]?.AsArray(), query["startDateTime"], query["endDateTime"], e => Office(e["start"]!), e => Office(e["end"]!));
                    return (200, new JsonObject { ["value"] = new JsonArray(items.Select(InUtc).ToArray()) });
            }
        }
        catch (FormatException ex)
        {
            return (400, Error(400, ex.Message));
        }

        return (404, Error(404, "Not Found"));
    }

    private IEnumerable<JsonNode> Calendars() => _data["calendars"]?.AsArray().OfType<JsonNode>() ?? [];

    /// <summary>The events that overlap the range [min, max); a missing bound does not limit.</summary>
    private static JsonNode[] Filter(JsonArray? events, string? min, string? max, Func<JsonNode, DateTime> start, Func<JsonNode, DateTime> end)
    {
        DateTime from = min == null ? DateTime.MinValue : Time(min);
        DateTime to = max == null ? DateTime.MaxValue : Time(max);
        return (events ?? []).OfType<JsonNode>()
            .Where(e => start(e) < to && end(e) > from)
            .Select(e => e.DeepClone())
            .ToArray();
    }

    /// <summary>A Google event time: "dateTime", or an all-day event's "date" at local midnight.</summary>
    private static DateTime Google(JsonNode time)
        => time["dateTime"] is { } dateTime ? Time((string)dateTime!) : DateTime.ParseExact((string)time["date"]!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A time as local time; one without an offset is taken as local already.</summary>
    private static DateTime Time(string text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var time)
            ? time.LocalDateTime
            : throw new FormatException($"Not a time: {text}");

    private static DateTime Office(JsonNode time) => Time((string)time["dateTime"]!);

    /// <summary>A timed Office 365 event with its times in UTC, as the plug-in asks for; all-day events keep their dates.</summary>
    private static JsonNode InUtc(JsonNode item)
    {
        if ((bool?)item["isAllDay"] != true)
        {
            foreach (var key in new[] { "start", "end" })
                item[key] = new JsonObject { ["dateTime"] = Office(item[key]!).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" };
        }

        return item;
    }

    private static JsonNode Error(int code, string message) => new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    public void Dispose() => _listener.Close();
}
