/*
 * Guards against a start that produced no window. Six seconds after Watch is called, a one-shot
 * dispatcher timer checks whether any desktop window is visible or a main window is set. If
 * neither is true, it logs and reports the failure. When Platform.Win holds, it then shows
 * StartupErrorWindow, which closes itself after 20 seconds and exits with code 1; otherwise, or if
 * that window fails, the process exits at once.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Dalvidex.Core;
using Dalvidex.Views;

namespace Dalvidex;

internal static class StartupGuard
{
    private const int WindowWaitMs = 6000;

    public static void Watch()
    {
        try
        {
            // Only the classic desktop lifetime has windows to inspect, so other lifetimes get no
            // guard.
            if (Application.Current?.ApplicationLifetime
                    is not IClassicDesktopStyleApplicationLifetime desktop) return;
            var timer = new DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(WindowWaitMs),
            };
            timer.Tick += (_, _) =>
            {
                // Stopped first so the check runs only once.
                timer.Stop();
                try
                {
                    bool visible = false;
                    foreach (var w in desktop.Windows)
                        if (w.IsVisible) { visible = true; break; }
                    if (visible) return;
                    // A set main window counts as started even if it is not yet visible.
                    if (desktop.MainWindow != null) return;
                    Abort("Kein Fenster aufgebaut – die Anwendung wird beendet.");
                }
                catch (System.Exception ex)
                {
                    Log.Write("Startwächter: " + ex.Message);
                }
            };
            timer.Start();
            Log.Write($"Startwächter aktiv ({WindowWaitMs} ms)");
        }
        catch (System.Exception ex)
        {
            Log.Write("Startwächter konnte nicht gesetzt werden: " + ex.Message);
        }
    }

    private static void Abort(string detail)
    {
        Log.Write("FATAL " + detail);
        try { App.ReportFatal(detail, null); } catch { }
        try { if (Platform.Win && ShowMessage(detail)) return; }
        catch (System.Exception ex) { Log.Write("Startfehler-Hinweis: " + ex.Message); }
        // Reached when the message window was not shown, so the exit happens right away with code
        // 1.
        System.Environment.Exit(1);
    }

    // Eigenes Fenster statt MessageBox, damit die Meldung vor dem Beenden
    // sichtbar bleibt.
    private static bool ShowMessage(string detail)
    {
        try
        {
            var window = new StartupErrorWindow(detail, null);
            window.Show();
            var close = new DispatcherTimer
            {
                Interval = System.TimeSpan.FromSeconds(20),
            };
            close.Tick += (_, _) =>
            {
                close.Stop();
                window.Close();
            };
            close.Start();
            // Whether the user closes the window or the 20-second timer does, the process ends
            // with code 1.
            window.Closed += (_, _) => System.Environment.Exit(1);
            return true;
        }
        catch (System.Exception ex)
        {
            Log.Write("Startfehler-Fenster nicht möglich: " + ex.Message);
            return false;
        }
    }
}
