using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrivoVia;

/// <summary>
/// Estado y comportamiento de la ventana: pantallas, prompts, progreso.
/// </summary>
public partial class VirusViewModel : ObservableObject
{
    // ===== Conocimiento del dispositivo =====

    [ObservableProperty]
    public partial string DeviceModelCode { get; set; }

    [ObservableProperty]
    public partial int DeviceSdk { get; set; }

    [ObservableProperty]
    public partial string DeviceFactsText { get; set; }

    [ObservableProperty]
    public partial string AdbText { get; set; }

    [ObservableProperty]
    public partial bool NeedsAuth { get; set; }

    /// <summary>
    /// Toggle "Mostrar detalles técnicos".
    /// </summary>
    [ObservableProperty]
    private bool showTechnical;

    partial void OnShowTechnicalChanged(bool value)
    {
        OnPropertyChanged(nameof(VisibleLog));
        OnPropertyChanged(nameof(TechnicalToggleText));
    }

    [ObservableProperty]
    public partial bool HasScore { get; set; }

    partial void OnHasScoreChanged(bool value)
    {
        OnPropertyChanged(nameof(ScoreLabel));
        OnPropertyChanged(nameof(ShowCenterStatus));
        OnPropertyChanged(nameof(ShowIdle));
        OnPropertyChanged(nameof(ShowDeviceCard));
        OnPropertyChanged(nameof(ShowScanHint));
    }

    [ObservableProperty]
    public partial int Score { get; set; }

    partial void OnScoreChanged(int value)
    {
        OnPropertyChanged(nameof(ScoreTone));
        OnPropertyChanged(nameof(ScoreLabel));
    }

    [ObservableProperty]
    public partial string MarketName { get; set; }

    partial void OnMarketNameChanged(string value)
    {
        OnPropertyChanged(nameof(HasMarketName));
    }

    // ===== Estado de la ventana =====

    [ObservableProperty]
    public partial string Status { get; set; }

    // Trabajo en curso.
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    partial void OnNeedsAuthChanged(bool value)
    {
        // Needing authorization changes the link caption, detail and tone, as well as the idle,
        // device card and scan hint panels.
        OnPropertyChanged(nameof(ShowIdle));
        OnPropertyChanged(nameof(ShowDeviceCard));
        OnPropertyChanged(nameof(ShowScanHint));
        OnPropertyChanged(nameof(LinkCaption));
        OnPropertyChanged(nameof(LinkDetail));
        OnPropertyChanged(nameof(LinkTone));
    }

    partial void OnIsBusyChanged(bool value)
    {
        // While work is running, CanRun, the work and stage panels, the idle card and the scan
        // hint all change, so each is re-raised here and the commands re-evaluate whether they can
        // run.
        OnPropertyChanged(nameof(CanRun));
        OnPropertyChanged(nameof(ShowWork));
        OnPropertyChanged(nameof(ShowStages));
        OnPropertyChanged(nameof(ShowCenterStatus));
        OnPropertyChanged(nameof(ShowIdle));
        OnPropertyChanged(nameof(ShowDeviceCard));
        OnPropertyChanged(nameof(ShowScanHint));
        NotifyCommands();
    }

    [ObservableProperty]
    public partial int Progress { get; set; }

    [ObservableProperty]
    public partial string ProgressText { get; set; }

    // ===== Superficie "Aplicaciones instaladas" =====

    // Texto de búsqueda.
    [ObservableProperty]
    public partial string Query { get; set; }

    partial void OnQueryChanged(string value)
    {
        ApplyFilter();
    }

    // Chip activo.
    [ObservableProperty]
    public partial string Filter { get; set; }

    partial void OnFilterChanged(string value)
    {
        ApplyFilter();
    }

    // ===== Recuentos por categoría =====

    [ObservableProperty]
    public partial int ThreatCount { get; set; }

    partial void OnThreatCountChanged(int value)
    {
        // Summary is built from all the category counts, so every count change re-raises it; a
        // threat count change also toggles the threat actions.
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ShowThreatActions));
    }

    [ObservableProperty]
    public partial int ReviewCount { get; set; }

    partial void OnReviewCountChanged(int value)
    {
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int UncheckedCount { get; set; }

    partial void OnUncheckedCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasUnchecked));
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int PolicyCount { get; set; }

    partial void OnPolicyCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasPolicy));
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int CleanCount { get; set; }

    partial void OnCleanCountChanged(int value)
    {
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int PuaCount { get; set; }

    partial void OnPuaCountChanged(int value)
    {
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial int AppCount { get; set; }

    partial void OnAppCountChanged(int value)
    {
        OnPropertyChanged(nameof(Summary));
    }

    [ObservableProperty]
    public partial AppRow? Selected { get; set; }

    partial void OnSelectedChanged(AppRow? value)
    {
        // Changing the selection decides whether the per-app actions and the delete button appear,
        // and which commands can execute.
        OnPropertyChanged(nameof(ShowSelectedActions));
        OnPropertyChanged(nameof(ShowDeleteSelected));
        NotifyCommands();
    }

    // Hay que reiniciar.
    [ObservableProperty]
    public partial bool NeedsReboot { get; set; }

    [ObservableProperty]
    public partial bool HasPrompt { get; set; }

    partial void OnHasPromptChanged(bool value)
    {
        // A pending prompt also blocks running, so CanRun and the commands are refreshed whenever
        // the prompt appears or closes.
        OnPropertyChanged(nameof(CanRun));
        NotifyCommands();
    }

    [ObservableProperty]
    public partial string PromptTitle { get; set; }

    [ObservableProperty]
    public partial string PromptBody { get; set; }

    // ===== Clicks del usuario =====

    [RelayCommand]
    private void ToggleTechnical() => ShowTechnical = !ShowTechnical;

    [RelayCommand]
    private void SetView(string v)
    {
        // Switching views always resets the filter mode to "all" and drops the selection, so a
        // previous chip or row never carries over into the new view.
        Filter = "all";
        View = v;
        // The full app list is shown only for the "lista" view; every other view hides it.
        ShowAllApps = v == "lista";
        Selected = null;
        // Runs last, after every field it reads has been set, so the list reflects the new view in
        // one pass.
        ApplyFilter();
    }

    // Respuesta a lo que pide el diálogo.
    [RelayCommand]
    private void Answer(string answer)
    {
        // Does nothing when no prompt is pending, so a stray or repeated click cannot complete the
        // same prompt twice.
        if (_prompt is not { } p) return;
        // The prompt flag is cleared before completing, because clearing it re-enables CanRun and
        // the commands while the waiting code resumes.
        HasPrompt = false;
        p.Complete(answer);
    }
}
