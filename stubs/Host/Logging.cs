// Stand-in for the host's application log: lines go to standard error.
namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"error: {exception.GetType().Name}: {exception.Message}");

        public static void WriteInfo(string format, params object?[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));

        public static void WriteInfo(LogEntries.LogEntry entry) => Console.Error.WriteLine("info: " + entry);
    }
}

namespace Finkit.ManicTime.Shared.Logging.LogEntries
{
    public abstract class LogEntry
    {
    }

    public class ApplicationStartLogEntry : LogEntry
    {
        public override string ToString() => $"Application started: {Environment.CommandLine}";
    }
}
