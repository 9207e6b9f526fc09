using System.Runtime.CompilerServices;

namespace TweakCore.Tests;

/// <summary>Jeder Testlauf bekommt ein eigenes Profil: Datenordner, Log und Sitzung liegen im Temp-Ordner.</summary>
internal static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "galtetro-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }
}
