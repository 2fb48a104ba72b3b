/*
 * One search hit: the conversation, its title and the matching snippet split into before, match
 * and after; an empty match turns TemTrecho off.
 */
using QuaraRo.Models;

namespace QuaraRo.ViewModels;

/// <summary>Uma conversa do resultado da busca, com o trecho que fez casar.</summary>
public sealed class ResultadoPesquisa
{
    public Conversa? Conversa { get; init; }
    public string Titulo { get; init; } = "";
    public string Antes { get; init; } = "";
    public string Achado { get; init; } = "";
    public string Depois { get; init; } = "";
    public bool TemTrecho => Achado.Length > 0;
}
