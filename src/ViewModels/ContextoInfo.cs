/*
 * Bundles everything the context panel draws for one conversation as init-only values.
 */
namespace QuaraRo.ViewModels;

/// <summary>O que o painel "Contexto" desenha, calculado a partir da conversa aberta.</summary>
public sealed class ContextoInfo
{
    /// <summary>
    /// Shared default with no window, empty strings, zero fraction and no items, so SemMensagens
    /// reads true.
    /// </summary>
    public static readonly ContextoInfo Vazio = new();

    public bool TemJanela { get; init; }
    public string Modelo { get; init; } = "";
    public string Numeros { get; init; } = "";
    public string Status { get; init; } = "";
    public double Fracao { get; init; }
    public IReadOnlyList<ItemContexto> Itens { get; init; } = Array.Empty<ItemContexto>();
    public bool SemMensagens => Itens.Count == 0;
    public bool PodeCompactar { get; init; }
}
