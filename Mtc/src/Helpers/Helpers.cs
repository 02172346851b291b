#nullable disable

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mtc.Helpers;

/// <summary>Disposes once, handing the dispose action a result (the default when disposed without one).</summary>
public class DisposableWithResult<T>(Action<T> dispose) : IDisposable
{
    private int _disposed;

    public void Dispose(T result)
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            dispose(result);
    }

    public void Dispose() => Dispose(default);
}

public static class ProcessHelper
{
    /// <summary>Waits until every listed process has ended; an id with no process is passed over.</summary>
    public static async Task WaitForProcessShutdownAsync(int[] processIds, CancellationToken cancellationToken)
    {
        foreach (var id in processIds ?? [])
        {
            Process process;
            try
            {
                process = Process.GetProcessById(id);
            }
            catch (ArgumentException)
            {
                continue;
            }

            using (process)
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}

public static class PathGenerator
{
    /// <summary>The path with the suffix added, numbered (".1", ".2", ...) until no file or directory has that name.</summary>
    public static string GetNextFreeFilePath(string path, string suffix)
    {
        var candidate = path + suffix;
        for (int i = 1; File.Exists(candidate) || Directory.Exists(candidate); i++)
            candidate = $"{path}{suffix}.{i}";
        return candidate;
    }
}
