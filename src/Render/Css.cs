/*
 * Reads inline style attributes and class lists from HtmlAgilityPack nodes and turns CSS sizes and
 * colours into WPF values. The parsers return null for anything they cannot read, so the caller
 * keeps its inherited value. A colour can be measured for luminance, lightened for a dark
 * background, and then wrapped in a frozen brush.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Media;
using HtmlAgilityPack;

namespace QuaraRo.Render;

/// <summary>Conversão de valores CSS em WPF. Lida com o que o destilador usa no estilo inline; o resto se transfere.</summary>
internal static class Css
{
    /// <summary>
    /// Matches an optional minus sign, a decimal number whose leading digits may be missing (".5"
    /// matches) and a unit made of letters or a percent sign; anything else fails the match.
    /// </summary>
    private static readonly Regex Numero = new(@"^\s*(-?[0-9]*\.?[0-9]+)\s*([a-z%]*)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Propriedades do atributo <c>style</c>, com chaves já em minúsculas e valores aparados.</summary>
    public static Dictionary<string, string> Ler(HtmlNode no)
    {
        // Pieces with no colon, or that start with one, are skipped by i > 0. A repeated property
        // keeps its last value. A value that contains a colon keeps everything after the first
        // one.
        var dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var s = no.GetAttributeValue("style", "");
        if (s.Length == 0) return dic;
        foreach (var parte in s.Split(';'))
        {
            var i = parte.IndexOf(':');
            if (i > 0) dic[parte[..i].Trim().ToLowerInvariant()] = parte[(i + 1)..].Trim();
        }
        return dic;
    }

    /// <summary>Verdadeiro se o nó leva a classe CSS informada, entre as várias da lista.</summary>
    public static bool TemClasse(HtmlNode no, string classe)
    {
        var atributo = no.GetAttributeValue("class", "");
        if (atributo.Length == 0) return false;
        // Compares whole class tokens, so "code" does not match a node whose only class is
        // "code-box".
        foreach (var c in atributo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (c.Equals(classe, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Tamanho de fonte: px, pt, em, % ou as palavras de keyword-sizing. Nulo quando não se interpreta.</summary>
    public static double? Tamanho(string? v, double baseTamanho)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var m = Numero.Match(v);
        if (!m.Success)
            return v.Trim().ToLowerInvariant() switch
            {
                "x-small" => 12, "small" => 14, "medium" => 16,
                "large" => 20, "x-large" => 24, "xx-large" => 30,
                _ => null,
            };
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            return null;
        // A number with no unit counts as px. pt is scaled by 4/3, so 12pt gives 16. em and rem
        // both multiply the caller's base size, so 1.5em on 16 gives 24, and 50% on 16 gives 8.
        // Any other unit returns null.
        return m.Groups[2].Value.ToLowerInvariant() switch
        {
            "" or "px" => n,
            "pt" => n * 4.0 / 3,
            "em" or "rem" => n * baseTamanho,
            "%" => n / 100 * baseTamanho,
            _ => null,
        };
    }

    /// <summary>Cor CSS (hex, rgb/rgba, nome): aceita também os devolvidos por getComputedStyle.</summary>
    public static Color? Cor(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim();
        // A bad hex digit, a bad number or a name the WPF converter rejects throws an exception,
        // which the catch below turns into null.
        int H(string s) => int.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        byte B(string s) => (byte)Math.Clamp((int)Math.Round(double.Parse(s, CultureInfo.InvariantCulture)), 0, 255);
        try
        {
            if (v[0] == '#')
            {
                var h = v[1..];
                // Three-digit hex repeats each digit by multiplying it by 17, so "f80" gives
                // 255,136,0. Eight-digit hex is read as RRGGBBAA, with alpha last as in CSS, and
                // then reordered into ARGB.
                return h.Length switch
                {
                    3 => Color.FromRgb((byte)(H(h[..1]) * 17), (byte)(H(h[1..2]) * 17), (byte)(H(h[2..3]) * 17)),
                    6 => Color.FromRgb((byte)H(h[..2]), (byte)H(h[2..4]), (byte)H(h[4..6])),
                    8 => Color.FromArgb((byte)H(h[6..8]), (byte)H(h[..2]), (byte)H(h[2..4]), (byte)H(h[4..6])),
                    _ => null,
                };
            }
            // Commas, spaces or a slash may separate the parts, so both the comma syntax and the
            // space syntax match. Only the alpha part may carry a percent sign.
            var m = Regex.Match(v, @"^rgba?\(\s*([0-9.]+)[\s,]+([0-9.]+)[\s,]+([0-9.]+)(?:[\s,/]+([0-9.]+%?))?\s*\)$",
                RegexOptions.IgnoreCase);
            if (m.Success)
            {
                var a = (byte)255;
                if (m.Groups[4].Success)
                {
                    var ts = m.Groups[4].Value;
                    // Alpha is a fraction of 255, so both 0.5 and "50%" round to 128.
                    var frac = ts.EndsWith('%')
                        ? double.Parse(ts[..^1], CultureInfo.InvariantCulture) / 100
                        : double.Parse(ts, CultureInfo.InvariantCulture);
                    a = (byte)Math.Clamp((int)Math.Round(frac * 255), 0, 255);
                }
                return Color.FromArgb(a, B(m.Groups[1].Value), B(m.Groups[2].Value), B(m.Groups[3].Value));
            }
            if (v.Equals("transparent", StringComparison.OrdinalIgnoreCase))
                return Colors.Transparent;
            // Only plain words reach the WPF converter. A name it does not know throws, and the
            // result is null.
            if (Regex.IsMatch(v, @"^[a-zA-Z]+$") && ColorConverter.ConvertFromString(v) is Color cw)
                return cw;
        }
        catch { }
        return null;
    }

    /// <summary>Luminância relativa recalculada a partir do sRGB, usada para decidir contraste.</summary>
    public static double Luminancia(Color c)
    {
        static double L(byte v)
        {
            var x = v / 255.0;
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
    }

    /// <summary>
    /// Clareia uma cor escura até que tenha luminância mínima, preservando o matiz — para
    /// texto escrito sobre o tema escuro. Cor já legível (ou quase transparente) volta como veio.
    /// </summary>
    public static Color Legivel(Color c)
    {
        // Each step moves every channel a further 8% of the way toward 255 while alpha stays the
        // same. Black stops after 8 steps at 0.64, giving 163,163,163 with a luminance of about
        // 0.37; at 0.56 the grey is 142, with a luminance of about 0.27. The loop runs at most 13
        // steps.
        const double minimo = 0.3;
        if (c.A < 30) return c;
        var passo = 0.0;
        var resultado = c;
        while (Luminancia(resultado) < minimo && passo < 1.0)
        {
            passo += 0.08;
            resultado = Color.FromArgb(c.A,
                (byte)(c.R + (255 - c.R) * passo),
                (byte)(c.G + (255 - c.G) * passo),
                (byte)(c.B + (255 - c.B) * passo));
        }
        return resultado;
    }

    /// <summary>Pincel congelado para uso no documento; cria-se um por cor, não um por run.</summary>
    public static Brush Pincel(Color c)
    {
        // A frozen brush cannot be changed, which lets one instance be shared by many runs and
        // used from other threads.
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
