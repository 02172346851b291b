#nullable disable

using System;
using System.Text;
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Outputs;

/// <summary>Where Mtc's output goes.</summary>
public interface IOutput
{
    void WriteLine(string format, params object[] args);

    /// <summary>Lines written until <see cref="FlushBuffer"/> come out as one block.</summary>
    void StartBuffer();

    void FlushBuffer();

    void SetConsoleMode(bool consoleMode);
}

/// <summary>
/// An output that formats its lines and gathers buffered ones into one block for its sink. A line
/// with arguments goes through string.Format; one without is written as it is, since its text may
/// hold braces.
/// </summary>
public class OutputText(Action<string> write) : IOutput
{
    private StringBuilder _buffer;

    public static string Format(string format, object[] args)
        => args == null || args.Length == 0 ? format : string.Format(format, args);

    public void WriteLine(string format, params object[] args)
    {
        var line = Format(format, args);
        lock (this)
        {
            if (_buffer != null)
            {
                _buffer.AppendLine(line);
                return;
            }
        }

        write(line);
    }

    public void StartBuffer()
    {
        lock (this)
            _buffer ??= new StringBuilder();
    }

    public void FlushBuffer()
    {
        string block;
        lock (this)
        {
            if (_buffer == null)
                return;
            block = _buffer.ToString().TrimEnd('\r', '\n');
            _buffer = null;
        }

        write(block);
    }

    public virtual void SetConsoleMode(bool consoleMode)
    {
    }
}

public class ConsoleOutput() : OutputText(Console.WriteLine);

/// <summary>Writes the output to the application log too.</summary>
public class ApplicationLogOutput() : OutputText(block => ApplicationLog.WriteInfo("{0}", block));
