using Avalonia.Media;
using Dalvidex.Core;

namespace Dalvidex.ViewModels;

/// <summary>Ein Schritt der Integritätsprüfung oder Bereinigung. Status: idle, run, ok, note, fail, skip.</summary>
public sealed class IntegrityStep : ObservableObject
{
    private string _label = "", _status = "idle", _detail = "";

    public string Id { get; init; } = "";
    public string Label { get => _label; set => Set(ref _label, value); }
    public string Detail { get => _detail; set => Set(ref _detail, value); }

    public string Status
    {
        get => _status;
        set { if (Set(ref _status, value)) { Raise(nameof(StatusText)); Raise(nameof(StatusBrush)); } }
    }

    public string StatusText => Status switch
    {
        "run" => Loc.T("dash_running"), "ok" or "note" => Loc.T("dash_done"),
        "skip" => Loc.T("intSkipped"), "fail" => Loc.T("actionFail"), _ => Loc.T("dash_pending"),
    };

    public IBrush StatusBrush => Status switch
    {
        "ok" => Palette.Accent, "note" or "run" => Palette.Warn, "fail" => Palette.Danger, _ => Palette.Muted,
    };
}

/// <summary>Ein Eintrag der Aktivitätsliste. Kind: ok, info, warn, error.</summary>
public sealed class ActivityItem
{
    public string Time { get; init; } = "";
    public string Text { get; init; } = "";
    public string Kind { get; init; } = "info";
    public IBrush Brush => Kind switch { "ok" => Palette.Accent, "warn" => Palette.Warn, "error" => Palette.Danger, _ => Palette.Neutral };
}

/// <summary>Eine Registry-Sicherung im Sicherungsordner.</summary>
public sealed class BackupItem
{
    public string Name { get; init; } = "";
    public string Date { get; init; } = "";
    public string Size { get; init; } = "";
    public string FullPath { get; init; } = "";
    /// <summary>Nur eigene Registry-Sicherungen lassen sich zurückschreiben.</summary>
    public bool CanRestore => Name.StartsWith("registry-", System.StringComparison.OrdinalIgnoreCase)
                              && Name.EndsWith(".reg", System.StringComparison.OrdinalIgnoreCase);
    public string RestoreTip => Loc.T("restoreTip");
    public string WriteBackLabel => Loc.T("writeBack");
}

/// <summary>Eine Zeile der GameUserSettings-Auswahl.</summary>
public sealed class GusRowVm : ObservableObject
{
    private bool _isOn;
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Value { get; init; } = "";
    public bool IsOn { get => _isOn; set => Set(ref _isOn, value); }
}
