using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace PelbeRix.Core.Diagnostics;

/// <summary>
/// Process-wide timings of adb calls, grouped by command: Reset at the start of a scan, Format at
/// its end.
/// </summary>
public static class AdbDiagnostics
{
    private static readonly ConcurrentDictionary<string, Timing> Timings = new(StringComparer.Ordinal);

    private sealed class Timing
    {
        public int Count;
        public long Ticks;
    }

    /// <summary>
    /// The command without `-s serial`: its verb and, for shell, the first words of the shell command
    /// up to the first path, option or package name, e.g. "shell dumpsys package".
    /// </summary>
    public static string Key(IReadOnlyList<string> args)
    {
        var words = new List<string>();
        for (var index = 0; index < args.Count && words.Count < 3; index++)
        {
            if (args[index] == "-s") { index++; continue; }
            foreach (var word in args[index].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (words.Count == 3 || word.IndexOfAny(['/', '.', '=', '$', '\'', ';', '@']) >= 0 || word.StartsWith('-'))
                    return string.Join(' ', words);
                words.Add(word);
            }
            if (words.Count > 0 && words[0] != "shell") break;
        }
        return string.Join(' ', words);
    }

    public static IDisposable Time(string key) => new Scope(key, Stopwatch.GetTimestamp());

    public static void Reset() => Timings.Clear();

    /// <summary>
    /// One line: call count and total time, then the slowest commands by total time, at most top.
    /// </summary>
    public static string Format(int top)
    {
        var all = Timings.ToArray();
        if (all.Length == 0) return "ADB süreleri: çağrı yok.";
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        string Seconds(long ticks) => (ticks / (double)Stopwatch.Frequency).ToString("0.0", culture) + " sn";
        var parts = all.OrderByDescending(item => item.Value.Ticks).Take(top)
            .Select(item => $"{item.Key} ×{item.Value.Count} {Seconds(item.Value.Ticks)}");
        return $"ADB süreleri ({all.Sum(item => item.Value.Count)} çağrı, {Seconds(all.Sum(item => item.Value.Ticks))}): " +
               string.Join("; ", parts);
    }

    private sealed class Scope(string key, long started) : IDisposable
    {
        public void Dispose()
        {
            var timing = Timings.GetOrAdd(key, _ => new Timing());
            Interlocked.Increment(ref timing.Count);
            Interlocked.Add(ref timing.Ticks, Stopwatch.GetTimestamp() - started);
        }
    }
}
