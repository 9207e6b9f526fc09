/*
 * Sets up the desktop application with a layered crash path. Global handlers log unhandled,
 * unobserved-task and UI-thread exceptions, and ReportFatal writes a crash report to the
 * executable's folder or to a fallback folder. Initialize installs these handlers before loading
 * styles. OnFrameworkInitializationCompleted then builds the main window and falls back to an
 * error window if that throws. It also hooks a time-limited ACL restore to exit and starts
 * StartupGuard, which checks later that some window actually appeared.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Dalvidex.Core;
using Dalvidex.ViewModels;
using Dalvidex.Views;

namespace Dalvidex;

public class App : Application
{
    public override void Initialize()
    {
        // Installed first so that the handlers are already in place while the XAML styles load.
        InstallCrashGuards();
        try
        {
            AvaloniaXamlLoader.Load(this);
            // A missing sidebar background is only logged, and startup continues without it.
            if (!Avalonia.Platform.AssetLoader.Exists(
                    new System.Uri("avares://TweakCore/Assets/sidebar-glass.jpg")))
                Log.Write("Hintergrundbild der Seitenleiste fehlt");
        }
        catch (System.Exception ex)
        {
            // A style loading failure is reported but not rethrown, so startup carries on.
            ReportFatal("Stilvorlagen konnten nicht geladen werden", ex);
        }
    }

    private static void InstallCrashGuards()
    {
        // Process-wide handler: it always logs the exception object but writes a crash report only
        // when that object is an Exception. It cannot keep the process from terminating.
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Write("FATAL: " + e.ExceptionObject);
            if (e.ExceptionObject is System.Exception ex)
                ReportFatal("Unerwarteter Fehler", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Write("Task-Ausnahme: " + e.Exception);
            // Marking the exception as observed stops it from escalating, so it is only logged.
            e.SetObserved();
        };
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Write("UI-Ausnahme: " + e.Exception);
            // Setting Handled keeps the dispatcher running, so UI exceptions are logged and
            // swallowed instead of ending the app.
            e.Handled = true;
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
        {
            // Stays null if anything in the try throws, and that null selects explicit shutdown
            // below.
            MainWindow? main = null;
            try
            {
                // Runs before the window is built; an exception here takes the same failure path
                // as a window construction error.
                AutostartClean.LoadTracked();
                main        = new MainWindow { DataContext = new AppViewModel() };
                life.MainWindow = main;
            }
            catch (System.Exception ex)
            {
                // Ohne fatalen Eintrag wäre der Start nicht nachvollziehbar und
                // das Schließen eine Fehldiagnose.
                ReportFatal("Hauptfenster konnte nicht aufgebaut werden", ex);
                ShowStartupFailure(ex);
            }
            // With no main window, the app keeps running until Shutdown is called explicitly, as
            // the error window's Closed handler does.
            if (main == null) life.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime restore)
            restore.Exit += (_, _) => RestoreAcls();
        base.OnFrameworkInitializationCompleted();
        StartupGuard.Watch();
    }

    private static void ShowStartupFailure(System.Exception ex)
    {
        try
        {
            var err = new Views.StartupErrorWindow(
                "Die Oberfläche konnte nicht aufgebaut werden.", ex);
            err.Show();
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime life)
            {
                // The error window becomes the main window only if none was set.
                life.MainWindow ??= err;
                err.Closed += (_, _) =>
                {
                    // If an orderly shutdown throws, the process is ended with exit code 1.
                    try { life.Shutdown(); }
                    catch { System.Environment.Exit(1); }
                };
            }
        }
        catch (System.Exception e)
        {
            Log.Write("Startfehler-Fenster nicht möglich: " + e.Message);
        }
    }

    /// <summary>
    /// Logging and report writing are each wrapped on their own, so a failing log still lets the
    /// report be written and nothing thrown here reaches the caller. A null exception is recorded
    /// as a placeholder line.
    /// </summary>
    internal static void ReportFatal(string context, System.Exception? ex)
    {
        try { Log.Write("FATAL " + context + ": " + ex); }
        catch { }
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Galtetro Tweaks 1.3.3");
            sb.AppendLine("Zeit:    " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("System:  " + System.Environment.OSVersion + " / .NET "
                          + System.Environment.Version);
            sb.AppendLine("Ursache: " + context);
            sb.AppendLine();
            sb.AppendLine(ex?.ToString() ?? "(keine Ausnahme angegeben)");
            sb.AppendLine();
            // SafeLogPath turns a failing path lookup into fixed text instead of aborting the
            // report.
            sb.AppendLine("Protokoll: " + SafeLogPath());
            System.IO.File.WriteAllText(CrashFile, sb.ToString());
        }
        catch { }
    }

    private static string SafeLogPath()
    {
        try { return Paths.LogFile; }
        catch { return "nicht verfügbar"; }
    }

    /// <summary>
    /// Resolved on every read: the executable's folder if a probe file can be written there,
    /// otherwise the data folder, and the temp folder if that lookup throws.
    /// </summary>
    internal static string CrashFile
    {
        get
        {
            try
            {
                string? exe = System.Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                {
                    string? dir = System.IO.Path.GetDirectoryName(exe);
                    if (!string.IsNullOrEmpty(dir) && IsWritable(dir))
                        return System.IO.Path.Combine(dir, "startfehler.txt");
                }
            }
            catch { }
            try { return System.IO.Path.Combine(Paths.DataDir, "startfehler.txt"); }
            catch { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "startfehler.txt"); }
        }
    }

    private static bool IsWritable(string dir)
    {
        try
        {
            // A random name avoids clashing with an existing file, and the probe is deleted right
            // after writing.
            string t = System.IO.Path.Combine(dir, ".write-"
                       + System.Guid.NewGuid().ToString("N") + ".tmp");
            System.IO.File.WriteAllText(t, "x");
            System.IO.File.Delete(t);
            return true;
        }
        catch { return false; }
    }

    // Beim Schließen werden gesperrte Einträge wiederhergestellt.
    private static void RestoreAcls()
    {
        // Waits at most 4000 ms so exit is not held up indefinitely; the undo task may still be
        // running when the wait returns. Exceptions from the undo surface through Wait and are
        // logged.
        try { Task.Run(() => Acl.Undo()).Wait(4000); }
        catch (System.Exception ex) { Log.Write("Acl.Undo: " + ex.Message); }
    }
}
