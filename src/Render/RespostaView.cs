/*
 * Shows an answer given as HTML by handing it to a ConstrutorHtml, whose result becomes the
 * control's content, and exposes the typing state through bindable properties. Each change of Html
 * cancels the current build and starts a new one that reads Animar at that moment, so Animar must
 * be set before Html to take effect. Escrevendo goes true when the new build is still typing, and
 * false when that build reports Terminou or the view unloads. Setting Parar to true cuts the
 * typing and stores the HTML of what was visible in TextoCortado.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text;

namespace QuaraRo.Render;

/// <summary>
/// O que a aba de resposta realmente mostra: recebo o HTML da resposta e deixo o <c>ConstrutorHtml</c> montar os
/// controles; quando <c>Animar</c> está ligado, a resposta aparece sendo digitada.
///
/// <para>Enquanto a resposta é digitada, <c>Escrevendo</c> fica true e o pai pode mostrar um <b>Parar</b>. Quando
/// <c>Parar</c> vira true, corto a digitação e devolvo em <c>TextoCortado</c> só o texto que já estava visível.</para>
/// </summary>
public sealed class RespostaView : ContentControl
{
    /// <summary>
    /// The build currently shown; it is replaced on every rebuild, so events from older builds can
    /// be told apart.
    /// </summary>
    private ConstrutorHtml? _construtor;

    public RespostaView()
    {
        Focusable = false;
        IsTabStop = false;
        // Cancels an unfinished build when the view leaves the tree; Escrevendo is written only
        // when true, so an idle view pushes nothing through its two-way binding.
        Unloaded += (_, _) =>
        {
            _construtor?.Cancelar();
            if (Escrevendo) Escrevendo = false;
        };
    }

    /// <summary>True enquanto a resposta estiver sendo digitada; o pai usa isso pra mostrar o Parar.</summary>
    public bool Escrevendo
    {
        get => (bool)GetValue(EscrevendoProperty);
        set => SetValue(EscrevendoProperty, value);
    }

    /// <summary>True enquanto a resposta estiver sendo digitada (liga nos dois sentidos por padrão).</summary>
    public static readonly DependencyProperty EscrevendoProperty =
        DependencyProperty.Register(nameof(Escrevendo), typeof(bool), typeof(RespostaView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>HTML do que já estava visível quando a digitação foi cortada.</summary>
    public static readonly DependencyProperty TextoCortadoProperty =
        DependencyProperty.Register(nameof(TextoCortado), typeof(string), typeof(RespostaView),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>HTML do que já estava visível quando a digitação foi cortada.</summary>
    public string TextoCortado
    {
        get => (string)GetValue(TextoCortadoProperty);
        set => SetValue(TextoCortadoProperty, value);
    }

    /// <summary>HTML da resposta; cada mudança reconstrói a exibição.</summary>
    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.Register(nameof(Html), typeof(string), typeof(RespostaView),
            new PropertyMetadata("", (d, _) => ((RespostaView)d).Reconstruir()));

    /// <summary>HTML da resposta; cada mudança reconstrói a exibição.</summary>
    public string Html
    {
        get => (string)GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    /// <summary>Quando true, a resposta é construída com animação de digitação.</summary>
    public bool Animar
    {
        get => (bool)GetValue(AnimarProperty);
        set => SetValue(AnimarProperty, value);
    }

    /// <summary>Quando true, a resposta é construída com animação de digitação.</summary>
    public static readonly DependencyProperty AnimarProperty =
        DependencyProperty.Register(nameof(Animar), typeof(bool), typeof(RespostaView),
            new PropertyMetadata(false));

    private void Reconstruir()
    {
        var h = Html;
        // Cancelo a construção anterior antes de começar a nova (ou de limpar).
        _construtor?.Cancelar();
        // An empty answer just clears the content, and the cancelled build is no longer typing.
        if (string.IsNullOrEmpty(h)) { Content = null; if (Escrevendo) Escrevendo = false; return; }
        try
        {
            var construtor = new ConstrutorHtml(Animar);
            _construtor = construtor;
            // The check stops a build that was already replaced from clearing Escrevendo for the
            // newer one when it finishes late.
            construtor.Terminou += () => { if (_construtor == construtor) Escrevendo = false; };
            Content = construtor.Construir(h);
            // Escrevendo is raised only when Construir left the build still typing.
            if (construtor.Digitando) Escrevendo = true;
        }
        catch (Exception ex)
        {
            // Any exception while building falls back to a plain wrapped TextBlock with the
            // extracted text and the error message, so the answer stays readable.
            Content = new TextBlock
            {
                Text = HtmlTexto.Extrair(h, true) + "\n\n(não consegui desenhar esta resposta: " + ex.Message + ")",
                TextWrapping = TextWrapping.Wrap,
            };
        }
    }

    /// <summary>Quando vira true, corta a digitação e preenche <c>TextoCortado</c> com o que já estava visível.</summary>
    public static readonly DependencyProperty PararProperty =
        DependencyProperty.Register(nameof(Parar), typeof(bool), typeof(RespostaView),
            new PropertyMetadata(false, (d, e) => { if ((bool)e.NewValue) ((RespostaView)d).Cortar(); }));

    /// <summary>Quando vira true, corta a digitação e preenche <c>TextoCortado</c> com o que já estava visível.</summary>
    public bool Parar
    {
        get => (bool)GetValue(PararProperty);
        set => SetValue(PararProperty, value);
    }

    private void Cortar()
    {
        // Reached only when Parar changes to true; WPF calls the callback only on a change, so
        // Parar must go back to false before it can stop another answer. Nothing happens when no
        // build is typing.
        var c = _construtor;
        if (c is null || !c.Digitando) return;
        // TextoCortado is filled only when the content is a Panel; otherwise it keeps its previous
        // value.
        c.Cortar();
        // Recorte fiel ao que já estava pintado na tela, não ao HTML completo da resposta.
        if (Content is Panel p) TextoCortado = HtmlVisivel(p);
    }

    /// <summary>
    /// Extrai como HTML simples o texto visível de <paramref name="no"/> e seus filhos: elementos não visíveis são
    /// pulados e cada <c>TextBlock</c> vira um parágrafo <c>&lt;p&gt;</c>, com as quebras de linha em <c>&lt;br&gt;</c>.
    /// </summary>
    private static string HtmlVisivel(DependencyObject no)
    {
        var sb = new StringBuilder();
        void Anda(DependencyObject n)
        {
            // Anything not Visible is skipped together with its whole subtree.
            if (n is UIElement ui && ui.Visibility != Visibility.Visible) return;
            if (n is TextBlock tb)
            {
                // Todo TextBlock é um parágrafo/título/item inteiro — extraio ele de uma vez, sem descer nos filhos.
                var s = new TextRange(tb.ContentStart, tb.ContentEnd).Text.Trim();
                // Encoding comes before the newline replacement so the added <br> tags are not
                // escaped: a TextBlock holding a<b, a newline and c gives <p>a&lt;b<br>c</p>, and
                // one holding only whitespace adds nothing.
                if (s.Length > 0) sb.Append("<p>").Append(System.Net.WebUtility.HtmlEncode(s).Replace("\n", "<br>")).Append("</p>");
                return;
            }
            // Os demais elementos são percorridos pela árvore visual.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(n); i++)
                Anda(System.Windows.Media.VisualTreeHelper.GetChild(n, i));
        }
        Anda(no);
        return sb.ToString();
    }
}
