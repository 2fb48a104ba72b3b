/*
 * Keeps a fixed table of short SVG markup strings keyed by icon name, and a WPF control that turns
 * one of them into visual content at a chosen size. Whenever the control's Nome or Tamanho
 * property changes, WPF calls Montar. Montar looks the name up in the table, parses the markup
 * with HtmlAgilityPack, and hands the svg element, a white brush and the current size to
 * SvgParaWpf.Construir. The result goes into Content. The static table is the only shared state,
 * and every change rebuilds the content from scratch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HtmlAgilityPack;

namespace QuaraRo.Render
{
    // Ícones coloridos com gradiente.
    // Cada um é um SVG curto desenhado em uma caixa 24x24, e renderizado pelo translator nativo
    // SvgParaWpf. Não usa Emoji.
    internal static class IconesPlano
    {
        /// <summary>
        /// Keys are matched with the default case-sensitive string comparer, so "Token" or an
        /// accented "robô" finds nothing and leaves the control empty. Every entry uses the same 0
        /// 0 24 24 viewBox. Gradient ids differ from entry to entry, and each entry's shapes refer
        /// to its gradients through url(#id) within the same string.
        /// </summary>
        public static readonly Dictionary<string, string> Svg = new()
        {
            // Estrela de quatro pontas com halo
            ["token"] = "<svg viewBox=\"0 0 24 24\"  aria-hidden=\"true\" focusable=\"false\"><defs><linearGradient id=\"gTok1\" x1=\"2\" y1=\"2\" x2=\"22\" y2=\"22\" gradientUnits=\"userSpaceOnUse\"><stop offset=\"0\" stop-color=\"#8e2de2\"/><stop offset=\"1\" stop-color=\"#00c3ff\"/></linearGradient></defs><path fill=\"url(#gTok1)\" opacity=\".35\" d=\"M12 0l2.6 8.4L23 11l-8.4 2.6L12 22l-2.6-8.4L1 11l8.4-2.6z\"/><path fill=\"url(#gTok1)\" d=\"M12 4l1.8 5.8L19.6 11.6l-5.8 1.8L12 19.2l-1.8-5.8L4.4 11.6l5.8-1.8z\"/></svg>",
            // Robô — cabeça, antena, olhos e boca
            ["robo"] = "<svg viewBox=\"0 0 24 24\"  aria-hidden=\"true\" focusable=\"false\"><defs><linearGradient id=\"gBot1H\" x1=\"2\" y1=\"4\" x2=\"22\" y2=\"20\" gradientUnits=\"userSpaceOnUse\"><stop offset=\"0\" stop-color=\"#00c3ff\"/><stop offset=\"1\" stop-color=\"#2d39e2\"/></linearGradient></defs><rect x=\"4\" y=\"8.5\" width=\"16\" height=\"11.5\" rx=\"4\" fill=\"url(#gBot1H)\"/><line x1=\"12\" y1=\"8.5\" x2=\"12\" y2=\"4.5\" stroke=\"url(#gBot1H)\" stroke-width=\"2\" stroke-linecap=\"round\"/><circle cx=\"12\" cy=\"3.3\" r=\"1.6\" fill=\"#00e6ff\"/><circle cx=\"9\" cy=\"14\" r=\"1.7\" fill=\"#eaf6ff\"/><circle cx=\"15\" cy=\"14\" r=\"1.7\" fill=\"#eaf6ff\"/><rect x=\"8\" y=\"17.2\" width=\"8\" height=\"1.6\" rx=\".8\" fill=\"#eaf6ff\" opacity=\".85\"/></svg>",
            // Lâmpada — bulbo + rosca + reflexo
            ["lampada"] = "<svg viewBox=\"0 0 24 24\"  aria-hidden=\"true\" focusable=\"false\"><defs><linearGradient id=\"gBulb\" x1=\"4\" y1=\"2\" x2=\"20\" y2=\"20\" gradientUnits=\"userSpaceOnUse\"><stop offset=\"0\" stop-color=\"#ffe081\"/><stop offset=\"1\" stop-color=\"#ff9f43\"/></linearGradient></defs><path fill=\"url(#gBulb)\" d=\"M12 2a7 7 0 0 0-4 12.7c.6.5 1 1.3 1 2.1V18h6v-1.2c0-.8.4-1.6 1-2.1A7 7 0 0 0 12 2z\"/><rect x=\"9.4\" y=\"19\" width=\"5.2\" height=\"1.6\" rx=\".8\" fill=\"#7a4a17\"/><rect x=\"10.1\" y=\"21.1\" width=\"3.8\" height=\"1.4\" rx=\".7\" fill=\"#7a4a17\" opacity=\".8\"/><path d=\"M9.6 6.6a4.4 4.4 0 0 0-1.7 5.4\" fill=\"none\" stroke=\"#fff\" stroke-width=\"1.1\" stroke-linecap=\"round\" opacity=\".55\"/></svg>",
            // Fone
            ["suporte"] = "<svg viewBox=\"0 0 24 24\"  aria-hidden=\"true\" focusable=\"false\"><defs><linearGradient id=\"gSup1\" x1=\"2\" y1=\"4\" x2=\"22\" y2=\"20\" gradientUnits=\"userSpaceOnUse\"><stop offset=\"0\" stop-color=\"#00c3ff\"/><stop offset=\"1\" stop-color=\"#2d39e2\"/></linearGradient></defs><path d=\"M4 14.5v-2a8 8 0 0 1 16 0v2\" fill=\"none\" stroke=\"url(#gSup1)\" stroke-width=\"2.3\" stroke-linecap=\"round\"/><rect x=\"2.4\" y=\"13\" width=\"5\" height=\"7.4\" rx=\"2.5\" fill=\"url(#gSup1)\"/><rect x=\"16.6\" y=\"13\" width=\"5\" height=\"7.4\" rx=\"2.5\" fill=\"url(#gSup1)\"/><path d=\"M7.4 20.4c0 1.5 1.7 2.3 3.4 2.3\" fill=\"none\" stroke=\"url(#gSup1)\" stroke-width=\"2\" stroke-linecap=\"round\"/></svg>",
            // Cérebro — dois hemisférios
            ["cerebro"] = "<svg viewBox=\"0 0 24 24\"  aria-hidden=\"true\" focusable=\"false\"><defs><linearGradient id=\"gBrain1\" x1=\"2\" y1=\"2\" x2=\"22\" y2=\"22\" gradientUnits=\"userSpaceOnUse\"><stop offset=\"0\" stop-color=\"#ff6ec7\"/><stop offset=\"1\" stop-color=\"#8e2de2\"/></linearGradient></defs><path fill=\"url(#gBrain1)\" d=\"M9.3 3.1c-1.8 0-3.2 1.3-3.5 3A3.4 3.4 0 0 0 3 9.4c0 1 .4 2 1.1 2.6-.7.6-1.1 1.6-1.1 2.6a3.4 3.4 0 0 0 2.8 3.3c.3 1.7 1.7 3 3.5 3h1.4V3.1H9.3z\"/><path fill=\"url(#gBrain1)\" d=\"M14.7 3.1c1.8 0 3.2 1.3 3.5 3A3.4 3.4 0 0 1 21 9.4c0 1-.4 2-1.1 2.6.7.6 1.1 1.6 1.1 2.6a3.4 3.4 0 0 1-2.8 3.3c-.3 1.7-1.7 3-3.5 3h-1.4V3.1h1.4z\"/><path d=\"M10.4 6.6c1.1.5 1.1 2.1 0 2.6M9.3 12c1.3.3 1.3 2.1 0 2.4\" stroke=\"#fff\" stroke-width=\".9\" fill=\"none\" opacity=\".5\" stroke-linecap=\"round\"/><path d=\"M13.6 6.6c-1.1.5-1.1 2.1 0 2.6M14.7 12c-1.3.3-1.3 2.1 0 2.4\" stroke=\"#fff\" stroke-width=\".9\" fill=\"none\" opacity=\".5\" stroke-linecap=\"round\"/></svg>",
            // Foguete com chama
            ["foguete"] = "<svg viewBox=\"0 0 24 24\"  aria-hidden=\"true\" focusable=\"false\"><defs><linearGradient id=\"gRocket1\" x1=\"4\" y1=\"2\" x2=\"20\" y2=\"20\" gradientUnits=\"userSpaceOnUse\"><stop offset=\"0\" stop-color=\"#00c3ff\"/><stop offset=\"1\" stop-color=\"#2d39e2\"/></linearGradient><linearGradient id=\"gFlame1\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\"><stop offset=\"0\" stop-color=\"#ffce54\"/><stop offset=\"1\" stop-color=\"#ff6b6b\"/></linearGradient></defs><path fill=\"url(#gRocket1)\" d=\"M12 1.5c3 2.3 5 6.4 5 10.6 0 1.7-.4 3.2-1.1 4.5l-1.8-1.2c.5-1 .8-2.1.8-3.3 0-3.1-1.4-6.3-2.9-8.4-1.5 2.1-2.9 5.3-2.9 8.4 0 1.2.3 2.3.8 3.3l-1.8 1.2C7.4 15.3 7 13.8 7 12.1c0-4.2 2-8.3 5-10.6z\"/><circle cx=\"12\" cy=\"11\" r=\"1.9\" fill=\"#eaf6ff\"/><path fill=\"url(#gRocket1)\" d=\"M8.3 17l-3 5 4.3-2-.4-2.7zM15.7 17l3 5-4.3-2 .4-2.7z\"/><path fill=\"url(#gFlame1)\" d=\"M12 19.3c-1 1.3-1.5 2.6-1.5 3.6 0 .7.6 1.1 1.5 1.1s1.5-.4 1.5-1.1c0-1-.5-2.3-1.5-3.6z\"/></svg>",
            // Imagem — moldura em contorno
            ["imagem"] = "<svg viewBox=\"0 0 24 24\"  aria-hidden=\"true\" focusable=\"false\"><defs><linearGradient id=\"gPic1\" x1=\"2\" y1=\"4\" x2=\"22\" y2=\"20\" gradientUnits=\"userSpaceOnUse\"><stop offset=\"0\" stop-color=\"#00c3ff\"/><stop offset=\"1\" stop-color=\"#8e2de2\"/></linearGradient></defs><rect x=\"2.5\" y=\"4\" width=\"19\" height=\"16\" rx=\"3\" fill=\"none\" stroke=\"url(#gPic1)\" stroke-width=\"2\"/><circle cx=\"8.2\" cy=\"9.4\" r=\"2\" fill=\"url(#gPic1)\"/><path d=\"M4 17l5-5.2c.6-.6 1.5-.6 2.1 0l3.4 3.5 2-2c.6-.6 1.5-.6 2.1 0L22 16.8\" fill=\"none\" stroke=\"url(#gPic1)\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg>",
            // Brilho — estrela de quatro pontas + 1 ponto menor separado
            ["brilho"] = "<svg viewBox=\"0 0 24 24\"  aria-hidden=\"true\" focusable=\"false\"><defs><linearGradient id=\"gSpk1\" x1=\"2\" y1=\"2\" x2=\"22\" y2=\"22\" gradientUnits=\"userSpaceOnUse\"><stop offset=\"0\" stop-color=\"#ff6ec7\"/><stop offset=\"1\" stop-color=\"#8e2de2\"/></linearGradient></defs><path fill=\"url(#gSpk1)\" opacity=\".3\" d=\"M11 0l2.2 7.8L21 10l-7.8 2.2L11 20l-2.2-7.8L1 10l7.8-2.2z\"/><path fill=\"url(#gSpk1)\" d=\"M11 3l1.6 5.4L18 10l-5.4 1.6L11 17l-1.6-5.4L4 10l5.4-1.6z\"/><circle cx=\"19\" cy=\"18\" r=\"1.8\" fill=\"url(#gSpk1)\"/></svg>",
            // Esfera de vidro sobre pedestal
            ["bola"] = "<svg viewBox=\"0 0 24 24\"  aria-hidden=\"true\" focusable=\"false\"><defs><radialGradient id=\"gBall1\" cx=\"35%\" cy=\"30%\" r=\"75%\"><stop offset=\"0\" stop-color=\"#f1e9ff\"/><stop offset=\".5\" stop-color=\"#b28dfa\"/><stop offset=\"1\" stop-color=\"#6d28d9\"/></radialGradient><linearGradient id=\"gBase1\" x1=\"0\" y1=\"0\" x2=\"1\" y2=\"0\"><stop offset=\"0\" stop-color=\"#8e2de2\"/><stop offset=\"1\" stop-color=\"#00c3ff\"/></linearGradient></defs><circle cx=\"12\" cy=\"10.3\" r=\"7.3\" fill=\"url(#gBall1)\"/><ellipse cx=\"9.2\" cy=\"7.5\" rx=\"2.3\" ry=\"1.4\" fill=\"#fff\" opacity=\".6\"/><ellipse cx=\"12\" cy=\"20.4\" rx=\"6.6\" ry=\"1.7\" fill=\"url(#gBase1)\"/></svg>"
        };
    }

    // Controle WPF que renderiza um ícone SVG a partir do dicionário acima via o translator SvgParaWpf já existente.
    public sealed class IconeSvg : ContentControl
    {
        /// <summary>
        /// Registered with an empty-string default and a change callback. The callback runs only
        /// when the value actually changes, so a new control whose Nome is never set never runs
        /// Montar and keeps Content null. Setting Nome to null also runs Montar, which treats null
        /// like the empty name.
        /// </summary>
        public static readonly DependencyProperty NomeProperty =
            DependencyProperty.Register(nameof(Nome), typeof(string), typeof(IconeSvg),
                new PropertyMetadata("", (d, _) => ((IconeSvg)d).Montar()));

        /// <summary>
        /// Changing Tamanho alone rebuilds the current icon at the new size, and if no name is set
        /// that rebuild just clears Content. Setting both properties runs Montar twice. Each run
        /// reads both current values, so the final content does not depend on which property was
        /// set first.
        /// </summary>
        public static readonly DependencyProperty TamanhoProperty =
            DependencyProperty.Register(nameof(Tamanho), typeof(double), typeof(IconeSvg),
                new PropertyMetadata(22.0, (d, _) => ((IconeSvg)d).Montar()));

        /// <summary>
        /// Bindings, styles and animations call SetValue on NomeProperty directly without going
        /// through this wrapper, so logic placed in these accessors would be skipped; it belongs in
        /// the registered callback.
        /// </summary>
        public string Nome
        {
            get => (string)GetValue(NomeProperty);
            set => SetValue(NomeProperty, value);
        }

        public double Tamanho
        {
            get => (double)GetValue(TamanhoProperty);
            set => SetValue(TamanhoProperty, value);
        }

        /// <summary>
        /// The icon is decorative, so it is kept out of the keyboard tab order and cannot take
        /// focus, and Tab moves on to the surrounding controls.
        /// </summary>
        public IconeSvg()
        {
            IsTabStop = false;
            Focusable = false;
        }

        /// <summary>
        /// Rebuilds Content from the current Nome and Tamanho on every change of either property.
        /// It parses the markup again each time and keeps no cache.
        /// </summary>
        private void Montar()
        {
            // Dictionary.TryGetValue throws on a null key, so null is mapped to the empty string,
            // which is never a key. Any unknown name clears Content rather than leaving the
            // previous icon on screen.
            if (!IconesPlano.Svg.TryGetValue(Nome ?? "", out string? svg)) { Content = null; return; }
            var doc = new HtmlDocument();
            // LoadHtml parses the string as HTML, not as strict XML, so markup errors do not throw
            // here.
            doc.LoadHtml(svg);
            // Descendants searches the whole parsed tree, and FirstOrDefault yields null when no
            // svg element exists. Every table entry has a single svg root, so the null case arises
            // only if an entry's markup is changed to drop it.
            var node = doc.DocumentNode.Descendants("svg").FirstOrDefault();
            // Content is replaced in a single assignment, so the new icon never stacks on the old
            // one. A missing svg node clears the control the same way an unknown name does.
            Content = node is null ? null : SvgParaWpf.Construir(node, Brushes.White, Tamanho);
        }
    }
}
