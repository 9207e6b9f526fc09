using System;
using Avalonia.Media;
using Dalvidex.Core;

namespace Dalvidex.ViewModels;

/// <summary>
/// Karte einer Maßnahme. Ein Klick des Anwenders auf <see cref="IsOn"/> ruft den Rückruf;
/// <see cref="SetFromScan"/> setzt den Zustand ohne ihn.
/// </summary>
public sealed class TweakViewModel : ObservableObject
{
    private readonly Action<TweakViewModel, bool> _onToggle;
    private bool _isOn, _isKnown, _isUnavailable, _isBusy, _pendingRestart;

    public TweakViewModel(Tweak model, Action<TweakViewModel, bool> onToggle)
    {
        Model = model;
        _onToggle = onToggle;
    }

    public Tweak Model { get; }
    public string Id => Model.Id;
    public string Group => Model.Group;
    public string Tag => Model.Tag;
    public bool IsAction => Model.IsAction;
    public bool HasPicker => Model.HasPicker;

    public string Title => Loc.Catalog(Id, "t", Model.Title);
    public string Description => Loc.Catalog(Id, "d", Model.Description);

    public bool IsOn
    {
        get => _isOn;
        set
        {
            if (_isOn == value) return;
            _isOn = value;
            RaiseState();
            _onToggle(this, value);
        }
    }

    /// <summary>Zustand aus einem Prüflauf oder nach dem Anwenden; ruft den Rückruf nicht.</summary>
    public void SetFromScan(bool? state, bool unavailable = false)
    {
        _isOn = state == true;
        _isKnown = state != null;
        _isUnavailable = unavailable;
        Raise(nameof(IsKnown));
        Raise(nameof(IsUnavailable));
        RaiseState();
    }

    public bool IsKnown => _isKnown;
    public bool IsUnavailable => _isUnavailable;
    public bool IsBusy { get => _isBusy; set { if (Set(ref _isBusy, value)) RaiseState(); } }

    public bool PendingRestart
    {
        get => _pendingRestart;
        set { if (Set(ref _pendingRestart, value)) RaiseState(); }
    }

    public bool HasWarning => Model.Risk != TweakRisk.None || !string.IsNullOrEmpty(Model.Warning);
    public bool IsDanger => Model.Risk == TweakRisk.Danger;
    public string RiskLabel => IsDanger ? Loc.T("risk") : Loc.T("hint");
    public IBrush RiskBg => IsDanger ? Palette.DangerSurface : Palette.WarnSurface;
    public IBrush RiskBorder => IsDanger ? Palette.DangerLine : Palette.WarnLine;
    public IBrush RiskFg => IsDanger ? Palette.Danger : Palette.Warn;

    public string RestartLabel => Loc.T("restart");
    public bool ShowRestartPending => PendingRestart;
    public bool ShowRestartHint => Model.NeedsRestart && !PendingRestart;

    public string RunLabel => Loc.T("run");
    public string OpenLabel => Loc.T("openSettings");
    public bool CanToggle => !IsBusy && !IsUnavailable;

    public string StateText => IsBusy ? Loc.T("dash_running")
        : IsUnavailable ? Loc.T("notPresent")
        : IsAction ? Loc.T("dash_pending")
        : PendingRestart ? Loc.T("restart")
        : !IsKnown ? Loc.T("unknown")
        : IsOn ? Loc.T("on") : Loc.T("off");

    public IBrush StateBrush => PendingRestart ? Palette.Warn
        : IsUnavailable || (!IsKnown && !IsAction) ? Palette.Muted
        : IsOn || IsAction ? Palette.Accent : Palette.Neutral;

    public Geometry Icon => Icons.Get(Model.Icon);
    public IBrush IconBg => IsOn ? Palette.AccentSurface : Palette.Tile;
    public IBrush IconFg => IsOn ? Palette.Accent : Palette.Neutral;

    private void RaiseState()
    {
        foreach (var n in new[] { nameof(IsOn), nameof(StateText), nameof(StateBrush), nameof(CanToggle), nameof(IconBg),
                                  nameof(IconFg), nameof(ShowRestartPending), nameof(ShowRestartHint) })
            Raise(n);
    }

    /// <summary>Texte nach einem Sprachwechsel neu melden.</summary>
    public void RaiseLoc()
    {
        foreach (var n in new[] { nameof(Title), nameof(Description), nameof(RiskLabel), nameof(RestartLabel), nameof(RunLabel),
                                  nameof(OpenLabel), nameof(StateText) })
            Raise(n);
    }
}
