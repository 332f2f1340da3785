using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Schedule2;

// Times named steps. Each name keeps its running total in Stopwatch ticks.
internal static class Perf
{
    internal static readonly Dictionary<string, long> Totals = new();

    public static long Start() => Stopwatch.GetTimestamp();

    public static void Stop(string name, long start)
    {
        long took = Stopwatch.GetTimestamp() - start;
        Totals.TryGetValue(name, out long sum);
        Totals[name] = sum + took;
    }

    // A step that throws is still timed, and the exception goes on to the caller.
    public static void Time(string name, Action step)
    {
        long t0 = Start();
        try { step(); }
        finally { Stop(name, t0); }
    }
}
