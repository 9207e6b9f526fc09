using Avalonia.Media;
using Dalvidex.Core;

namespace Dalvidex.ViewModels;

/// <summary>Ein Eintrag der Seitenleiste. <see cref="PageId"/> ist der Bereich, den <see cref="Tier"/> freigibt.</summary>
public sealed class NavItem : ObservableObject
{
    private string _title = "";
    private bool _isSelected, _isLocked;
    private string? _badgeValue;

    public string Title { get => _title; set => Set(ref _title, value); }
    public string IconKey { get; init; } = "";
    public Geometry Icon => Icons.Get(IconKey);
    public string Kind { get; init; } = "";
    public string? Arg { get; init; }

    /// <summary>Gruppen zählen zu ihrer Maßnahmen-Seite, alle anderen heißen wie ihre Art.</summary>
    public string PageId => Kind == "group" ? Tier.PageOfGroup(Arg ?? "") : Kind;

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public bool IsLocked
    {
        get => _isLocked;
        set { if (Set(ref _isLocked, value)) { Raise(nameof(ShowLock)); Raise(nameof(LockHint)); Raise(nameof(HasBadge)); } }
    }

    /// <summary>PRO-Kennzeichen einer gesperrten Seite.</summary>
    public bool ShowLock => IsLocked;
    public string? LockHint => IsLocked ? Loc.T("tierLocked") : null;

    /// <summary>Klickbar bleibt auch eine gesperrte Seite: der Klick erklärt die Sperre.</summary>
    public bool IsAvailable => true;

    /// <summary>Anzahl der Schalter der Gruppe.</summary>
    public string? BadgeValue
    {
        get => _badgeValue;
        set { if (Set(ref _badgeValue, value)) { Raise(nameof(Badge)); Raise(nameof(HasBadge)); } }
    }
    public string Badge => BadgeValue ?? "";
    public bool HasBadge => !IsLocked && !string.IsNullOrEmpty(BadgeValue);
}
