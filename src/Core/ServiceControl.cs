namespace Dalvidex.Core;

/// <summary>
/// Dienst-Start und -Stopp.
/// </summary>
public static class ServiceControl
{
    /// <summary>Die Ausgangswerte (sc qc START_TYPE-Codes).</summary>
    public const int StartAutomatic = 2;
    public const int StartDemand    = 3;
    public const int StartDisabled  = 4;

    /// <summary>Deaktiviert einen Dienst – zuerst der Diensttyp,
    /// dann der Registry-Wert; stoppt ihn ggf. sofort und legt den Ausgangs-
    /// wert in Shadow-Backup ab.</summary>
    public static bool Disable(string name)
    {
        if (!License.RequireActivated()) return false;   // Pro-Funktion (Service-Tweaks)
        if (!Platform.Win || !Platform.ServiceNameValid(name)) return false;
        string key = $@"HKLM\SYSTEM\CurrentControlSet\Services\{name}";
        if (!Reg.KeyExists(key)) return false;

        int? before = Reg.ReadInt(key, "Start");
        if (before is int b && b != StartDisabled) ServiceState.Save(name, b);
        // Reihenfolge: erst Diensttyp, dann Registry. Damit steht er danach
        // konsistent auf "disabled".
        Shell.Sc($"config \"{name}\" start= disabled");
        Reg.WriteInt(key, "Start", StartDisabled);
        StopNow(name);
        return Reg.ReadInt(key, "Start") == StartDisabled;
    }

    /// <summary>Stellt einen Dienst aus dem Ausgangswert (Aktion|Original)
    /// wieder her; <paramref name="startIfAuto"/> startet ihn, falls auf
    /// „automatisch" zurückgesetzt wird.</summary>
    public static bool Restore(string name, int fallback = StartAutomatic,
                               bool startIfAuto = false)
    {
        if (!License.RequireActivated()) return false;   // Pro-Funktion (Service-Tweaks)
        if (!Platform.Win || !Platform.ServiceNameValid(name)) return false;
        string key = $@"HKLM\SYSTEM\CurrentControlSet\Services\{name}";
        if (!Reg.KeyExists(key)) return false;

        int start = ResolveStart(name, fallback);
        Shell.Sc($"config \"{name}\" start= {TweakFactory.StartTypeArg(start)}");
        Reg.WriteInt(key, "Start", start);
        if (startIfAuto && start == StartAutomatic) Shell.Sc($"start \"{name}\"");
        return Reg.ReadInt(key, "Start") == start;
    }

    /// <summary>Der Ausgangswert, mit dem ein Dienst wiederhergestellt wird.
    /// Fehlt das Shadow-Backup, greift der Fallback; stand der Dienst auf
    /// „deaktiviert", ebenfalls – ein Fallback „deaktiviert" wird dabei
    /// zu „automatisch".</summary>
    public static int ResolveStart(string name, int fallback = StartAutomatic)
    {
        int start = ServiceState.Get(name) ?? fallback;
        if (start == StartDisabled) start = fallback == StartDisabled ? StartAutomatic : fallback;
        return start;
    }

    private static bool IsStopped(string name)
    {
        string q = Shell.Sc($"query \"{name}\"").Output;
        if (string.IsNullOrEmpty(q)) return false;
        return q.IndexOf("STOPPED", StringComparison.OrdinalIgnoreCase) >= 0 ||
               // Fehlercode 1060 = Dienst nicht installiert.
               q.IndexOf("1060", StringComparison.Ordinal) >= 0;
    }

    private static void StopNow(string name)
    {
        if (IsStopped(name)) return;
        Shell.Sc($"stop \"{name}\"");
        // Reagiert der Dienst nicht auf den SCM-Stopp, zusätzlich
        // "net stop /y" versuchen (höchstens vier Sekunden).
        if (IsStopped(name)) return;
        Shell.Run(Path.Combine(Environment.SystemDirectory ?? @"C:\Windows\System32",
                               "net.exe"), $"stop \"{name}\" /y", 4000);
    }
}
