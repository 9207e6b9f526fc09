/*
 * Reports a startup failure: the constructor loads the layout, fills the detail text with the
 * message and any exception, and shows the log path; buttons open the log folder or close the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dalvidex.Core;
using System;
using System.Diagnostics;
using System.IO;

namespace Dalvidex.Views;

public partial class StartupErrorWindow : Window
{
    public StartupErrorWindow()
        : this("Unbekannter Startfehler.", null)
    {
    }

    public StartupErrorWindow(string detail, Exception exception)
    {
        // Must run before FindControl, since the named controls exist only once the layout is
        // loaded.
        AvaloniaXamlLoader.Load(this);

        string text = detail;
        if (exception != null)
            text += Environment.NewLine + Environment.NewLine + exception;

        this.FindControl<SelectableTextBlock>("DetailText").Text = text;
        this.FindControl<TextBlock>("LogPathText").Text = SafeLogPath();
    }

    private static string SafeLogPath()
    {
        try
        {
            // If reading Paths.LogFile throws, the catch shows a fallback label so the window
            // still opens.
            return "Protokoll: " + Paths.LogFile;
        }
        catch
        {
            return "Protokoll: nicht verfügbar";
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string folder = Path.GetDirectoryName(Paths.LogFile);
            // UseShellExecute lets the system open the folder in its file manager.
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("Startfehler-Fenster: " + ex.Message);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
