using CommunityToolkit.Mvvm.ComponentModel;
using PelbeRix.Core.Security;
using PelbeRix.Scan.Core.BrivoVia;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    /// <summary>
    /// Merges live runtime correlation results into the already-shown static rows; epoch identifies
    /// the scan this observation belongs to, so results from a superseded scan are dropped.
    /// </summary>
    private async Task RuntimeCoreAsync(Task<IReadOnlyList<CorrelationReport>>? task, int epoch)
    {
        if (task is null) return;

        ProgressText = "Canlı davranış izlemesi";
        try
        {
            IReadOnlyList<CorrelationReport> reports = await task;
            // A newer scan may have started while awaiting; writing into its rows would mix two
            // scans.
            if (epoch != _epoch) return;
            int updated = 0;
            foreach (CorrelationReport report in reports)
            {
                // Only reports carrying runtime-family signals change a verdict; others are still
                // counted in the totals.
                if (report.Signals.Any(signal => signal.Family == "runtime"))
                {
                    AppRow? row = Rows.FirstOrDefault(item => item.PackageName == report.PackageName);
                    if (row is not null)
                    {
                        SecurityVerdict merged = DeepScan.MergeRuntime(row.ToVerdict(), report);
                        row.Apply(merged);
                        // Guards against appending the Runtime tag twice when the same package is
                        // merged again.
                        row.Layers = row.Layers.Contains("Runtime", StringComparison.Ordinal) ? row.Layers : $"{row.Layers} · Runtime";
                        updated++;
                        Evidence? evidence = merged.Decision?.Evidence.FirstOrDefault(item => item.RuleId == "SV-RT-ADWARE-CORRELATED");
                        if (evidence is not null) Write("Runtime", $"{report.PackageName}: {evidence.Detail}", "warn", true, false);
                    }
                }
            }
            int runtimeSignals = reports.Sum(report => report.Signals.Count(signal => signal.Family == "runtime"));
            Write("Runtime", "Canlı davranış gözlemi tamamlandı.", "text", false, false);
            Write("Runtime", $"{reports.Count} uygulama için canlı gözlem tamamlandı; {runtimeSignals} runtime sinyali, {updated} uygulama sonucu güncellendi.", "text", true, false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is treated as a time limit; static verdicts stay as they were, and a
            // stale scan logs nothing.
            if (epoch == _epoch) Write("Runtime", "Canlı davranış izlemesi süre sınırında durdu; elde edilen statik kararlar korundu.", "warn", false, false);
        }
        catch (Exception ex)
        {
            Write("Runtime", "Canlı davranış gözlemi tamamlanamadı; statik kararlar korundu.", "warn", false, false);
            Write("Runtime", $"Canlı gözlem hatası: {ex.Message}", "warn", true, false);
        }
    }
}
