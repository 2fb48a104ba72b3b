/*
 * Carries one message of the open context as ready-to-show values: target message, role text and
 * brush, chip, token text, body and opacity, all fixed once through init.
 */
using System.Windows.Media;
using QuaraRo.Models;

namespace QuaraRo.ViewModels;

/// <summary>Uma mensagem do contexto, já formatada para a lista do painel "Contexto".</summary>
public sealed class ItemContexto
{
    public Mensagem? Alvo { get; init; }
    public string Papel { get; init; } = "";
    public Brush CorPapel { get; init; } = Brushes.White;
    public string Chip { get; init; } = "";
    /// <summary>
    /// Derived from Chip, so leaving Chip empty hides the chip.
    /// </summary>
    public bool TemChip => Chip.Length > 0;
    public string Tokens { get; init; } = "";
    public string Texto { get; init; } = "";
    public double Opacidade { get; init; } = 1;
}
