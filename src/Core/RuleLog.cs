/*
 * Decides whether diagnostic messages are written and sends them to an injected Sink. Nothing is
 * written until both Sink and DebugOn are set and DebugOn returns true. Every throttles messages
 * by key against one shared stopwatch. Shown flattens values to one bounded line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ChestDecor.Core;

public static class RuleLog
{
    internal const double StatusSeconds = 2.0;
    internal const int MaxShownLength = 160;
    private const double MillisecondsPerSecond = 1000.0;

    /// <summary>
    /// Holds, for each key, the stopwatch time of its last write. It is locked because Every can be
    /// called concurrently.
    /// </summary>
    private static readonly Dictionary<string, long> LastWritten = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static Action<string> Sink { get; set; }

    public static Func<bool> DebugOn { get; set; }

    public static bool On => Sink != null && DebugOn != null && DebugOn();

    public static bool IsOn() => On;

    public static void Verbose(string message)
    {
        if (On) Sink(message);
    }

    public static bool Every(string key, double seconds, string message)
    {
        if (!On) return false;
        long now = Clock.ElapsedMilliseconds;
        lock (LastWritten)
        {
            // A suppressed call does not update the time, so the window runs from the last actual
            // write. For example, with 2 seconds, writes at 0 ms and 1500 ms give one line, and a
            // call at 2100 ms writes again.
            if (LastWritten.TryGetValue(key, out long lastWritten)
                && now - lastWritten < seconds * MillisecondsPerSecond) return false;
            LastWritten[key] = now;
        }
        Sink(message);
        return true;
    }

    public static string Shown(object value)
    {
        string text = value == null ? "null" : value.ToString();
        text = text.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ")
                   .Replace("CHECK OFF", "CHECK_OFF");
        // For example, a 200-character text becomes its first 160 characters followed by "... (200
        // chars)".
        return text.Length > MaxShownLength
            ? text.Substring(0, MaxShownLength) + "... (" + text.Length + " chars)"
            : text;
    }
}
