/*
 * Wraps one model for the picker: most properties read straight through to the model, while
 * Liberado and Selecionado are the only mutable state and raise change notices through the base
 * class.
 */
using System.Windows;
using System.Windows.Input;
using QuaraRo.Models;
using QuaraRo.Services;

namespace QuaraRo.ViewModels;

/// <summary>Uma linha do seletor de modelos com o marcador do que está selecionado.</summary>
public sealed class ModeloItem : ObservableObject
{
    public ModeloItem(Modelo modelo) => Modelo = modelo;

    public Modelo Modelo { get; }
    public string Nome => Modelo.Nome;
    public string Descricao => Modelo.Descricao;
    public string? Aviso => Modelo.Aviso;
    public bool TemAviso => Modelo.Aviso is not null;
    /// <summary>
    /// Cost text is whatever PesoDoModelo returns for the model's token cost.
    /// </summary>
    public string CustoTexto => MeltevelTokens.PesoDoModelo(Modelo.CustoTokens);

    public bool TemPlanoMinimo => Modelo.PlanoMinimo is not null;

    /// <summary>
    /// Plan names are joined with " e ", so ["A", "B"] shows as "A e B"; without a minimum plan the
    /// text is empty.
    /// </summary>
    public string PlanoTexto =>
        Modelo.PlanoMinimo is not null ? string.Join(" e ", Modelo.PlanoMinimo) : "";

    public bool Principal => Modelo.Principal;

    /// <summary>
    /// Rows start unlocked until something sets this to false.
    /// </summary>
    private bool _liberado = true;
    public bool Liberado { get => _liberado; set => Definir(ref _liberado, value); }

    public ICommand? Escolher { get; set; }

    private bool _selecionado;
    public bool Selecionado { get => _selecionado; set => Definir(ref _selecionado, value); }
}
