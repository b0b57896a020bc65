using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace MagicPixelEngine;

/// <summary>
/// Sums the time spent in named code sections: <c>using (PerfMonitor.Instance.Measure("name")) { ... }</c>.
/// </summary>
public sealed class PerfMonitor
{
    public static PerfMonitor Instance { get; } = new();

    // Per section name: the number of measured scopes and their total time in Stopwatch ticks.
    private readonly ConcurrentDictionary<string, (long Count, long Ticks)> _totals = new();

    private PerfMonitor() { }

    /// <summary>
    /// Starts timing a section; disposing the returned scope adds its elapsed time to the name.
    /// </summary>
    public Scope Measure(string name) => new(this, name, Stopwatch.GetTimestamp());

    public readonly struct Scope : IDisposable
    {
        private readonly PerfMonitor _monitor;
        private readonly string _name;
        private readonly long _start;

        internal Scope(PerfMonitor monitor, string name, long start)
        {
            _monitor = monitor;
            _name = name;
            _start = start;
        }

        public void Dispose()
        {
            long elapsed = Stopwatch.GetTimestamp() - _start;
            _monitor._totals.AddOrUpdate(_name, static (_, e) => (1, e), static (_, t, e) => (t.Count + 1, t.Ticks + e), elapsed);
        }
    }
}
