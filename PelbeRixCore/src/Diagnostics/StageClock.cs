using System.Diagnostics;

namespace PelbeRix.Core.Diagnostics;

/// <summary>Measures the stages of a scan: each <see cref="Mark"/> closes the stage running since the last one.</summary>
public sealed class StageClock
{
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private readonly List<(string Stage, TimeSpan Took)> _stages = [];
    private TimeSpan _last;

    public void Mark(string stage)
    {
        var now = _watch.Elapsed;
        _stages.Add((stage, now - _last));
        _last = now;
    }

    /// <summary>"liste+kullanım 1,2 sn · cihaz kontrolleri 0,4 sn · toplam 1,6 sn".</summary>
    public string Format() =>
        string.Join(" · ", _stages.Select(item => $"{item.Stage} {Seconds(item.Took)}").Append($"toplam {Seconds(_last)}"));

    internal static string Seconds(TimeSpan span) => $"{span.TotalSeconds:0.0} sn";
}
