using Avalonia.Media;

namespace Dalvidex.ViewModels;

/// <summary>Die Zustandsfarben der Zeilen und Karten.</summary>
internal static class Palette
{
    private static IBrush B(string c) => new SolidColorBrush(Color.Parse(c));
    public static readonly IBrush Accent = B("#3B82F6"), AccentSurface = B("#142033"), Warn = B("#E8B341"),
        WarnSurface = B("#2A2414"), WarnLine = B("#5C4A1E"), Danger = B("#F0736B"), DangerSurface = B("#2C1618"),
        DangerLine = B("#6B2A2C"), Muted = B("#5F6575"), Neutral = B("#8A90A0"), Tile = B("#161A24");
}
