/*
 * Turns a parsed svg element into a WPF element tree. Construir reads the viewBox or the width and
 * height, then collects every gradient by id into a shared Contexto. Only after that does it walk
 * the children recursively through Filhos, which turns each supported element into a Shape or
 * TextBlock on nested Canvases. Paint and stroke settings flow down the tree as immutable
 * Apresentacao records that Herdar copies and overrides per node. Resolver then turns fill and
 * stroke strings into brushes, using the current colour and the collected gradients. The finished
 * drawing is wrapped in a Viewbox that either fills a fixed square or shrinks to fit, capped by
 * the declared size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using HtmlAgilityPack;

namespace QuaraRo.Render
{
    // Converte <svg> do grafo para UIElement WPF.
    internal static class SvgParaWpf
    {
        /// <summary>
        /// Returns a Viewbox around a canvas sized to the viewBox; corAtual is the brush used
        /// wherever currentColor appears, including the default fill. With tamanhoFixo the result
        /// is exactly t by t and may scale either way; without it the drawing only shrinks, never
        /// growing past its natural size.
        /// </summary>
        public static FrameworkElement Construir(HtmlNode svg, Brush corAtual, double? tamanhoFixo = null)
        {
            // Attribute names are looked up in lowercase, matching how HtmlAgilityPack reports
            // them; the viewBox accepts spaces, commas, tabs and newlines as separators.
            var vb = svg.GetAttributeValue("viewbox", "")
                        .Split((char[])[' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
            double minX = 0, minY = 0, larg = 300, alt = 150;
            // All four viewBox parts must parse, otherwise width and height are used with 300 by
            // 150 fallbacks; for example viewBox "10 20 200 100" gives a 200 by 100 canvas whose
            // origin is shifted by (-10, -20).
            if (vb.Length == 4 && vb.All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            {
                var v = vb.Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                minX = v[0]; minY = v[1]; larg = v[2]; alt = v[3];
            }
            else
            {
                larg = Numero(svg.GetAttributeValue("width", ""), 300);
                alt  = Numero(svg.GetAttributeValue("height", ""), 150);
            }
            // Zero or negative sizes fall back to the defaults so the canvas and Viewbox never get
            // an empty area.
            if (larg <= 0) larg = 300;
            if (alt  <= 0) alt  = 150;

            var css = Css.Ler(svg);
            var ctx = new Contexto { CorAtual = corAtual };
            // Gradients are gathered from the whole tree before any shape is built, so a url(#id)
            // fill resolves even when its definition comes after the shape.
            ColetarGradientes(svg, ctx);

            var raiz = new Canvas { Width = larg, Height = alt, ClipToBounds = true, IsHitTestVisible = false };
            if (minX != 0 || minY != 0)
                raiz.RenderTransform = new TranslateTransform(-minX, -minY);

            // The outer canvas of the same size is what the Viewbox holds; the origin shift lives
            // only in the inner canvas's RenderTransform, which does not change the laid-out size
            // the Viewbox scales.
            var externo = new Canvas { Width = larg, Height = alt };
            externo.Children.Add(raiz);

            // Drawing starts from default presentation values, and each child merges its own
            // settings on top of its parent's.
            Filhos(svg, raiz, ctx, new Apresentacao());

            var caixa = new Viewbox
            {
                Child = externo,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly
            };

            // Fixed size: both sides are set to t and stretching works both ways, so the drawing
            // fills a t by t box while keeping its aspect ratio.
            if (tamanhoFixo is { } t)
            {
                caixa.Width = caixa.Height = t;
                caixa.StretchDirection = StretchDirection.Both;
                return caixa;
            }

            // The width cap comes from a CSS max-width, else from a width attribute that is not a
            // percentage, else from the viewBox width; width="400" with no max-width caps at 400,
            // while width="50%" leaves the cap at larg.
            double? teto = Css.Tamanho(css.GetValueOrDefault("max-width"), larg);
            var wAttr = svg.GetAttributeValue("width", "");
            if (teto is null && wAttr.Length > 0 && !wAttr.EndsWith('%'))
                teto = Numero(wAttr, larg);
            caixa.MaxWidth = teto ?? larg;
            // Any margin value containing auto centres the drawing; every other margin leaves it
            // on the left.
            caixa.HorizontalAlignment = css.GetValueOrDefault("margin", "").Contains("auto", StringComparison.OrdinalIgnoreCase)
                ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            return caixa;
        }

        /// <summary>
        /// Reads only the leading number of a string and ignores what follows, so "12.5px" gives
        /// 12.5 and "1e3" gives 1; blank or non-numeric text returns padrao.
        /// </summary>
        private static double Numero(string s, double padrao)
        {
            if (string.IsNullOrWhiteSpace(s)) return padrao;
            var m = Regex.Match(s, @"^\s*(-?[0-9]*\.?[0-9]+)");
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : padrao;
        }

        /// <summary>
        /// Builds a WPF brush for every linear or radial gradient with an id anywhere below the
        /// root and stores it in ctx.Gradientes, where a later gradient with the same id replaces
        /// an earlier one. Gradients without an id are skipped since no url(#id) could reach them.
        /// </summary>
        private static void ColetarGradientes(HtmlNode raiz, Contexto ctx)
        {
            foreach (var g in raiz.Descendants().Where(n => n.Name is "lineargradient" or "radialgradient"))
            {
                var id = g.GetAttributeValue("id", "");
                if (id.Length == 0) continue;
                // Only the exact value userSpaceOnUse switches to absolute coordinates; anything
                // else maps points relative to each shape's bounding box.
                var absoluto = g.GetAttributeValue("gradientunits", "") == "userSpaceOnUse";
                GradientBrush gb;
                if (g.Name == "lineargradient")
                {
                    // The defaults give a horizontal run from the left edge to the right edge.
                    var x1 = Fracao(g.GetAttributeValue("x1", "0%"), absoluto);
                    var y1 = Fracao(g.GetAttributeValue("y1", "0%"), absoluto);
                    var x2 = Fracao(g.GetAttributeValue("x2", "100%"), absoluto);
                    var y2 = Fracao(g.GetAttributeValue("y2", "0%"), absoluto);
                    gb = new LinearGradientBrush { MappingMode = absoluto ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox,
                                                   StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2) };
                }
                else
                {
                    // Centre and focal point are the same point, and the single r is used for both
                    // radii.
                    var cx = Fracao(g.GetAttributeValue("cx", "50%"), absoluto);
                    var cy = Fracao(g.GetAttributeValue("cy", "50%"), absoluto);
                    var r = Fracao(g.GetAttributeValue("r", "50%"), absoluto);
                    gb = new RadialGradientBrush { MappingMode = absoluto ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox,
                                                   Center = new Point(cx, cy), GradientOrigin = new Point(cx, cy), RadiusX = r, RadiusY = r };
                }
                // Only direct stop children are read; a stop's attribute takes precedence over its
                // CSS, and its offset is always read in relative mode, so "25%" becomes 0.25.
                foreach (var st in g.ChildNodes.Where(n => n.Name == "stop"))
                {
                    var css = Css.Ler(st);
                    var cor = Css.Cor(st.GetAttributeValue("stop-color", css.GetValueOrDefault("stop-color", "#000"))) ?? Colors.Black;
                    var op = double.TryParse(st.GetAttributeValue("stop-opacity", css.GetValueOrDefault("stop-opacity", "1")),
                                             NumberStyles.Float, CultureInfo.InvariantCulture, out var o) ? o : 1;
                    // Stop opacity scales the colour's alpha: an opaque alpha of 255 with
                    // stop-opacity 0.5 gives 127, because the byte cast truncates 127.5.
                    cor.A = (byte)(cor.A * Math.Clamp(op, 0, 1));
                    gb.GradientStops.Add(new GradientStop(cor, Fracao(st.GetAttributeValue("offset", "0"), false)));
                }
                ctx.Gradientes[id] = gb;
            }
        }

        /// <summary>
        /// Converts a coordinate to the brush's unit: a percentage becomes a fraction in relative
        /// mode ("50%" gives 0.5) but keeps its number in absolute mode ("50%" gives 50); a plain
        /// number is returned as is, and unparseable text gives 0.
        /// </summary>
        private static double Fracao(string v, bool absoluto)
        {
            v = v.Trim();
            if (v.EndsWith('%') && double.TryParse(v[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
                return absoluto ? p : p / 100;
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }

        // Atributo de apresentacao vale menos que regra CSS.
        private static Apresentacao Herdar(HtmlNode no, Apresentacao pai)
        {
            // Bruto returns the CSS value if there is one, else the attribute if it exists even
            // when empty, else null so that the parent's value is kept.
            var css = Css.Ler(no);
            string? Bruto(string nome) => css.TryGetValue(nome, out var c) ? c : no.Attributes.Contains(nome) ? no.GetAttributeValue(nome, "") : null;
            // The with expression copies the parent record, so properties this node does not set
            // are inherited and the parent stays unchanged for its other children. Numbers that
            // fail to parse, such as "1.5em", also keep the parent's value.
            return pai with
            {
                Fill = Bruto("fill") ?? pai.Fill,
                Stroke = Bruto("stroke") ?? pai.Stroke,
                StrokeWidth = LerPx(Bruto("stroke-width"), pai.StrokeWidth),
                FillOpacity = LerPx(Bruto("fill-opacity"), pai.FillOpacity),
                StrokeOpacity = LerPx(Bruto("stroke-opacity"), pai.StrokeOpacity),
                FontSize = LerPx(Bruto("font-size"), pai.FontSize),
                TextAnchor = Bruto("text-anchor") ?? pai.TextAnchor,
                FontWeight = Bruto("font-weight") ?? pai.FontWeight,
                DashArray = Bruto("stroke-dasharray") ?? pai.DashArray,
                LineCap = Bruto("stroke-linecap") ?? pai.LineCap,
                LineJoin = Bruto("stroke-linejoin") ?? pai.LineJoin
            };
        }

        /// <summary>
        /// Walks element children in document order, so later siblings are added later and drawn on
        /// top. A CSS display of none hides the node and its whole subtree, and names without a
        /// case, such as defs or the gradients themselves, produce nothing.
        /// </summary>
        private static void Filhos(HtmlNode pai, Canvas destino, Contexto ctx, Apresentacao ap)
        {
            foreach (var no in pai.ChildNodes)
            {
                if (no.NodeType != HtmlNodeType.Element) continue;
                var css = Css.Ler(no);
                if (css.GetValueOrDefault("display") == "none") continue;
                var a = Herdar(no, ap);

                switch (no.Name)
                {
                    // Groups and links become nested canvases carrying their own transform and
                    // opacity, so both apply to every descendant at once.
                    case "g" or "a":
                        var grupo = new Canvas();
                        Transformar(grupo, no);
                        AplicarOpacidade(grupo, no);
                        Filhos(no, grupo, ctx, a);
                        destino.Children.Add(grupo);
                        break;

                    case "rect":
                        Adicionar(destino, no, ctx, a, Retangulo(no));
                        break;

                    case "circle":
                    {
                        // A circle becomes an ellipse whose box starts at the centre minus the
                        // radius: cx 50, cy 40, r 10 gives a 20 by 20 box at (40, 30).
                        var r = Numero(no.GetAttributeValue("r", "0"), 0);
                        var e = new Ellipse { Width = r * 2, Height = r * 2 };
                        Canvas.SetLeft(e, Numero(no.GetAttributeValue("cx", "0"), 0) - r);
                        Canvas.SetTop(e, Numero(no.GetAttributeValue("cy", "0"), 0) - r);
                        Adicionar(destino, no, ctx, a, e);
                        break;
                    }

                    case "ellipse":
                    {
                        var rx = Numero(no.GetAttributeValue("rx", "0"), 0);
                        var ry = Numero(no.GetAttributeValue("ry", "0"), 0);
                        var e = new Ellipse { Width = rx * 2, Height = ry * 2 };
                        Canvas.SetLeft(e, Numero(no.GetAttributeValue("cx", "0"), 0) - rx);
                        Canvas.SetTop(e, Numero(no.GetAttributeValue("cy", "0"), 0) - ry);
                        Adicionar(destino, no, ctx, a, e);
                        break;
                    }

                    case "line":
                        Adicionar(destino, no, ctx, a, new Line
                        {
                            X1 = Numero(no.GetAttributeValue("x1", "0"), 0),
                            Y1 = Numero(no.GetAttributeValue("y1", "0"), 0),
                            X2 = Numero(no.GetAttributeValue("x2", "0"), 0),
                            Y2 = Numero(no.GetAttributeValue("y2", "0"), 0)
                        });
                        break;

                    case "polygon" or "polyline":
                        // Polygon closes the outline back to its first point while polyline leaves
                        // it open; both read their points through Pontos.
                        Shape forma = no.Name == "polygon" ? new Polygon { Points = Pontos(no.GetAttributeValue("points", "")) }
                                                           : new Polyline { Points = Pontos(no.GetAttributeValue("points", "")) };
                        Adicionar(destino, no, ctx, a, forma);
                        break;

                    case "path":
                    {
                        // A d string that yields no geometry returns null, and the path is
                        // skipped.
                        var geo = SvgPath.Parse(no.GetAttributeValue("d", ""));
                        if (geo is not null)
                            Adicionar(destino, no, ctx, a, new System.Windows.Shapes.Path { Data = geo });
                        break;
                    }

                    case "text":
                        Texto(destino, no, ctx, a);
                        break;
                }
            }
        }

        /// <summary>
        /// Places the rectangle at x and y, with negative sizes clamped to 0. A missing corner
        /// radius copies the other one: rx 4 alone gives ry 4, and ry 6 alone gives rx 6.
        /// </summary>
        private static Rectangle Retangulo(HtmlNode no)
        {
            var rx = Numero(no.GetAttributeValue("rx", ""), 0);
            var ry = Numero(no.GetAttributeValue("ry", ""), rx);
            if (rx == 0) rx = ry;
            var r = new Rectangle
            {
                Width = Math.Max(0, Numero(no.GetAttributeValue("width", "0"), 0)),
                Height = Math.Max(0, Numero(no.GetAttributeValue("height", "0"), 0)),
                RadiusX = rx,
                RadiusY = ry
            };
            Canvas.SetLeft(r, Numero(no.GetAttributeValue("x", "0"), 0));
            Canvas.SetTop(r, Numero(no.GetAttributeValue("y", "0"), 0));
            return r;
        }

        private static PointCollection Pontos(string s)
        {
            // Pairs the numbers in order into points, dropping a trailing odd number, so "0,0 10,5
            // 20" gives two points.
            var nums = Regex.Matches(s, @"-?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?")
                            .Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
            var pts = new PointCollection();
            for (var i = 0; i + 1 < nums.Count; i += 2) pts.Add(new Point(nums[i], nums[i + 1]));
            return pts;
        }

        /// <summary>
        /// Applies the resolved fill and stroke, then the node's transform and opacity, before
        /// adding the shape to destino.
        /// </summary>
        private static void Adicionar(Canvas destino, HtmlNode no, Contexto ctx, Apresentacao a, Shape forma)
        {
            forma.Fill = Resolver(a.Fill, a.FillOpacity, ctx);
            forma.Stroke = Resolver(a.Stroke, a.StrokeOpacity, ctx);
            forma.StrokeThickness = a.StrokeWidth;
            // A null cap or join leaves the WPF default, and any unrecognised non-null value
            // becomes Flat or Miter.
            switch (a.LineCap)
            {
                case "round": forma.StrokeStartLineCap = forma.StrokeEndLineCap = PenLineCap.Round; break;
                case "square": forma.StrokeStartLineCap = forma.StrokeEndLineCap = PenLineCap.Square; break;
                case not null: forma.StrokeStartLineCap = forma.StrokeEndLineCap = PenLineCap.Flat; break;
            }
            switch (a.LineJoin)
            {
                case "round": forma.StrokeLineJoin = PenLineJoin.Round; break;
                case "bevel": forma.StrokeLineJoin = PenLineJoin.Bevel; break;
                case not null: forma.StrokeLineJoin = PenLineJoin.Miter; break;
            }
            // Dashes are set only with a positive stroke width, which also keeps the division
            // below from dividing by zero; "6 3" with width 2 becomes 3 and 1.5.
            if (a.DashArray is { } da && da != "none" && a.StrokeWidth > 0)
            {
                // WPF mede o tracejado em multiplos da espessura da caneta
                var tracos = Regex.Matches(da, @"[0-9]*\.?[0-9]+").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture) / a.StrokeWidth);
                forma.StrokeDashArray = new DoubleCollection(tracos);
            }
            Transformar(forma, no);
            AplicarOpacidade(forma, no);
            destino.Children.Add(forma);
        }

        /// <summary>
        /// Opacity is set on the element itself, so WPF multiplies it with the opacity of enclosing
        /// groups; CSS wins over the attribute, the value is clamped to 0 through 1, and absent or
        /// unparseable values leave the element as it is.
        /// </summary>
        private static void AplicarOpacidade(UIElement e, HtmlNode no)
        {
            var css = Css.Ler(no);
            var v = css.GetValueOrDefault("opacity") ?? no.GetAttributeValue("opacity", "");
            if (v.Length > 0 && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var o))
                e.Opacity = Math.Clamp(o, 0, 1);
        }

        /// <summary>
        /// Maps a fill or stroke string to a brush, or to null when nothing is painted. Empty and
        /// none give null, currentColor gives ctx.CorAtual, and url(#id) gives the stored gradient,
        /// or null for an unknown id, with opacidade not applied. A colour gets its alpha scaled by
        /// opacidade.
        /// </summary>
        private static Brush? Resolver(string valor, double opacidade, Contexto ctx)
        {
            valor = valor.Trim();
            if (valor.Length == 0 || valor.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
            if (valor.Equals("currentColor", StringComparison.OrdinalIgnoreCase))
                return !(opacidade >= 1) ? ComOpacidade(ctx.CorAtual, opacidade) : ctx.CorAtual;
            var m = Regex.Match(valor, @"^url\(\s*['""]?#([^'"")\s]+)");
            if (m.Success)
                return ctx.Gradientes.TryGetValue(m.Groups[1].Value, out var g) ? g : null;
            if (Css.Cor(valor) is not { } c) return null;
            c.A = (byte)(c.A * Math.Clamp(opacidade, 0, 1));
            return Css.Pincel(c);
        }

        /// <summary>
        /// Works on a clone so that setting Opacity does not alter the brush passed in, which other
        /// elements also use.
        /// </summary>
        private static Brush ComOpacidade(Brush b, double opacidade)
        {
            var c = b.CloneCurrentValue();
            c.Opacity = Math.Clamp(opacidade, 0, 1);
            return c;
        }

        /// <summary>
        /// Draws a text element as one TextBlock holding all of its inner text, nested text
        /// included, with entities decoded and spaces trimmed; empty text adds nothing, and stroke
        /// settings are not used.
        /// </summary>
        private static void Texto(Canvas destino, HtmlNode no, Contexto ctx, Apresentacao a)
        {
            var txt = HtmlEntity.DeEntitize(no.InnerText).Trim();
            if (txt.Length == 0) return;
            // A fill of none falls back to the current colour, so the text always gets a brush.
            var cor = Resolver(a.Fill, a.FillOpacity, ctx) ?? ctx.CorAtual;
            if (cor is SolidColorBrush sc && sc.Color.A > 0) // Fill ja carrega o canal A multiplicado
                cor = Css.Pincel(Color.FromArgb(sc.Color.A, Css.Legivel(sc.Color).R, Css.Legivel(sc.Color).G, Css.Legivel(sc.Color).B));
            // Only bold and the weights 600 to 900 give bold; other values such as 500 stay
            // normal.
            var bold = a.FontWeight is "bold" or "700" or "800" or "900" or "600";
            var t = new TextBlock
            {
                Text = txt,
                FontSize = a.FontSize,
                Foreground = cor,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontFamily = (FontFamily)Application.Current.FindResource("FonteMeltevel")
            };
            // Measuring first fills DesiredSize, whose width the text-anchor shift needs.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var x = Numero(no.GetAttributeValue("x", "0"), 0) + Numero(no.GetAttributeValue("dx", "0"), 0);
            var y = Numero(no.GetAttributeValue("y", "0"), 0) + Numero(no.GetAttributeValue("dy", "0"), 0);
            var w = t.DesiredSize.Width;
            // The anchor moves the left edge: x 100 with a 40-wide text gives 80 for middle and 60
            // for end.
            if (a.TextAnchor == "middle") x -= w / 2;
            else if (a.TextAnchor == "end") x -= w;
            Canvas.SetLeft(t, x);
            // The top is moved up by the font's baseline (a fraction of the em) so that y marks the
            // baseline, as it does in SVG.
            Canvas.SetTop(t, y - t.FontFamily.Baseline * t.FontSize);
            Transformar(t, no);
            destino.Children.Add(t);
        }

        // SVG aplica a lista da direita para a esquerda; TransformGroup aplica os filhos em ordem,
        // por isso cada chamada entra na frente das anteriores.
        private static void Transformar(UIElement e, HtmlNode no)
        {
            // Each name(args) call is read in order and its numbers split out; unknown names or
            // calls with too few numbers are skipped, and an element with no usable call keeps its
            // RenderTransform unset.
            var spec = no.GetAttributeValue("transform", "");
            if (spec.Length == 0) return;
            var grupo = new TransformGroup();
            foreach (Match m in Regex.Matches(spec, @"([a-zA-Z]+)\s*\(([^)]*)\)"))
            {
                var nums = Regex.Matches(m.Groups[2].Value, @"-?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?")
                                .Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "translate" when nums.Length >= 1:
                        grupo.Children.Insert(0, new TranslateTransform(nums[0], nums.Length > 1 ? nums[1] : 0));
                        break;
                    // A single scale factor applies to both axes, and rotate with three numbers
                    // turns around the given point.
                    case "scale" when nums.Length >= 1:
                        grupo.Children.Insert(0, new ScaleTransform(nums[0], nums.Length > 1 ? nums[1] : nums[0]));
                        break;
                    case "rotate" when nums.Length >= 1:
                        grupo.Children.Insert(0, nums.Length >= 3 ? new RotateTransform(nums[0], nums[1], nums[2]) : new RotateTransform(nums[0]));
                        break;
                    // The six values map in order onto M11, M12, M21, M22, OffsetX and OffsetY,
                    // which matches the a to f layout of an SVG matrix.
                    case "matrix" when nums.Length >= 6:
                        grupo.Children.Insert(0, new MatrixTransform(nums[0], nums[1], nums[2], nums[3], nums[4], nums[5]));
                        break;
                }
            }
            if (grupo.Children.Count == 0) return;
            // RenderTransform works around the element's own corner, which sits at Canvas.Left/Top
            // (unset counts as 0); moving that corner to the user-space origin and back around the
            // calls makes them work around the origin, as in SVG.
            double esquerda = Canvas.GetLeft(e), topo = Canvas.GetTop(e);
            if (double.IsNaN(esquerda)) esquerda = 0;
            if (double.IsNaN(topo)) topo = 0;
            grupo.Children.Insert(0, new TranslateTransform(esquerda, topo));
            grupo.Children.Add(new TranslateTransform(-esquerda, -topo));
            e.RenderTransform = grupo;
        }

        /// <summary>
        /// Removes every px and parses the rest: "2px" gives 2, while null or text such as "2em"
        /// returns padrao.
        /// </summary>
        internal static double LerPx(string? s, double padrao)
            => s is not null && double.TryParse(s.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : padrao;

        /// <summary>
        /// Holds what every node of one drawing shares: the current colour brush and the gradients
        /// by id, filled before drawing and only read afterwards.
        /// </summary>
        private sealed class Contexto
        {
            public required Brush CorAtual { get; init; }
            public Dictionary<string, Brush> Gradientes { get; } = new();
        }

        /// <summary>
        /// Inherited paint, stroke and text settings as an immutable record that each node copies.
        /// The defaults are a currentColor fill, no stroke, width 1, full opacities and size 16; a
        /// null cap, join or dash means not set, so Adicionar leaves the WPF defaults.
        /// </summary>
        private sealed record Apresentacao
        {
            public string Fill { get; init; } = "currentColor";
            public string Stroke { get; init; } = "none";
            public double StrokeWidth { get; init; } = 1;
            public double FillOpacity { get; init; } = 1;
            public double StrokeOpacity { get; init; } = 1;
            public double FontSize { get; init; } = 16;
            public string TextAnchor { get; init; } = "start";
            public string FontWeight { get; init; } = "normal";
            public string? DashArray { get; init; }
            public string? LineCap { get; init; }
            public string? LineJoin { get; init; }
        }
    }
}
