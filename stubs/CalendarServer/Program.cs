// usage: CalendarServer <data.json> [--port N]
if (args.Length is not (1 or 3))
{
    Console.Error.WriteLine("usage: CalendarServer <data.json> [--port N]");
    return 2;
}

using var server = args.Length == 3 ? new CalendarServer.CalendarServer(args[0], int.Parse(args[2])) : CalendarServer.CalendarServer.StartOnFreePort(args[0]);
Console.WriteLine($"listening on {server.Url}");
await Task.Delay(Timeout.Infinite);
return 0;
