using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TweakCore.Tests.TestSetup))]
// Sprache, Stufe und Lizenz sind prozessweit: die Tests laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TweakCore.Tests;

/// <summary>
/// Jeder Testlauf bekommt ein eigenes Profil (Datenordner, Log, Sitzung im Temp-Ordner);
/// die Oberflächentests laufen mit der App des Programms auf der Headless-Plattform.
/// </summary>
public static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "galtetro-tests-" + Environment.ProcessId);
        // GetFolderPath meldet die Ordner nur, wenn es sie gibt.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Dalvidex.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Wurzel des Projekts (für die Stand-ins unter stubs/).</summary>
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "GaltetroTweaks.slnx"))) dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Projektwurzel nicht gefunden");
        }
    }

    /// <summary>Setzt die Version, die der Lizenz-Stand-in meldet, und stellt sie danach wieder her.</summary>
    public static IDisposable StandInSettings(string json)
    {
        var file = Path.Combine(RepoRoot, "stubs", "license-server", "settings.json");
        var before = File.ReadAllText(file);
        File.WriteAllText(file, json);
        return new Restore(() => File.WriteAllText(file, before));
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
