/*
 * Immutable style state for painting a document. Because every property is init-only, changing the
 * style means making a new record (for example with a with-expression), so the parent element's
 * record is never altered. Cor must always be set. Tamanho defaults to 16, the size Css.Tamanho
 * gives for "medium", and Linha defaults to the baseline.
 */
using System.Windows;
using System.Windows.Media;

namespace QuaraRo.Render;

/// <summary>Estado corrente do pintor de documentos: tudo que um run precisa saber para se apresentar.</summary>
internal sealed record Estilo
{
    public bool Negrito { get; init; }
    public bool Italico { get; init; }
    public bool Sublinhado { get; init; }
    public bool Riscado { get; init; }
    public required Brush Cor { get; init; }
    public Brush? Fundo { get; init; }
    /// <summary>Distingue "não há fundo herdado" de "o fundo atual é transparente" no SPAN.</summary>
    public bool FundoAplicado { get; init; }
    public FontFamily? Familia { get; init; }
    public double Tamanho { get; init; } = 16;
    public bool Pre { get; init; }
    public bool Codigo { get; init; }
    public TextAlignment Alinhamento { get; init; }
    public BaselineAlignment Linha { get; init; } = BaselineAlignment.Baseline;
    /// <summary>Margens recolhidas: listas, blocos e células de tabela falam pouco do dono dos parágrafos.</summary>
    public bool Compacto { get; init; }
    /// <summary>Profundidade de listas aninhadas, para a indentação do marcador não acumular por nível.</summary>
    public int NivelLista { get; init; }
}
