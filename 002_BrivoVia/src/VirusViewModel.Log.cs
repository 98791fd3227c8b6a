using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrivoVia;

public partial class VirusViewModel : ObservableObject
{
    // The thread that built the view model owns its collections.
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    public IEnumerable<LogRow> VisibleLog => ShowTechnical ? TechLog : Log;

    public string TechnicalToggleText => ShowTechnical ? "Teknik ayrıntıları gizle" : "Teknik ayrıntıları göster";

    /// <summary>
    /// Lines with monitor:false are for the user (Log); every line also goes to the technical log.
    /// countProgress counts one analysed APK toward the phone's progress display.
    /// </summary>
    private void Write(string channel, string text, string tone = "text", bool monitor = true, bool countProgress = false)
    {
        OnUi(() =>
        {
            if (!monitor) Append(Log, channel, text, tone);
            Append(TechLog, channel, text, tone);
        });
        if (countProgress && _rowsSerial.Length > 0)
            PhoneProgress(_rowsSerial, "APK içi analiz", Interlocked.Increment(ref _deepDone), _deepTotal);
    }

    private static void Append(ObservableCollection<LogRow> log, string channel, string text, string tone)
    {
        // A repeat of the last line raises its count instead of adding a second row.
        if (log.Count > 0 && log[^1] is var last && last.Channel == channel && last.BaseText == text && last.Tone == tone)
            log[^1] = new LogRow(channel, text, tone, last.Repeat + 1);
        else
            log.Add(new LogRow(channel, text, tone));
    }

    private void OnUi(Action action)
    {
        if (_ui.CheckAccess()) action();
        else _ui.Invoke(action);
    }

    private void ResetStages() => OnUi(() =>
    {
        foreach (var stage in Stages)
        {
            stage.State = "wait";
            stage.Detail = "";
        }
    });

    private void Stage(int index, string state, string detail) => OnUi(() =>
    {
        Stages[index].State = state;
        Stages[index].Detail = detail;
    });
}
