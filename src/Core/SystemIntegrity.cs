/*
 * Runs three Windows disk and image checks (chkdsk /scan, DISM RestoreHealth and sfc /scannow),
 * each of which returns Skip without activation or outside Windows. Each check turns the tool's
 * exit code and English or German output phrases into a StepState and a localized detail. Timeouts
 * and failed starts become Fail, with code -1. Every outcome except Skip passes through Finish,
 * which logs it and stores a trimmed tail of the output. The three methods share no state, so
 * callers can run them in any order.
 */
namespace Dalvidex.Core;

public static class SystemIntegrity
{
    public enum StepState { Ok, Note, Fail, Skip }

    public readonly record struct StepResult(string Id,
                                             StepState State,
                                             string Detail,
                                             int Code,
                                             string Raw = "")
    {
        /// <summary>
        /// Note, meaning issues were reported or repaired, also counts as Ok, so only Fail and Skip
        /// are false.
        /// </summary>
        public bool Ok => State is StepState.Ok or StepState.Note;
    }

    /// Die Läufe dürfen lang dauern (volle DISM-Prüfung bis 50 Minuten).
    private const int DismTimeout = 50 * 60 * 1000;
    /// <summary>
    /// The timeouts are in milliseconds: sfc gets 40 minutes (2,400,000 ms) and chkdsk 20 minutes.
    /// </summary>
    private const int SfcTimeout = 40 * 60 * 1000;
    private const int ChkDskTimeout = 20 * 60 * 1000;

    /// <summary>Online-Dateisystemscan des Systemlaufwerks per ChkDsk
    /// (<c>/scan</c>). Nur Diagnose, keine Reparatur.</summary>
    public static StepResult ChkDsk()
    {
        if (!License.RequireActivated()) return Skip("chkdsk");
        if (!Platform.Win) return Skip("chkdsk");
        string drive = SystemDrive();
        var run = ConsoleRun.Run("chkdsk.exe", $"{drive} /scan", ChkDskTimeout);
        // The timeout check comes first, and an exit code of -1 is then treated as a failed start.
        if (run.TimedOut) return Fail("chkdsk", Loc.T("intChkTimeout"), -1);
        if (run.Code == -1) return Fail("chkdsk", StartFailed(run), -1);

        bool clean = run.HasAny("found no problems",
                                "keine Probleme gefunden",
                                "no further action is required",
                                "keine weitere Aktion erforderlich");
        bool issues = run.HasAny("found problems",
                                 "hat Probleme gefunden",
                                 "problems were found",
                                 "es wurden Probleme gefunden");
        // The arms are checked in order. Code 0 is always clean, code 1 counts as clean only if a
        // clean phrase matched and otherwise as issues, and code 2 always means issues. Any other
        // code is judged by its text, with clean taking precedence over issues; for example, code
        // 5 followed by "found no problems" gives Ok. Code 3 and unrecognized output both end up
        // as Fail.
        var (state, detailKey) = run.Code switch
        {
            0 => (StepState.Ok, "intChkClean"),
            1 when clean => (StepState.Ok, "intChkClean"),
            1 => (StepState.Note, "intChkIssues"),
            2 => (StepState.Note, "intChkIssues"),
            _ when clean => (StepState.Ok, "intChkClean"),
            _ when issues => (StepState.Note, "intChkIssues"),
            3 => (StepState.Fail, "intChkUnknown"),
            _ => (StepState.Fail, "intChkUnknown")
        };
        return Finish("chkdsk", state, Loc.T(detailKey), run);
    }

    private static string SystemDrive()
    {
        // Only the first two characters are used: "d:" becomes "D:" and "E:\" becomes "E:", while
        // an empty value, a non-letter or a missing colon falls back to "C:".
        var raw = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").Trim();
        if (raw.Length < 2 || raw[1] != ':') return "C:";
        char c = char.ToUpperInvariant(raw[0]);
        return c is >= 'A' and <= 'Z' ? $"{c}:" : "C:";
    }

    /// <summary>Führt DISM /Online /Cleanup-Image /RestoreHealth aus.</summary>
    public static StepResult Dism()
    {
        if (!License.RequireActivated()) return Skip("dism");
        if (!Platform.Win) return Skip("dism");
        var run = ConsoleRun.Run("Dism.exe",
                                 "/Online /Cleanup-Image /RestoreHealth",
                                 DismTimeout);
        if (run.TimedOut) return Fail("dism", Loc.T("intDismTimeout"), -1);
        if (run.Code == -1) return Fail("dism", StartFailed(run), -1);

        bool repaired = run.HasAny("restore operation completed successfully",
                                   "wiederherstellung wurde erfolgreich abgeschlossen",
                                   "der vorgang wurde erfolgreich beendet",
                                   "operation completed successfully");
        bool clean = run.HasAny("no component store corruption detected",
                                "keine komponentenspeicherbeschaedigung erkannt",
                                // …mit Umlaut: Variante mit „ä"
                                "keine komponentenspeicherbeschädigung erkannt");
        bool failed = run.HasAny("error: 0x", "fehler: 0x",
                                 "0x800f081f", "0x800f0906",
                                 "the source files could not be found",
                                 "die quelldateien konnten nicht gefunden werden");
        // For exit code 0, a failure phrase beats a clean phrase and a clean phrase beats a
        // repaired phrase, and code 0 with no phrase counts as clean. Code 3010 gives a restart
        // note, and every other code is Fail.
        var (state, detailKey) = run.Code switch
        {
            0 when failed => (StepState.Fail, "intDismError"),
            0 when clean => (StepState.Ok, "intDismClean"),
            0 when repaired => (StepState.Note, "intDismRepaired"),
            0 => (StepState.Ok, "intDismClean"),
            3010 => (StepState.Note, "intDismRestart"),
            _ => (StepState.Fail, "intDismError")
        };
        // Loc.F receives the exit code, so every DISM detail text can include it.
        return Finish("dism", state,
                      Loc.F(detailKey, run.Code), run);
    }

    /// <summary>Führt sfc /scannow aus.</summary>
    public static StepResult Sfc()
    {
        if (!License.RequireActivated()) return Skip("sfc");
        if (!Platform.Win) return Skip("sfc");
        var run = ConsoleRun.Run("sfc.exe", "/scannow", SfcTimeout);
        if (run.TimedOut) return Fail("sfc", Loc.T("intSfcTimeout"), -1);
        if (run.Code == -1) return Fail("sfc", StartFailed(run), -1);

        // Neben dem Exit-Code werden die üblichen Ergebnisphrasen
        // (englisch und deutsch) ausgewertet.
        bool clean = run.HasAny("did not find any integrity violations",
                                "keine integritätsverletzungen gefunden");
        bool repaired = run.HasAny("successfully repaired them",
                                   "erfolgreich repariert");
        bool partial = run.HasAny("unable to fix some of them",
                                  "nicht reparieren",
                                  "konnte einige davon jedoch nicht reparieren");
        // In the chain below, output phrases are checked before the exit code. The order is clean,
        // then repaired without partial, then partial, then blocked, and only when nothing matched
        // does code 0 give Ok with the no-text detail while any other code gives the blocked Fail.
        bool blocked = run.HasAny("could not perform the requested operation",
                                  "konnte den angeforderten vorgang nicht ausführen",
                                  "could not start the repair service",
                                  "konnte den reparaturdienst nicht starten",
                                  "system repair pending",
                                  "es steht eine Systemreparatur aus");
        (StepState state, string detailKey) = clean
            ? (StepState.Ok, "intSfcClean")
            : repaired && !partial
            ? (StepState.Note, "intSfcRepaired")
            : partial
            ? (StepState.Note, "intSfcPartial")
            : blocked
            ? (StepState.Fail, "intSfcBlocked")
            : run.Code == 0
            ? (StepState.Ok, "intSfcNoText")
            : (StepState.Fail, "intSfcBlocked");
        return Finish("sfc", state, Loc.T(detailKey), run);
    }

    /// <summary>
    /// Skip results carry code 0 and, because they bypass Finish, are not logged.
    /// </summary>
    private static StepResult Skip(string id)
        => new(id, StepState.Skip, Loc.T("intSkipped"), 0);

    /// <summary>
    /// The default ConsoleResult has no Text, so timeout and start failures are logged with an
    /// empty Raw value and only the given code.
    /// </summary>
    private static StepResult Fail(string id, string detail, int code)
        => Finish(id, StepState.Fail, detail, default(ConsoleResult) with { Code = code });

    private static string StartFailed(ConsoleResult result)
        => Loc.F("intNoStart", string.IsNullOrEmpty(result.Text) ? "" : result.Text);

    private static StepResult Finish(string id,
                                     StepState state,
                                     string detail,
                                     ConsoleResult result)
    {
        // A missing Text becomes "", so the length check and the slicing are always safe to run.
        string raw = result.Text ?? "";
        // Gekürzt mitschreiben: die volle DISM-Ausgabe ist lang.
        if (raw.Length > 300) raw = raw[^300..];
        Log.Write($"Integrity {id}: exit {result.Code}, {state} – {detail}" +
                  (raw.Length > 0 ? " | " + raw : ""));
        return new StepResult(id, state, detail, result.Code, raw);
    }
}
