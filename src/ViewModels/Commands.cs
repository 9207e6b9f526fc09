using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Dalvidex.ViewModels;

/// <summary>Befehl für eine Aktion, mit oder ohne Befehlsparameter.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _run;

    public RelayCommand(Action run) => _run = _ => run();
    public RelayCommand(Action<object?> run) => _run = run;

    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _run(parameter);
}

/// <summary>
/// Befehl für eine asynchrone Aufgabe. Solange sie läuft, startet kein zweiter Lauf;
/// eine Ausnahme geht an <see cref="ErrorHandler"/>.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<object?, Task> _run;
    private bool _running;

    /// <summary>Empfänger fehlgeschlagener Läufe (die App protokolliert und meldet sie).</summary>
    public static Action<Exception>? ErrorHandler { get; set; }

    public AsyncCommand(Func<Task> run) => _run = _ => run();
    public AsyncCommand(Func<object?, Task> run) => _run = run;

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_running;

    public async void Execute(object? parameter)
    {
        if (_running) return;
        _running = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await _run(parameter); }
        catch (Exception ex) { ErrorHandler?.Invoke(ex); }
        finally
        {
            _running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
