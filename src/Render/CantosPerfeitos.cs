/*
 * Once Ativar has run, every Border in the application has each corner radius capped at half of
 * its smaller side whenever its size changes. The requested radius is stored per Border in a weak
 * table, so a box that shrinks and then grows back gets its original radius again.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaraRo.Render;

/// <summary>
/// Faz os cantos de qualquer <see cref="Border"/> virarem arcos perfeitos, sem
/// importar o tamanho que o elemento tenha ficado.
///
/// Aqui a regra é a de <c>border-radius: 50%</c> do CSS: o raio efetivo em cada
/// canto é o menor entre o pedido e metade do lado menor do elemento, de modo que
/// o arredondamento acompanha o tamanho e nunca estoura nenhum dos lados. A
/// correção também acompanha o Border quando ele cresce,
/// porque <see cref="FrameworkElement.SizeChanged"/> dispara em qualquer tamanho.
/// </summary>
public static class CantosPerfeitos
{
    /// <summary>Raio pedido pelo elemento. O limite calculado nunca sobrescreve o pedido.</summary>
    private sealed class Estado
    {
        public CornerRadius Pedido;
        /// <summary>
        /// The last radius this class applied; any other value seen later is taken as a new
        /// request.
        /// </summary>
        public CornerRadius Mostrado;
    }

    /// <summary>Guarda o raio pedido sem mexer na tabela de dependência do Border.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Border, Estado> Estados = new();

    /// <summary>Registra a correção no tipo <see cref="Border"/>, válido para todos os cards.</summary>
    public static void Ativar()
    {
        EventManager.RegisterClassHandler(
            typeof(Border),
            FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(Ajustar));
    }

    private static void Ajustar(object remetente, SizeChangedEventArgs e)
    {
        // Zero-size Borders (not yet laid out, or collapsed) are skipped.
        if (remetente is not Border caixa || caixa.ActualWidth <= 0 || caixa.ActualHeight <= 0)
            return;

        var estado = Estados.GetOrCreateValue(caixa);
        // A radius that differs from Mostrado was set by other code, so it replaces the stored
        // request.
        var atual = caixa.CornerRadius;

        // CornerRadius é struct: a comparação é por valor, e é o que evita o
        // recálculo infinito caso o próprio ajuste dispare um novo SizeChanged.
        if (atual != estado.Mostrado)
            estado.Pedido = atual;

        // Example: at 200×40, a request of 28 shows as 20; after growing to 200×80 the cap is 40,
        // so 28 comes back.
        double metadeDoMenorLado = Math.Min(caixa.ActualWidth, caixa.ActualHeight) / 2;
        var pedido = estado.Pedido;
        var arredondado = new CornerRadius(
            Math.Min(pedido.TopLeft, metadeDoMenorLado),
            Math.Min(pedido.TopRight, metadeDoMenorLado),
            Math.Min(pedido.BottomRight, metadeDoMenorLado),
            Math.Min(pedido.BottomLeft, metadeDoMenorLado));

        estado.Mostrado = arredondado;
        // SetCurrentValue changes the value without replacing its source, so bindings and styles
        // on CornerRadius stay in place.
        if (arredondado != atual)
            caixa.SetCurrentValue(Border.CornerRadiusProperty, arredondado);
    }
}
