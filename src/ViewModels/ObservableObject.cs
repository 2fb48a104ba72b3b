/*
 * Gives view models change notification. Definir stores a value and raises PropertyChanged with
 * the caller's property name, and Avisar raises it directly for derived properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuaraRo.ViewModels;

/// <summary>Base simples de INotifyPropertyChanged.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Avisar([CallerMemberName] string? propriedade = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propriedade));

    protected bool Definir<T>(ref T campo, T valor, [CallerMemberName] string? propriedade = null)
    {
        // If the value is equal, the field is left alone and false is returned, so callers raise
        // extra notices only on real changes.
        if (EqualityComparer<T>.Default.Equals(campo, valor))
            return false;
        campo = valor;
        Avisar(propriedade);
        return true;
    }
}
