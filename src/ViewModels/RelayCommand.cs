/*
 * Adapts an action and an optional predicate to ICommand, passing the command parameter to both.
 */
using System.Windows.Input;

namespace QuaraRo.ViewModels;

/// <summary>ICommand simples no lugar da biblioteca do RelayCommand.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _executar;
    private readonly Func<object?, bool>? _podeExecutar;

    public RelayCommand(Action<object?> executar, Func<object?, bool>? podeExecutar = null)
    {
        _executar = executar;
        _podeExecutar = podeExecutar;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Handlers are attached to WPF's CommandManager, so bound controls query CanExecute again
        // whenever it suggests a requery.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate, the command is always executable.
    /// </summary>
    public bool CanExecute(object? parametro) => _podeExecutar?.Invoke(parametro) ?? true;
    public void Execute(object? parametro) => _executar(parametro);
}
