/*
 * One model's conversation data as loaded by CarregadorRower; every list defaults to empty, and
 * Extra is the only field left null when absent.
 */
namespace QuaraRo.Rower;

/// <summary>JSON por trás de cada rower/*.json.</summary>
public sealed class DadosRower
{
    public string Id { get; init; } = "";
    public string Nome { get; init; } = "";
    /// <summary>Frases gatilho da saudação.</summary>
    public List<string> SaudChaves { get; init; } = new();
    public List<string> Saudacoes { get; init; } = new();
    public List<string> Padrao { get; init; } = new();
    public string? Extra { get; init; }
    public List<ItemRower> Itens { get; init; } = new();
}
