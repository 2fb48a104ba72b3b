/*
 * Builds the WPF element for one code block: a header row with a pill showing the language name
 * and a Copy button, then the code as coloured runs inside a horizontal scroller, all inside a
 * rounded, translucent Border. The button copies the `codigo` string as it was received, not the
 * coloured runs. Mouse-wheel scrolling inside the block is passed on to the page. BotaoTemplate
 * gives the button a transparent, rounded look with a hover tint, and Copiar does the clipboard
 * write.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuaraRo.Render;

/// <summary>
/// Uma caixa de código no estilo do chat do Gemini: a <b>linguagem de verdade</b>
/// do trecho aparece escrita no cabeçalho (nunca "código" genérico) e o conteúdo
/// já vem <b>colorido</b> – palavras-chave, textos e
/// comentários ganham cores diferentes, como num editor de código de verdade.
/// Um botão no cabeçalho copia o código inteiro para a área de transferência.
/// </summary>
internal static class CaixaDeCodigo
{
    /// <param name="codigo">O código exatamente como ele veio – ele que vai ser copiado.</param>
    /// <param name="linguagem">A linguagem detectada (nunca vazia, mesmo que seja "texto").</param>
    /// <param name="titulo">O cabeçalho: a linguagem de verdade, capitalizada (ex.: "Python").</param>
    /// <param name="fonteCodigo">A <c>--font-code</c> do CSS, vinda da aba de Fontes.</param>
    public static FrameworkElement Criar(string codigo, string linguagem, string titulo, FontFamily fonteCodigo)
    {
        // FindResource throws if the application has no "FonteMeltevel" resource, so that key must
        // be defined.
        var fontePrincipal = (FontFamily)Application.Current.FindResource("FonteMeltevel");

        // The star column takes the pill and the auto column keeps the button against the right
        // edge.
        var cabecalho = new Grid { Margin = new Thickness(14, 11, 12, 0) };
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A linguagem de verdade do código, em pílula – igual ao Gemini mostra
        // "python", "dart" etc no canto superior esquerdo da caixa.
        var rotulo = new Border
        {
            Background = Css.Pincel(Color.FromRgb(0x33, 0x33, 0x3D)),
            BorderBrush = Css.Pincel(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(13, 3, 13, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = titulo ?? "Código",
                FontFamily = fontePrincipal,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Css.Pincel(Color.FromRgb(0xCC, 0xCC, 0xD6))
            }
        };
        cabecalho.Children.Add(rotulo);

        // Botão Copiar, no canto direito do cabeçalho – igual ao Gemini.
        var rotuloCopiar = new TextBlock
        {
            Text = "Copiar",
            FontFamily = fontePrincipal,
            FontSize = 12.5,
            Foreground = Css.Pincel(Color.FromRgb(0xCC, 0xCC, 0xD6))
        };
        var botaoCopiar = new Button
        {
            Content = rotuloCopiar,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Copiar o código",
            Focusable = false,
            Padding = new Thickness(11, 3, 11, 3),
            Template = BotaoTemplate(),
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(botaoCopiar, 1);
        cabecalho.Children.Add(botaoCopiar);

        botaoCopiar.Click += (_, _) =>
        {
            // Nothing was copied, so the button does not claim it.
            if (!Copiar(codigo)) return;

            // Feedback rápido no próprio botão – igual ao "Copiado ✓" do Gemini.
            rotuloCopiar.Text = "Copiado ✓";
            // Each click starts its own 1.6-second timer, which stops after its first tick and
            // puts the label back; it runs on the UI thread, so it can change the TextBlock
            // directly.
            var relogio = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            relogio.Tick += (_, _) => { relogio.Stop(); rotuloCopiar.Text = "Copiar"; };
            relogio.Start();
        };

        // BlockLineHeight makes every line exactly 21 units high, whatever the font metrics.
        var corpo = new TextBlock
        {
            // --font-code do CSS (275.css): "'Cascadia Code', 'Courier New', monospace".
            FontFamily = fonteCodigo,
            FontSize = 13.5,
            LineHeight = 21,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(0)
        };

        // Cada pedaço vai num Run com a cor da sua classe: palavra-chave, texto,
        // número, comentário... O WPF repassa as quebras de linha dentro dos Runs.
        foreach (var pedaco in RealceDeCodigo.Tokenizar(codigo, linguagem))
            corpo.Inlines.Add(new System.Windows.Documents.Run(pedaco.Texto)
            {
                Foreground = RealceDeCodigo.CorDe(pedaco.Tipo)
            });

        // O corpo rola na horizontal sozinho quando uma linha é grande demais.
        var rolagem = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = corpo,
            Padding = new Thickness(0, 0, 0, 8),
            Margin = new Thickness(16, 10, 16, 6)
        };

        // O scroll horizontal toma a roda e não deixaria a página descer – igual ao
        // prevenirRolagemHorizontalRedondo do rower-html.js. Aqui a roda é passada
        // adiante para o ScrollViewer da página, que é quem normalmente rola.
        rolagem.PreviewMouseWheel += (s, e) =>
        {
            // When Shift is held, or the event is already handled, the wheel is left to this
            // ScrollViewer.
            if (e.Handled || System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
                return;
            // Marking the event handled stops the inner ScrollViewer from taking it; a new
            // MouseWheel event raised on the parent grid then bubbles up to the page's scroller.
            e.Handled = true;
            var repasse = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = s
            };
            (((FrameworkElement)s).Parent as UIElement)?.RaiseEvent(repasse);
        };

        // Two auto rows: the header row on top and the scroller below it, so the block is as tall
        // as its content.
        var grade = new Grid();
        grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grade.Children.Add(cabecalho);
        Grid.SetRow(rolagem, 1);
        grade.Children.Add(rolagem);

        // Once CantosPerfeitos.Ativar has run, this 28 radius is capped at half of the block's
        // smaller side.
        return new Border
        {
            // rower-html.js: .caixa-de-codigo { border-radius:28px }
            Child = grade,
            CornerRadius = new CornerRadius(28),
            Margin = new Thickness(0, 6, 0, 14),
            // rgba(22,22,31,.72) + rgba(138,43,226,.22), iguais ao dashboard
            Background = Css.Pincel(Color.FromArgb(0xB8, 0x16, 0x16, 0x1F)),
            BorderBrush = (Brush)Application.Current.FindResource("PincelAro"),
            BorderThickness = new Thickness(1.2)
        };
    }

    private static bool Copiar(string texto)
    {
        try
        {
            // copy: true asks for the data to stay on the clipboard after the application closes;
            // any exception is swallowed and reported as false, so a click never crashes the window.
            Clipboard.SetDataObject(texto, copy: true);
            return true;
        }
        catch
        {
            // Área de transferência indisponível no momento: nada foi copiado.
            return false;
        }
    }

    /// <summary>Botão sem moldura padrão do Windows (aquele cinza chapado)</summary>
    private static ControlTemplate BotaoTemplate()
    {
        // The element is named "Fundo" so the hover trigger can point its setter at it, and its
        // padding is bound to the button's own Padding.
        var fundo = new FrameworkElementFactory(typeof(Border), "Fundo");
        fundo.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        fundo.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));
        fundo.SetValue(Border.PaddingProperty,
            new TemplateBindingExtension(Control.PaddingProperty));

        var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
        conteudo.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        conteudo.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        fundo.AppendChild(conteudo);

        var modelo = new ControlTemplate(typeof(Button)) { VisualTree = fundo };

        // .caixa-botao:hover { background:rgba(255,255,255,.15) }
        var passar = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // On hover, only the background of "Fundo" changes; the content and padding stay the same.
        passar.Setters.Add(new Setter(Border.BackgroundProperty,
            Css.Pincel(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)), "Fundo"));
        modelo.Triggers.Add(passar);

        return modelo;
    }
}
