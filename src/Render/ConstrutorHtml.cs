/*
 * Draws an answer's HTML as WPF controls. HtmlAgilityPack parses the fragment; a block walker turns
 * paragraphs, headings, lists, tables, quotes, rules, code boxes, SVG drawings and the timed status
 * boxes into elements on a vertical StackPanel, and an inline walker turns text and inline tags into
 * styled Runs. Every paragraph, heading, list item and table cell is one TextBlock, whose content is
 * first gathered as a list of pieces (Linha/Peca) and only then placed in it.
 *
 * Without animation every TextBlock is filled at once and the status boxes show their "done" state.
 * With animation every block starts collapsed and a list of steps (Passo) is played in order by one
 * DispatcherTimer: a step may wait for an absolute time since Construir (the CSS --d delays of the
 * status boxes and timed answers) or for a pause after the previous step; then it shows its element
 * with its containers and, for a TextBlock, adds the pieces word by word, so the TextBlock holds
 * only what is visible. Code boxes, drawings and tables appear whole. Terminou is raised once, at the
 * end of the steps or on Cortar; Cancelar stops silently.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using HtmlAgilityPack;

namespace QuaraRo.Render;

/// <summary>
/// Monta a resposta em HTML como controles WPF e, quando pedido, faz ela aparecer sendo digitada:
/// blocos em ordem, palavra por palavra, com as caixas de "lendo" esperando o seu tempo.
/// </summary>
public sealed class ConstrutorHtml
{
    /// <summary>Quanto tempo uma caixa de status fica em "lendo" antes de virar "leu" (menor que os 2,8 s entre passos).</summary>
    private const double Leitura = 1.6;

    /// <summary>Intervalo do relógio da digitação.</summary>
    private static readonly TimeSpan Tique = TimeSpan.FromMilliseconds(30);

    /// <summary>Tags que ficam dentro da linha de texto; qualquer outra é tratada como bloco.</summary>
    private static readonly HashSet<string> TagsDeLinha = new()
    {
        "a", "b", "strong", "i", "em", "u", "ins", "s", "del", "strike", "sub", "sup", "code", "span",
        "br", "small", "mark", "font", "kbd", "abbr", "img", "label", "q", "cite", "var", "samp", "tt", "big",
    };

    /// <summary>Escala da fonte de h1 a h6 sobre o texto corrido.</summary>
    private static readonly double[] EscalaTitulos = [1.6, 1.38, 1.2, 1.08, 1.0, 0.92];

    /// <summary>Marcadores de lista não numerada por nível de aninhamento.</summary>
    private static readonly string[] Marcas = ["•  ", "◦  ", "▪  "];

    private static readonly Brush PincelLink = Css.Pincel(Color.FromRgb(0x8A, 0xB4, 0xF8));
    private static readonly Brush FundoCodigo = Css.Pincel(Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF));
    private static readonly Brush FundoCaixa = Css.Pincel(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF));
    private static readonly Brush FundoCabecalho = Css.Pincel(Color.FromArgb(0x16, 0xFF, 0xFF, 0xFF));
    private static readonly Brush CorCitacao = Css.Pincel(Color.FromRgb(0x8E, 0x2D, 0xE2));

    /// <summary>Espaços do HTML; o espaço não separável (&amp;nbsp;) fica de fora de propósito.</summary>
    private static readonly System.Text.RegularExpressions.Regex Espacos =
        new(@"[ \t\r\n\f]+", System.Text.RegularExpressions.RegexOptions.Compiled);

    private readonly bool _animar;
    private readonly FontFamily _fonte;
    private readonly FontFamily _fonteCodigo;
    private readonly Brush _texto;
    private readonly Brush _aro;

    /// <summary>Passos da digitação, na ordem do documento; vazio sem animação.</summary>
    private readonly List<Passo> _passos = new();
    /// <summary>Bolinhas pulsando das caixas "lendo", paradas no fim, no corte ou no cancelamento.</summary>
    private readonly List<UIElement> _bolas = new();
    private StackPanel _raiz = new();
    private DispatcherTimer? _relogio;
    private Stopwatch _cronometro = new();
    /// <summary>Índice do passo em andamento.</summary>
    private int _atual;
    /// <summary>Segundos (desde Construir) em que o passo anterior terminou.</summary>
    private double _fimAnterior;
    /// <summary>Palavras mostradas por tique; cresce com respostas longas para a digitação não se arrastar.</summary>
    private int _porTique = 1;
    /// <summary>True quando a digitação acabou, foi cortada ou cancelada: Terminou não sai de novo.</summary>
    private bool _acabou;
    /// <summary>Marcador do item de lista aberto, posto na frente do primeiro texto do item.</summary>
    private string? _marcador;

    /// <summary>Cria o construtor; com <paramref name="animar"/> a resposta aparece sendo digitada.</summary>
    public ConstrutorHtml(bool animar)
    {
        _animar = animar;
        _fonte = (FontFamily)Application.Current.FindResource("FonteMeltevel");
        _fonteCodigo = (FontFamily)Application.Current.FindResource("FonteCodigo");
        _texto = (Brush)Application.Current.FindResource("PincelTexto");
        _aro = (Brush)Application.Current.FindResource("PincelAro");
    }

    /// <summary>True enquanto a resposta ainda está sendo digitada.</summary>
    public bool Digitando { get; private set; }

    /// <summary>A digitação terminou (ou foi cortada); sai uma vez só.</summary>
    public event Action? Terminou;

    /// <summary>
    /// Monta o HTML num painel vertical. Sem animação o painel volta pronto; com animação ele volta
    /// com os blocos recolhidos e o relógio da digitação já rodando.
    /// </summary>
    public Panel Construir(string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html ?? "");
        _raiz = new StackPanel();
        TextElement.SetFontFamily(_raiz, _fonte);
        TextElement.SetForeground(_raiz, _texto);
        var estilo = new Estilo { Cor = _texto, Familia = _fonte };
        Blocos(doc.DocumentNode, _raiz, estilo, Paragrafo(estilo));

        if (!_animar)
        {
            _acabou = true;
            return _raiz;
        }
        // Long answers show more words per tick: about 300 ticks (9 s) of typing at most, plus waits.
        var palavras = _passos.Where(p => p.Linha is not null)
            .Sum(p => p.Linha!.Pecas.Sum(pc => pc.Texto.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length));
        _porTique = Math.Max(1, (palavras + 299) / 300);
        Digitando = true;
        _cronometro = Stopwatch.StartNew();
        _relogio = new DispatcherTimer { Interval = Tique };
        _relogio.Tick += (_, _) => Avancar();
        _relogio.Start();
        return _raiz;
    }

    /// <summary>Para a digitação agora: o que já aparece fica, o resto some, e Terminou sai.</summary>
    public void Cortar()
    {
        if (_acabou) return;
        Parar();
        // Steps that never started keep their blocks collapsed; the one being typed stays as it is.
        for (var i = _atual; i < _passos.Count; i++)
            if (!_passos[i].Iniciado && _passos[i].Elemento is { } el) el.Visibility = Visibility.Collapsed;
        Acabar();
    }

    /// <summary>Para os relógios sem avisar ninguém (a vista saiu da tela ou vai reconstruir).</summary>
    public void Cancelar()
    {
        Parar();
        _acabou = true;
        Digitando = false;
    }

    // ------------------------------------------------------------------
    // Digitação
    // ------------------------------------------------------------------

    /// <summary>
    /// One tick: starts every step whose time has come, in order, and types the current TextBlock.
    /// It returns while a step waits, while a TextBlock still has words to show, or after showing a
    /// whole element (so each appears on its own tick); past the last step it finishes.
    /// </summary>
    private void Avancar()
    {
        if (_acabou) return;
        var agora = _cronometro.Elapsed.TotalSeconds;
        while (_atual < _passos.Count)
        {
            var p = _passos[_atual];
            if (!p.Iniciado)
            {
                if (agora < Math.Max(p.Aos, _fimAnterior + p.Pausa)) return;
                p.Iniciado = true;
                if (p.Elemento is { } el) Revelar(el);
                p.Acao?.Invoke();
            }
            if (p.Linha is { } linha)
            {
                Digitar(linha, _porTique);
                if (linha.Indice < linha.Pecas.Count) return;
            }
            _atual++;
            _fimAnterior = agora;
            if (p.Elemento is not null && p.Linha is null) return;
        }
        Acabar();
    }

    /// <summary>Stops the timer and the pulsing dots.</summary>
    private void Parar()
    {
        _relogio?.Stop();
        foreach (var b in _bolas) b.BeginAnimation(UIElement.OpacityProperty, null);
    }

    /// <summary>Ends the typing once: Digitando goes false before Terminou, so a handler sees it done.</summary>
    private void Acabar()
    {
        Parar();
        if (_acabou) return;
        _acabou = true;
        Digitando = false;
        Terminou?.Invoke();
    }

    /// <summary>Shows an element and every container above it up to the root.</summary>
    private void Revelar(FrameworkElement el)
    {
        for (DependencyObject? n = el; n is not null && n != _raiz; n = LogicalTreeHelper.GetParent(n))
            if (n is UIElement u) u.Visibility = Visibility.Visible;
    }

    /// <summary>Adds <paramref name="palavras"/> words of the line's pieces; pieces that are not text cost none.</summary>
    private static void Digitar(Linha l, int palavras)
    {
        while (palavras > 0 && l.Indice < l.Pecas.Count)
        {
            var p = l.Pecas[l.Indice];
            // Position 0 means the piece is not in the TextBlock yet: a text piece is never empty,
            // so after its first word the position is past 0.
            if (l.Posicao == 0) Anexar(l, p);
            if (p.Inline is Run r)
            {
                l.Posicao = ProximaPalavra(p.Texto, l.Posicao);
                r.Text = p.Texto[..l.Posicao];
                palavras--;
                if (l.Posicao < p.Texto.Length) continue;
            }
            l.Indice++;
            l.Posicao = 0;
        }
    }

    /// <summary>Puts the rest of the line's pieces in its TextBlock, whole.</summary>
    private static void Encher(Linha l)
    {
        for (; l.Indice < l.Pecas.Count; l.Indice++, l.Posicao = 0)
        {
            var p = l.Pecas[l.Indice];
            if (l.Posicao == 0) Anexar(l, p);
            if (p.Inline is Run r) r.Text = p.Texto;
        }
    }

    /// <summary>Places a piece in the TextBlock, inside its link (which joins the TextBlock with its first piece).</summary>
    private static void Anexar(Linha l, Peca p)
    {
        if (p.Link is { } a)
        {
            if (a.Parent is null) l.Bloco.Inlines.Add(a);
            a.Inlines.Add(p.Inline);
        }
        else l.Bloco.Inlines.Add(p.Inline);
    }

    /// <summary>End of the next word from <paramref name="i"/>, with the spaces before it.</summary>
    private static int ProximaPalavra(string s, int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
        return i;
    }

    // ------------------------------------------------------------------
    // Blocos
    // ------------------------------------------------------------------

    /// <summary>
    /// Walks the children of <paramref name="pai"/>: block tags become elements on
    /// <paramref name="destino"/>, and each run of text and inline tags between them becomes one
    /// TextBlock with the given margin and opacity.
    /// </summary>
    private void Blocos(HtmlNode pai, Panel destino, Estilo e, Thickness margem, double opacidade = 1)
    {
        Linha? linha = null;
        foreach (var no in pai.ChildNodes)
        {
            if (no.NodeType == HtmlNodeType.Element && !TagsDeLinha.Contains(no.Name))
            {
                if (linha is not null) Fechar(linha, destino, margem, opacidade);
                linha = null;
                Bloco(no, destino, e);
            }
            else EmLinha(no, linha ??= NovaLinha(e), e, null);
        }
        if (linha is not null) Fechar(linha, destino, margem, opacidade);
    }

    /// <summary>One block element; tags it does not know show their children in place.</summary>
    private void Bloco(HtmlNode no, Panel destino, Estilo e)
    {
        var nome = no.Name;
        if (nome is "script" or "style" or "head" or "title") return;
        var css = Css.Ler(no);
        // Tag defaults first, so an inline style can still change them.
        var titulo = nome.Length == 2 && nome[0] == 'h' && nome[1] is >= '1' and <= '6' ? nome[1] - '0' : 0;
        var estilo = Aplicar(css, titulo > 0 ? e with { Negrito = true, Tamanho = e.Tamanho * EscalaTitulos[titulo - 1] } : e);
        var margem = Margem(css, estilo);
        var opacidade = Opacidade(css);

        if (titulo > 0)
        {
            Blocos(no, destino, estilo, margem ?? new Thickness(0, destino.Children.Count == 0 ? 0 : 14, 0, 6), opacidade);
            return;
        }
        switch (nome)
        {
            case "p":
                Blocos(no, destino, estilo, margem ?? Paragrafo(estilo), opacidade);
                return;
            case "ul" or "ol":
                Lista(no, destino, estilo, margem, opacidade);
                return;
            case "table":
                Folha(destino, Tabela(no, estilo), margem);
                return;
            case "hr":
                Folha(destino, new Border { Height = 1, Background = _aro }, margem ?? new Thickness(0, 10, 0, 14));
                return;
            case "pre":
                Folha(destino, Codigo(no), margem);
                return;
            case "svg":
                Folha(destino, SvgParaWpf.Construir(no, estilo.Cor), margem ?? new Thickness(0, 6, 0, 6));
                return;
            case "blockquote":
                var painelCitacao = new StackPanel();
                Adicionar(destino, new Border
                {
                    Child = painelCitacao,
                    BorderBrush = CorCitacao,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(12, 2, 0, 2),
                    Margin = margem ?? new Thickness(0, 2, 0, 10),
                    Opacity = opacidade * 0.85,
                });
                Blocos(no, painelCitacao, estilo with { Compacto = true }, Paragrafo(estilo with { Compacto = true }));
                return;
            case "div":
                Div(no, destino, estilo, css, margem, opacidade);
                return;
        }
        Blocos(no, destino, estilo, margem ?? Paragrafo(estilo), opacidade);
    }

    /// <summary>A div: code box, status box, deep-reasoning end mark, timed answer or plain container.</summary>
    private void Div(HtmlNode no, Panel destino, Estilo e, Dictionary<string, string> css, Thickness? margem, double opacidade)
    {
        if (Css.TemClasse(no, "code-box"))
        {
            Folha(destino, Codigo(no), margem);
            return;
        }
        if (Css.TemClasse(no, "mem-leitura"))
        {
            CaixaDeLeitura(no, destino, e, css);
            return;
        }
        if (Css.TemClasse(no, "pensando-fim"))
        {
            Folha(destino, MarcaDeFim(e), null);
            return;
        }
        // A timed answer waits for its delay plus the reading time of the box above it; its
        // blocks then type in order. The wait is a step with no element.
        if (Css.TemClasse(no, "mem-resposta") && _animar)
            _passos.Add(new Passo { Aos = Segundos(css.GetValueOrDefault("--d")) + Leitura });
        var painel = new StackPanel { Margin = margem ?? new Thickness(0), Opacity = opacidade };
        Adicionar(destino, painel);
        Blocos(no, painel, e, Paragrafo(e));
    }

    /// <summary>A ul/ol: one container per item; the item's first TextBlock starts with its bullet or number.</summary>
    private void Lista(HtmlNode no, Panel destino, Estilo e, Thickness? margem, double opacidade)
    {
        var nivel = e.NivelLista;
        var painel = new StackPanel
        {
            Margin = margem ?? new Thickness(nivel == 0 ? 6 : 20, 0, 0, nivel == 0 ? 10 : 2),
            Opacity = opacidade,
        };
        Adicionar(destino, painel);
        var ordenada = no.Name == "ol";
        var numero = ordenada && int.TryParse(no.GetAttributeValue("start", "1"), out var inicio) ? inicio : 1;
        var estiloItem = e with { Compacto = true, NivelLista = nivel + 1 };
        foreach (var c in no.ChildNodes)
        {
            // Whitespace between the items is skipped; a stray element is drawn as a block.
            if (c.NodeType != HtmlNodeType.Element) continue;
            if (c.Name != "li")
            {
                Bloco(c, painel, estiloItem);
                continue;
            }
            var item = new StackPanel();
            Adicionar(painel, item);
            _marcador = ordenada ? numero++ + ".  " : Marcas[Math.Min(nivel, Marcas.Length - 1)];
            Blocos(c, item, Aplicar(Css.Ler(c), estiloItem), new Thickness(0, 0, 0, 3));
            // An item with no text of its own does not pass its marker on to the next one.
            _marcador = null;
        }
    }

    /// <summary>A table as a Grid of equal columns; every cell is one TextBlock, filled at once.</summary>
    private FrameworkElement Tabela(HtmlNode no, Estilo e)
    {
        // Rows sit directly under the table or inside thead/tbody/tfoot.
        var linhas = no.ChildNodes
            .SelectMany(c => c.Name == "tr" ? [c] : c.ChildNodes.Where(x => x.Name == "tr"))
            .ToList();
        var grade = new Grid();
        var colunas = linhas.Count == 0 ? 0 : linhas.Max(r => r.ChildNodes.Count(x => x.Name is "td" or "th"));
        for (var j = 0; j < colunas; j++)
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < linhas.Count; i++)
        {
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var j = 0;
            foreach (var cel in linhas[i].ChildNodes.Where(x => x.Name is "td" or "th"))
            {
                var th = cel.Name == "th";
                var ec = Aplicar(Css.Ler(cel), e with { Compacto = true, Negrito = e.Negrito || th, Tamanho = e.Tamanho * 0.94 });
                var caixa = new Border
                {
                    Child = Cheio(cel.ChildNodes, ec),
                    Padding = new Thickness(10, 6, 10, 6),
                    BorderBrush = _aro,
                    BorderThickness = new Thickness(0, 0, j < colunas - 1 ? 1 : 0, i < linhas.Count - 1 ? 1 : 0),
                    Background = th ? FundoCabecalho : null,
                };
                Grid.SetRow(caixa, i);
                Grid.SetColumn(caixa, j++);
                grade.Children.Add(caixa);
            }
        }
        return new Border
        {
            Child = grade,
            BorderBrush = _aro,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 4, 0, 12),
        };
    }

    /// <summary>
    /// A code box: div.code-box (title from div.code-box-header) or a bare pre (titled "Código");
    /// the language comes from the code's language-x class.
    /// </summary>
    private FrameworkElement Codigo(HtmlNode no)
    {
        var codigo = no.Name == "code" ? no : no.Descendants("code").FirstOrDefault();
        var pre = no.Name == "pre" ? no : no.Descendants("pre").FirstOrDefault();
        var fonte = codigo ?? pre ?? no;
        // Markdig ends the code with a newline, which would leave an empty last line.
        var texto = TextoDe(fonte).TrimEnd('\r', '\n');
        var linguagem = (codigo?.GetAttributeValue("class", "") ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(c => c.StartsWith("language-", StringComparison.OrdinalIgnoreCase) && c.Length > 9)
            .Select(c => c[9..])
            .FirstOrDefault() ?? "text";
        var cabecalho = no.Descendants("div").FirstOrDefault(d => Css.TemClasse(d, "code-box-header"));
        var titulo = cabecalho is null ? "" : TextoDe(cabecalho).Trim();
        return CaixaDeCodigo.Criar(texto, linguagem, titulo.Length > 0 ? titulo : "Código", _fonteCodigo);
    }

    /// <summary>The decoded text of every text node under <paramref name="no"/>, in order and untouched otherwise.</summary>
    private static string TextoDe(HtmlNode no)
        => string.Concat(no.DescendantsAndSelf().OfType<HtmlTextNode>().Select(t => HtmlEntity.DeEntitize(t.Text)));

    /// <summary>
    /// A status box of AcoesWindows.Passo: the "lendo" state (icon, text, pulsing dots) and the
    /// "leu" state (icon, text, check) stacked in one cell. Animated, the box waits its --d delay,
    /// shows "lendo" and switches to "leu" after the reading time; otherwise it shows "leu" at once.
    /// </summary>
    private void CaixaDeLeitura(HtmlNode no, Panel destino, Estilo e, Dictionary<string, string> css)
    {
        var ec = e with { Tamanho = e.Tamanho * 0.9 };
        var bolas = new List<UIElement>();
        var lendo = Estado(no.Descendants("span").FirstOrDefault(s => Css.TemClasse(s, "mem-lendo")), ec, bolas);
        var leu = Estado(no.Descendants("span").FirstOrDefault(s => Css.TemClasse(s, "mem-leu")), ec, bolas);
        var grade = new Grid();
        grade.Children.Add(lendo);
        grade.Children.Add(leu);
        (_animar ? leu : lendo).Visibility = Visibility.Collapsed;
        var caixa = new Border
        {
            Child = grade,
            CornerRadius = new CornerRadius(14),
            Background = FundoCaixa,
            BorderBrush = _aro,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 7, 14, 7),
            Margin = new Thickness(0, 4, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Folha(destino, caixa, null, Segundos(css.GetValueOrDefault("--d")));
        if (!_animar) return;
        _bolas.AddRange(bolas);
        _passos.Add(new Passo
        {
            Pausa = Leitura,
            Acao = () =>
            {
                foreach (var b in bolas) b.BeginAnimation(UIElement.OpacityProperty, null);
                lendo.Visibility = Visibility.Collapsed;
                leu.Visibility = Visibility.Visible;
            },
        });
    }

    /// <summary>One state of a status box in a row: svg icons, span.mem-bolas dots and the text.</summary>
    private StackPanel Estado(HtmlNode? span, Estilo e, List<UIElement> bolas)
    {
        var linha = new StackPanel { Orientation = Orientation.Horizontal };
        if (span is null) return linha;
        foreach (var c in span.ChildNodes)
        {
            if (c.Name == "svg")
            {
                var check = Css.TemClasse(c, "mem-check");
                var icone = SvgParaWpf.Construir(c, e.Cor, check ? 16 : 18);
                icone.Margin = new Thickness(check ? 8 : 0, 0, check ? 0 : 8, 0);
                icone.VerticalAlignment = VerticalAlignment.Center;
                linha.Children.Add(icone);
            }
            else if (Css.TemClasse(c, "mem-bolas")) linha.Children.Add(Bolas(c, e.Cor, bolas));
            else if (c.NodeType == HtmlNodeType.Element || c is HtmlTextNode { Text: var t } && !string.IsNullOrWhiteSpace(t))
            {
                var texto = Cheio([c], e);
                texto.VerticalAlignment = VerticalAlignment.Center;
                linha.Children.Add(texto);
            }
        }
        return linha;
    }

    /// <summary>The "reading" dots: one small circle per i, pulsing one after the other while animating.</summary>
    private StackPanel Bolas(HtmlNode no, Brush cor, List<UIElement> bolas)
    {
        var painel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var i = 0;
        foreach (var _ in no.ChildNodes.Where(c => c.Name == "i"))
        {
            var bola = new Ellipse { Width = 5, Height = 5, Fill = cor, Margin = new Thickness(2, 0, 2, 0), Opacity = 0.35 };
            if (_animar)
            {
                bola.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.25, 1, TimeSpan.FromSeconds(0.45))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromSeconds(0.15 * i),
                });
                bolas.Add(bola);
            }
            painel.Children.Add(bola);
            i++;
        }
        return painel;
    }

    /// <summary>The small muted mark under an answer given with deep reasoning: a dot and a short rule, no text.</summary>
    private static FrameworkElement MarcaDeFim(Estilo e) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(0, 8, 0, 2),
        Opacity = 0.35,
        Children =
        {
            new Ellipse { Width = 5, Height = 5, Fill = e.Cor, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
            new Rectangle { Width = 36, Height = 1.5, Fill = e.Cor, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>Adds a block to a panel; while animating every block starts collapsed until its step shows it.</summary>
    private void Adicionar(Panel destino, FrameworkElement el)
    {
        if (_animar) el.Visibility = Visibility.Collapsed;
        destino.Children.Add(el);
    }

    /// <summary>Adds an element that appears whole, as one step that may wait until <paramref name="aos"/> seconds.</summary>
    private void Folha(Panel destino, FrameworkElement el, Thickness? margem, double aos = 0)
    {
        if (margem is { } m) el.Margin = m;
        Adicionar(destino, el);
        if (_animar) _passos.Add(new Passo { Elemento = el, Aos = aos });
    }

    /// <summary>Default paragraph margin: tighter inside lists, cells and quotes.</summary>
    private static Thickness Paragrafo(Estilo e) => new(0, 0, 0, e.Compacto ? 4 : 10);

    // ------------------------------------------------------------------
    // Texto
    // ------------------------------------------------------------------

    /// <summary>A new, still empty line with the TextBlock's own style taken from the block.</summary>
    private Linha NovaLinha(Estilo e) => new()
    {
        Base = e,
        Bloco = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = e.Alinhamento,
            FontFamily = e.Familia ?? _fonte,
            FontSize = e.Tamanho,
            Foreground = e.Cor,
            LineHeight = e.Tamanho * 1.5,
        },
    };

    /// <summary>
    /// Ends a line: drops trailing spaces and line breaks; a line left empty adds nothing. The
    /// TextBlock joins the panel and is either filled now or typed by its step.
    /// </summary>
    private void Fechar(Linha l, Panel destino, Thickness margem, double opacidade)
    {
        Aparar(l);
        if (l.Pecas.Count == 0) return;
        l.Bloco.Margin = margem;
        l.Bloco.Opacity = opacidade;
        Adicionar(destino, l.Bloco);
        if (_animar) _passos.Add(new Passo { Elemento = l.Bloco, Linha = l });
        else Encher(l);
    }

    /// <summary>A TextBlock filled at once with the given nodes (table cells, status box texts).</summary>
    private TextBlock Cheio(IEnumerable<HtmlNode> nos, Estilo e)
    {
        var l = NovaLinha(e);
        foreach (var no in nos) EmLinha(no, l, e, null);
        Aparar(l);
        Encher(l);
        return l.Bloco;
    }

    /// <summary>Removes trailing line breaks and whitespace, as a browser does at the end of a block.</summary>
    private static void Aparar(Linha l)
    {
        while (l.Pecas.Count > 0)
        {
            var p = l.Pecas[^1];
            if (p.Inline is Run)
            {
                p.Texto = p.Texto.TrimEnd();
                if (p.Texto.Length > 0) return;
            }
            else if (p.Inline is not LineBreak) return;
            l.Pecas.RemoveAt(l.Pecas.Count - 1);
        }
    }

    /// <summary>
    /// One inline node into the line: text, br, svg, the style tags and links; unknown tags (and
    /// block tags met inside a cell) add their children.
    /// </summary>
    private void EmLinha(HtmlNode no, Linha l, Estilo e, Hyperlink? link)
    {
        if (no.NodeType == HtmlNodeType.Text)
        {
            Texto(l, HtmlEntity.DeEntitize(((HtmlTextNode)no).Text), e, link);
            return;
        }
        if (no.NodeType != HtmlNodeType.Element) return;
        var nome = no.Name;
        switch (nome)
        {
            case "script" or "style":
                return;
            case "br":
                Acrescentar(l, new Peca { Inline = new LineBreak(), Link = link });
                l.FimEspaco = true;
                return;
            case "svg":
                Acrescentar(l, new Peca
                {
                    Inline = new InlineUIContainer(SvgParaWpf.Construir(no, e.Cor)) { BaselineAlignment = BaselineAlignment.Center },
                    Link = link,
                });
                l.FimEspaco = false;
                return;
        }
        var daTag = nome switch
        {
            "strong" or "b" => e with { Negrito = true },
            "em" or "i" => e with { Italico = true },
            "u" or "ins" => e with { Sublinhado = true },
            "s" or "del" or "strike" => e with { Riscado = true },
            "sub" => e with { Linha = BaselineAlignment.Subscript, Tamanho = e.Tamanho * 0.8 },
            "sup" => e with { Linha = BaselineAlignment.Superscript, Tamanho = e.Tamanho * 0.8 },
            "small" => e with { Tamanho = e.Tamanho * 0.85 },
            "code" => e with { Codigo = true, Familia = _fonteCodigo, Tamanho = e.Tamanho * 0.9, Fundo = FundoCodigo, FundoAplicado = true },
            "pre" => e with { Pre = true, Familia = _fonteCodigo },
            "a" => e with { Cor = PincelLink },
            _ => e,
        };
        if (nome == "a")
        {
            link = new Hyperlink { Foreground = PincelLink };
            if (Uri.TryCreate(HtmlEntity.DeEntitize(no.GetAttributeValue("href", "")), UriKind.Absolute, out var uri))
                link.NavigateUri = uri;
        }
        var css = Css.Ler(no);
        var estilo = Aplicar(css, daTag);
        // Opacity on a span fades its colour, since a Run has no opacity of its own.
        if (Opacidade(css) is var op && op < 1 && estilo.Cor is SolidColorBrush sc)
            estilo = estilo with { Cor = Css.Pincel(Color.FromArgb((byte)(sc.Color.A * op), sc.Color.R, sc.Color.G, sc.Color.B)) };
        // An empty element with a size and a background is a colour swatch (the pie chart legend).
        if (!no.HasChildNodes && css.ContainsKey("width") && estilo.FundoAplicado && estilo.Fundo is { } fundo)
        {
            var largura = Css.Tamanho(css["width"], estilo.Tamanho) ?? 10;
            var quadro = new Border
            {
                Width = largura,
                Height = Css.Tamanho(css.GetValueOrDefault("height"), estilo.Tamanho) ?? largura,
                CornerRadius = new CornerRadius(Css.Tamanho(css.GetValueOrDefault("border-radius"), estilo.Tamanho) ?? 0),
                Background = fundo,
                Margin = new Thickness(8, 0, 4, 0),
            };
            Acrescentar(l, new Peca { Inline = new InlineUIContainer(quadro) { BaselineAlignment = BaselineAlignment.Center }, Link = link });
            l.FimEspaco = false;
            return;
        }
        foreach (var c in no.ChildNodes) EmLinha(c, l, estilo, link);
    }

    /// <summary>
    /// Adds text as one piece, collapsing HTML whitespace (except in pre) and dropping a space that
    /// would follow another space or start the line.
    /// </summary>
    private void Texto(Linha l, string t, Estilo e, Hyperlink? link)
    {
        if (!e.Pre)
        {
            t = Espacos.Replace(t, " ");
            if (l.FimEspaco && t.StartsWith(' ')) t = t[1..];
        }
        if (t.Length == 0) return;
        Acrescentar(l, new Peca { Inline = NovoRun(e), Texto = t, Link = link });
        l.FimEspaco = t[^1] is ' ' or '\n';
    }

    /// <summary>Adds a piece; the first piece of a list item is preceded by the item's marker.</summary>
    private void Acrescentar(Linha l, Peca p)
    {
        if (l.Pecas.Count == 0 && _marcador is { } m)
        {
            _marcador = null;
            l.Pecas.Add(new Peca { Inline = NovoRun(l.Base with { Negrito = false }), Texto = m });
        }
        l.Pecas.Add(p);
    }

    /// <summary>An empty Run carrying the whole style; its text is set when it is shown.</summary>
    private static Run NovoRun(Estilo e)
    {
        var r = new Run
        {
            Foreground = e.Cor,
            FontSize = e.Tamanho,
            FontWeight = e.Negrito ? FontWeights.SemiBold : FontWeights.Normal,
            FontStyle = e.Italico ? FontStyles.Italic : FontStyles.Normal,
            BaselineAlignment = e.Linha,
        };
        if (e.Familia is not null) r.FontFamily = e.Familia;
        if (e.FundoAplicado) r.Background = e.Fundo;
        if (e.Sublinhado || e.Riscado)
        {
            var d = new TextDecorationCollection();
            if (e.Sublinhado) d.Add(TextDecorations.Underline);
            if (e.Riscado) d.Add(TextDecorations.Strikethrough);
            r.TextDecorations = d;
        }
        return r;
    }

    // ------------------------------------------------------------------
    // CSS
    // ------------------------------------------------------------------

    /// <summary>The inherited parts of an inline style: color, background, font size, weight and style, alignment.</summary>
    private static Estilo Aplicar(Dictionary<string, string> css, Estilo e)
    {
        if (css.Count == 0) return e;
        // Colours are lightened for the dark theme; backgrounds are kept as written.
        if (Css.Cor(css.GetValueOrDefault("color")) is { } cor) e = e with { Cor = Css.Pincel(Css.Legivel(cor)) };
        if (Css.Cor(css.GetValueOrDefault("background-color") ?? css.GetValueOrDefault("background")) is { } fundo)
            e = e with { Fundo = Css.Pincel(fundo), FundoAplicado = true };
        if (Css.Tamanho(css.GetValueOrDefault("font-size"), e.Tamanho) is { } t && t > 0) e = e with { Tamanho = t };
        var peso = css.GetValueOrDefault("font-weight")?.ToLowerInvariant();
        if (peso is "bold" or "bolder") e = e with { Negrito = true };
        else if (peso is "normal" or "lighter") e = e with { Negrito = false };
        else if (int.TryParse(peso, out var n)) e = e with { Negrito = n >= 600 };
        var forma = css.GetValueOrDefault("font-style")?.ToLowerInvariant();
        if (forma is "italic" or "oblique") e = e with { Italico = true };
        else if (forma == "normal") e = e with { Italico = false };
        return css.GetValueOrDefault("text-align")?.ToLowerInvariant() switch
        {
            "left" or "start" => e with { Alinhamento = TextAlignment.Left },
            "center" => e with { Alinhamento = TextAlignment.Center },
            "right" or "end" => e with { Alinhamento = TextAlignment.Right },
            "justify" => e with { Alinhamento = TextAlignment.Justify },
            _ => e,
        };
    }

    /// <summary>CSS margin (one to four values, auto as 0); null when the style has none.</summary>
    private static Thickness? Margem(Dictionary<string, string> css, Estilo e)
    {
        if (!css.TryGetValue("margin", out var m)) return null;
        var v = m.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => Css.Tamanho(x, e.Tamanho) ?? 0).ToArray();
        return v.Length switch
        {
            1 => new Thickness(v[0]),
            2 => new Thickness(v[1], v[0], v[1], v[0]),
            3 => new Thickness(v[1], v[0], v[1], v[2]),
            >= 4 => new Thickness(v[3], v[0], v[1], v[2]),
            _ => null,
        };
    }

    /// <summary>CSS opacity between 0 and 1; 1 when missing or unreadable.</summary>
    private static double Opacidade(Dictionary<string, string> css)
        => double.TryParse(css.GetValueOrDefault("opacity"), NumberStyles.Float, CultureInfo.InvariantCulture, out var o)
            ? Math.Clamp(o, 0, 1) : 1;

    /// <summary>A CSS time such as "2.8s" or "500ms" in seconds; 0 when missing or unreadable.</summary>
    private static double Segundos(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return 0;
        v = v.Trim();
        var ms = v.EndsWith("ms", StringComparison.OrdinalIgnoreCase);
        return double.TryParse(v.TrimEnd('m', 's', 'M', 'S'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? (ms ? n / 1000 : n) : 0;
    }

    // ------------------------------------------------------------------
    // Tipos internos
    // ------------------------------------------------------------------

    /// <summary>One TextBlock being filled: its pieces in order and how far they are shown.</summary>
    private sealed class Linha
    {
        public required TextBlock Bloco { get; init; }
        /// <summary>Style of the block the line belongs to (used for the list marker).</summary>
        public required Estilo Base { get; init; }
        public List<Peca> Pecas { get; } = new();
        /// <summary>Next piece to show.</summary>
        public int Indice;
        /// <summary>Characters of the current text piece already shown; 0 while it is not in the TextBlock.</summary>
        public int Posicao;
        /// <summary>While building: the text so far ends in a space or is empty, so a leading space is dropped.</summary>
        public bool FimEspaco = true;
    }

    /// <summary>One piece of a line: a Run (with its full text), a LineBreak or an InlineUIContainer, maybe inside a link.</summary>
    private sealed class Peca
    {
        public required Inline Inline { get; init; }
        public string Texto = "";
        public Hyperlink? Link { get; init; }
    }

    /// <summary>
    /// One step of the typing: it starts when the time since Construir reaches Aos and the previous
    /// step has been over for Pausa seconds; then it shows Elemento, runs Acao and types Linha.
    /// </summary>
    private sealed class Passo
    {
        public FrameworkElement? Elemento { get; init; }
        public Linha? Linha { get; init; }
        public Action? Acao { get; init; }
        public double Aos { get; init; }
        public double Pausa { get; init; }
        public bool Iniciado;
    }
}
