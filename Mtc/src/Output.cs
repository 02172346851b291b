/*
 * Passes each output call on to every IOutput in Outs, in list order; with an empty list the calls
 * do nothing.
 */
using System;
using System.Collections.Generic;
using Mtc.Outputs;

namespace Mtc;

public static class Output
{
	/// <summary>
	/// Callers add outputs to this list; it starts empty.
	/// </summary>
	public static List<IOutput> Outs { get; private set; }

	static Output()
	{
		Outs = new List<IOutput>();
	}

	public static void WriteLine()
	{
		// An empty format with no args writes a blank line to each output.
		WriteLine("");
	}

	public static void WriteLine(string format, params object[] args)
	{
		EachOutput(o => o.WriteLine(format, args));
	}

	public static void StartBuffer()
	{
		EachOutput(o => o.StartBuffer());
	}

	public static void FlushBuffer()
	{
		EachOutput(o => o.FlushBuffer());
	}

	public static void SetConsoleMode(bool consoleMode)
	{
		EachOutput(o => o.SetConsoleMode(consoleMode));
	}

	private static void EachOutput(Action<IOutput> action)
	{
		foreach (var o in Outs)
		{
			action(o);
		}
	}
}
