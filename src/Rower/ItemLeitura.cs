/*
 * A reading node's settings as loaded by CarregadorRower: every string defaults to empty, Regras
 * keeps the JSON pair order, and Casos keeps the last value for a repeated key.
 */
namespace QuaraRo.Rower;

/// <summary>
/// Nó de leitura. JSON: l: {t:tipo, r:[[regex,sub]...], a:antes,
/// c:cabec, k:{chave:resposta}, p:padrão, z:classificador}.
/// </summary>
public sealed class ItemLeitura
{
    public string Tipo { get; init; } = "";
    /// <summary>Pares (padrão de leitura, substituição).</summary>
    public List<(string Padrao, string Subst)> Regras { get; init; } = new();
    public string Antes { get; init; } = "";
    /// <summary>Cabeçalho do nó de leitura.</summary>
    public string Cab { get; init; } = "";
    /// <summary>Chave → resposta pronta.</summary>
    public Dictionary<string, string> Casos { get; init; } = new();
    public string Padrao { get; init; } = "";
    public string Classificador { get; init; } = "";
}
