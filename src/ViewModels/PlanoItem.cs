/*
 * PlanoLinha is one feature line of a plan card: an icon key, a text and an optional subtitle.
 * PlanoItem is one card whose name, price, lines and brushes are fixed at creation. Only Atual
 * changes afterwards, and changing it also changes the button label.
 */
using System.Windows;
using System.Windows.Media;

namespace QuaraRo.ViewModels;

/// <summary>Uma linha da comparação de planos, com o ícone desenhado em caminho (Path).</summary>
public sealed record PlanoLinha(string Icone, string Texto, string? Sub = null)
{
    public bool TemSub => Sub is not null;
}

/// <summary>
/// Um cartão da tabela de planos. Os pincéis já saem congelados no catálogo
/// estático, que é só leitura depois de montado.
/// </summary>
public sealed class PlanoItem : ObservableObject
{
    private bool _atual;

    public required string Nome { get; init; }
    /// <summary>Rótulo curto do botão de escolha, ex.: "Selecionar Go".</summary>
    public required string Curto { get; init; }
    public required string Preco { get; init; }
    public bool PrecoRiscado { get; init; }
    public required IReadOnlyList<PlanoLinha> Linhas { get; init; }
    public double EspessuraBorda { get; init; } = 2;

    public required Brush Borda { get; init; }
    /// <summary>
    /// Rebuilt from EspessuraBorda on each read; that value is init-only, so no change notice is
    /// needed.
    /// </summary>
    public Thickness Espessura => new(EspessuraBorda);
    public required Brush Fundo { get; init; }
    public required Brush CorBotao { get; init; }

    /// <summary>Marca o plano em uso e troca o rótulo do botão de escolha.</summary>
    public bool Atual
    {
        get => _atual;
        // TextoBotao is re-announced only when Definir reports a real change, so setting the same
        // value again raises no events.
        set { if (Definir(ref _atual, value)) Avisar(nameof(TextoBotao)); }
    }

    /// <summary>
    /// Example: with Curto "X", a card not in use shows "Selecionar X".
    /// </summary>
    public string TextoBotao => Atual ? "Plano atual" : "Selecionar " + Curto;
}
