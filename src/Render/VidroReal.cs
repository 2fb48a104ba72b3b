/*
 * A non-interactive Grid that imitates frosted glass. It paints whatever lies behind it through
 * VisualBrushes whose viewbox follows the panel's position, blurs one copy of them, and puts a
 * second copy under a lens pixel shader on top. Montar rebuilds the brush layers when a source
 * property changes or the panel loads. Atualizar, called on size and layout changes and when Raio
 * or Desfoque change, only recomputes viewboxes, margins, clip and shader constants. With no Fonte
 * set, it falls back to the window element named "CamadaFundo", which it looks up on Loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Media = System.Windows.Media;

namespace QuaraRo.Render;

/// <summary>
/// Vidro fosco: desenha uma cópia desfocada do que está por trás (a camada de fundo
/// da janela ou as fontes indicadas) e aplica por cima um shader de lente que
/// distorce a borda arredondada, proporcional ao tamanho do vidro.
/// </summary>
public sealed class VidroReal : Grid
{
    /// <summary>
    /// Changing either source rebuilds the layers.
    /// </summary>
    public static readonly DependencyProperty FonteProperty =
        DependencyProperty.Register(nameof(Fonte), typeof(Media.Visual), typeof(VidroReal),
            new PropertyMetadata(null, (d, _) => ((VidroReal)d).Montar()));
    public static readonly DependencyProperty Fonte2Property =
        DependencyProperty.Register(nameof(Fonte2), typeof(Media.Visual), typeof(VidroReal),
            new PropertyMetadata(null, (d, _) => ((VidroReal)d).Montar()));
    /// <summary>
    /// Raio and Desfoque only trigger recomputation. Both default to 30.
    /// </summary>
    public static readonly DependencyProperty RaioProperty =
        DependencyProperty.Register(nameof(Raio), typeof(double), typeof(VidroReal),
            new PropertyMetadata(30.0, (d, _) => ((VidroReal)d).Atualizar()));
    public static readonly DependencyProperty DesfoqueProperty =
        DependencyProperty.Register(nameof(Desfoque), typeof(double), typeof(VidroReal),
            new PropertyMetadata(30.0, (d, _) => ((VidroReal)d).Atualizar()));

    public Media.Visual? Fonte { get => (Media.Visual?)GetValue(FonteProperty); set => SetValue(FonteProperty, value); }
    public Media.Visual? Fonte2 { get => (Media.Visual?)GetValue(Fonte2Property); set => SetValue(Fonte2Property, value); }
    public double Raio { get => (double)GetValue(RaioProperty); set => SetValue(RaioProperty, value); }
    public double Desfoque { get => (double)GetValue(DesfoqueProperty); set => SetValue(DesfoqueProperty, value); }

    /// <summary>
    /// Each grid gets its own rectangle per layer, and child order puts the lens grid above the
    /// blurred one.
    /// </summary>
    private readonly Grid _fosco = new();
    private readonly Grid _lente = new();
    private readonly Media.Effects.BlurEffect _blur = new()
    {
        KernelType = KernelType.Gaussian,
        RenderingBias = RenderingBias.Quality
    };
    private readonly LenteEffect _efeitoLente = new();
    /// <summary>
    /// One rounded-rectangle clip that Atualizar edits in place.
    /// </summary>
    private readonly Media.RectangleGeometry _recorte = new();
    /// <summary>
    /// Pairs each source with its brush so that Atualizar can re-aim the viewbox.
    /// </summary>
    private readonly List<(Media.Visual Fonte, Media.VisualBrush Brush)> _camadas = new();

    public VidroReal()
    {
        // Hit testing is off for the panel and its children, so input goes to the elements beneath
        // it.
        IsHitTestVisible = false;
        Focusable = false;

        _fosco.Effect = _blur;
        _lente.Effect = _efeitoLente;

        Children.Add(_fosco);
        Children.Add(_lente);
        Clip = _recorte;

        Loaded += (_, _) =>
        {
            // Resolved on Loaded, once the window exists. If the window or the element is missing,
            // the fallback stays null and only Fonte2 can show.
            _fontePadrao = System.Windows.Window.GetWindow(this)?.FindName("CamadaFundo") as Media.Visual;
            Montar();
        };
        SizeChanged += (_, _) => Atualizar();
        // LayoutUpdated follows every layout pass, so moving the panel re-aims the brushes.
        // Atualizar assigns only values that differ, so repeated calls with nothing changed leave
        // everything as it was.
        LayoutUpdated += (_, _) => Atualizar();
    }

    private Media.Visual? _fontePadrao;

    private void Montar()
    {
        // All three are cleared together so _camadas stays in step with the rectangles.
        _fosco.Children.Clear();
        _lente.Children.Clear();
        _camadas.Clear();

        // Fonte overrides the fallback, and Fonte2, when set, adds a layer above it.
        foreach (var c in new[] { Fonte ?? _fontePadrao, Fonte2 })
        {
            if (c == null) continue;
            // The viewbox is given in the source's own coordinates and mapped onto the whole
            // rectangle. It has the same size as the padded grid, so the scale is 1:1.
            var vb = new Media.VisualBrush(c)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewport = new Rect(0, 0, 1, 1),
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                TileMode = TileMode.None
            };
            _camadas.Add((c, vb));
            _fosco.Children.Add(new Rectangle { Fill = vb });
            _lente.Children.Add(new Rectangle { Fill = vb });
        }
        Atualizar();
    }

    private void Atualizar()
    {
        double largura = ActualWidth, altura = ActualHeight;
        // Nothing is done before layout gives a size or while there are no layers.
        if (largura <= 0 || altura <= 0 || _camadas.Count == 0) return;

        // O padding estende a área amostrada além do vidro, para que a borda borrada
        // do desfoque fique fora do recorte.
        double padding = Math.Ceiling(Math.Max(Desfoque * 1.1, 24));

        // Desfoque 10 gives padding 24 (the floor) and Desfoque 30 gives 33.
        foreach (var (fonte, vb) in _camadas)
        {
            // Only UIElement sources can be located through TranslatePoint; other sources keep
            // their previous viewbox.
            if (fonte is not UIElement ui) continue;
            Point origem;
            // TranslatePoint throws when the two elements share no tree, and that layer is then
            // skipped for this pass. The point is in the source's own coordinates, the same ones
            // as the viewbox, so the source's offset in its parent is not added.
            try { origem = TranslatePoint(new Point(0, 0), ui); }
            catch (InvalidOperationException) { continue; }

            // A 200x100 panel at (50,40) in the source with padding 33 samples the region (17,7)
            // to (283,173), a size of 266x166.
            var area = new Rect(origem.X - padding, origem.Y - padding,
                largura + padding * 2, altura + padding * 2);
            if (vb.Viewbox != area) vb.Viewbox = area;
        }

        // The negative margin grows both grids by the padding on every side to match the viewbox,
        // and the clip hides what goes past the panel.
        var margem = new Thickness(-padding);
        if (_fosco.Margin != margem) { _fosco.Margin = margem; _lente.Margin = margem; }

        if (_blur.Radius != Desfoque) _blur.Radius = Desfoque;

        // Capped at half the shorter side: a 200x40 panel with Raio 30 gets radius 20.
        double raio = Math.Min(Raio, Math.Min(largura, altura) / 2);
        var areaVidro = new Rect(0, 0, largura, altura);
        if (_recorte.Rect != areaVidro) _recorte.Rect = areaVidro;
        if (_recorte.RadiusX != raio) { _recorte.RadiusX = raio; _recorte.RadiusY = raio; }

        // A lente é proporcional ao vidro e diminui com ele.
        double lado = Math.Min(largura, altura);
        // With lado 40 the bevels are 9.6 and 13.2; with lado 100 they clamp to 18 and 22.
        double biselX = Math.Clamp(lado * 0.24, 8, 18);
        double biselY = Math.Clamp(lado * 0.33, 8, 22);
        // Tamanhos carries the padded size and the glass size, and Parametros carries padding,
        // radius and both bevels, matching the shader constant registers 0 and 1.
        var tamanhos = new Media.Media3D.Point4D(largura + padding * 2, altura + padding * 2,
            largura, altura);
        var parametros = new Media.Media3D.Point4D(padding, raio, biselX, biselY);
        if (_efeitoLente.Tamanhos != tamanhos) _efeitoLente.Tamanhos = tamanhos;
        if (_efeitoLente.Parametros != parametros) _efeitoLente.Parametros = parametros;
    }
}

/// <summary>
/// Wraps the lens pixel shader and feeds it one sampler and two float4 constants.
/// </summary>
public sealed class LenteEffect : ShaderEffect
{
    /// <summary>
    /// Loaded once from an application resource and shared by every instance.
    /// </summary>
    private static readonly PixelShader Sombreador = new()
    {
        UriSource = new Uri("pack://application:,,,/Assets/Shaders/Lente.ps")
    };

    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(LenteEffect), 0);
    public static readonly DependencyProperty TamanhosProperty =
        DependencyProperty.Register(nameof(Tamanhos), typeof(Media.Media3D.Point4D), typeof(LenteEffect),
            new UIPropertyMetadata(new Media.Media3D.Point4D(1, 1, 1, 1), PixelShaderConstantCallback(0)));
    public static readonly DependencyProperty ParametrosProperty =
        DependencyProperty.Register(nameof(Parametros), typeof(Media.Media3D.Point4D), typeof(LenteEffect),
            new UIPropertyMetadata(new Media.Media3D.Point4D(0, 0, 1, 0), PixelShaderConstantCallback(1)));

    public LenteEffect()
    {
        PixelShader = Sombreador;
        // Pushes the current values so the shader has its constants before any property is set.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(TamanhosProperty);
        UpdateShaderValue(ParametrosProperty);
    }

    public Media.Brush? Input { get => (Media.Brush?)GetValue(InputProperty); set => SetValue(InputProperty, value); }
    public Media.Media3D.Point4D Tamanhos { get => (Media.Media3D.Point4D)GetValue(TamanhosProperty); set => SetValue(TamanhosProperty, value); }
    public Media.Media3D.Point4D Parametros { get => (Media.Media3D.Point4D)GetValue(ParametrosProperty); set => SetValue(ParametrosProperty, value); }
}
