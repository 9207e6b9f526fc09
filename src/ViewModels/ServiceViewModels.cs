using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Dalvidex.Core;

namespace Dalvidex.ViewModels;

/// <summary>Zeile eines Dienstes. An = deaktiviert. Ein Klick ruft <see cref="OnChange"/>, <see cref="SetFromScan"/> nicht.</summary>
public sealed class ServiceViewModel : ObservableObject
{
    private bool _isDisabled, _isBusy;

    public ServiceViewModel(ServiceEntry entry) => Entry = entry;

    public ServiceEntry Entry { get; }
    public Action<ServiceViewModel, bool>? OnChange { get; set; }

    public string Name => Loc.Catalog(Entry.Id, "t", Entry.Name);
    public string Description => Loc.Catalog(Entry.Id, "d", Entry.Description);
    public string ServiceName => Entry.ServiceName;
    public string Category => Entry.Category;
    public int Level => Entry.Level;
    public string LevelText => Level switch { 1 => Loc.T("presetMin"), 2 => Loc.T("presetMid"), _ => Loc.T("presetMax") };

    public bool IsDisabled
    {
        get => _isDisabled;
        set
        {
            if (_isDisabled == value) return;
            _isDisabled = value;
            RaiseState();
            OnChange?.Invoke(this, value);
        }
    }

    public void SetFromScan(bool disabled)
    {
        _isDisabled = disabled;
        RaiseState();
    }

    /// <summary>Dienst auf diesem System installiert (im Vorschau-Modus immer).</summary>
    public bool Available => !Platform.Win || Reg.KeyExists(@"HKLM\SYSTEM\CurrentControlSet\Services\" + ServiceName);
    public bool Missing => !Available;
    public string MissingLabel => Loc.T("notPresent");

    public bool IsBusy { get => _isBusy; set { if (Set(ref _isBusy, value)) Raise(nameof(CanToggle)); } }
    public bool CanToggle => !IsBusy && Available;

    public bool HasRisk => Entry.Risk != TweakRisk.None;
    public string RiskLabel => Loc.T("hint");
    public IBrush RiskBg => Palette.WarnSurface;
    public IBrush RiskBorder => Palette.WarnLine;
    public IBrush RiskFg => Palette.Warn;

    public string StateText => IsDisabled ? Loc.T("disabled") : Loc.T("on");

    private void RaiseState()
    {
        Raise(nameof(IsDisabled)); Raise(nameof(StateText)); Raise(nameof(Missing)); Raise(nameof(CanToggle));
    }

    public void RaiseLoc()
    {
        foreach (var n in new[] { nameof(Name), nameof(Description), nameof(LevelText), nameof(MissingLabel), nameof(RiskLabel), nameof(StateText) })
            Raise(n);
    }
}

/// <summary>Schalter einer Dienstgruppe; sein Stand folgt den Mitgliedern (<see cref="SyncFromMembers"/>).</summary>
public sealed class ServiceBundleViewModel : ObservableObject
{
    private readonly ServiceBundle _bundle;
    private bool _isOn, _isBusy;

    public ServiceBundleViewModel(ServiceBundle bundle, List<ServiceViewModel> members)
    {
        _bundle = bundle;
        Members = members;
        SyncFromMembers();
    }

    public string Id => _bundle.Id;
    public List<ServiceViewModel> Members { get; }
    public Action<ServiceBundleViewModel, bool>? OnChange { get; set; }

    public string Title => Loc.Catalog(Id, "t", _bundle.Title);
    public string Description => Loc.Catalog(Id, "d", _bundle.Description);
    public string SectionLabel => Loc.T("svcBundles");
    public Geometry Icon => Icons.Get(_bundle.Icon);
    public bool HasRisk => _bundle.Risk != TweakRisk.None;

    /// <summary>An = alle vorhandenen Mitglieder deaktiviert.</summary>
    public bool IsOn
    {
        get => _isOn;
        set
        {
            if (_isOn == value) return;
            _isOn = value;
            RaiseState();
            OnChange?.Invoke(this, value);
        }
    }

    public void SyncFromMembers()
    {
        var present = Members.Where(m => m.Available).ToList();
        _isOn = present.Count > 0 && present.All(m => m.IsDisabled);
        RaiseState();
    }

    public bool IsBusy { get => _isBusy; set { if (Set(ref _isBusy, value)) Raise(nameof(CanToggle)); } }
    public bool CanToggle => !IsBusy && Members.Count > 0;

    private int DisabledCount => Members.Count(m => m.IsDisabled);
    public string StateText => _isOn ? Loc.T("disabled") : DisabledCount > 0 ? Loc.T("partial") : Loc.T("on");
    public IBrush StateBrush => _isOn ? Palette.Accent : DisabledCount > 0 ? Palette.Warn : Palette.Neutral;

    private void RaiseState()
    {
        Raise(nameof(IsOn)); Raise(nameof(StateText)); Raise(nameof(StateBrush));
    }

    public void RaiseLoc()
    {
        Raise(nameof(Title)); Raise(nameof(Description)); Raise(nameof(SectionLabel)); Raise(nameof(StateText));
    }
}

/// <summary>Karte einer Store-App. An = installiert; ausschalten entfernt sie.</summary>
public sealed class DebloatViewModel : ObservableObject
{
    private readonly DebloatApp _app;
    private bool _isInstalled, _isBusy;

    public DebloatViewModel(DebloatApp app) => _app = app;

    public string Id => _app.Id;
    public string Package => _app.Package;
    public int Level => _app.Level;
    public string Name => Loc.Catalog(Id, "t", _app.Name);
    public string Description => Loc.Catalog(Id, "d", _app.Description);
    public string LevelText => Level switch { 1 => Loc.T("safe"), 2 => Loc.T("advanced"), _ => Loc.T("caution") };
    public Action<DebloatViewModel, bool>? OnChange { get; set; }

    public bool IsInstalled
    {
        get => _isInstalled;
        set
        {
            if (_isInstalled == value) return;
            _isInstalled = value;
            RaiseState();
            OnChange?.Invoke(this, value);
        }
    }

    public void SetFromScan(bool installed)
    {
        _isInstalled = installed;
        RaiseState();
    }

    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
    public string StateText => IsInstalled ? Loc.T("installed") : Loc.T("removed");
    public IBrush StateBrush => IsInstalled ? Palette.Accent : Palette.Muted;

    private void RaiseState()
    {
        Raise(nameof(IsInstalled)); Raise(nameof(StateText)); Raise(nameof(StateBrush));
    }

    public void RaiseLoc()
    {
        Raise(nameof(Name)); Raise(nameof(Description)); Raise(nameof(LevelText)); Raise(nameof(StateText));
    }
}
