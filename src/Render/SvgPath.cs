/*
 * Turns SVG path data into a frozen WPF PathGeometry, or returns null for empty, malformed or
 * unsupported input. Parse runs one loop over the string. On each pass the private reader Leitor
 * skips whitespace and commas, reports whether a command letter comes next, and hands out numbers
 * and arc flags strictly in order. Parse keeps the current point, the subpath start and the last
 * control point from one command to the next. It turns relative coordinates into absolute ones and
 * appends segments to the open figure. Any exception, including the reader's FormatException,
 * makes Parse return null.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace QuaraRo.Render;

/// <summary>
/// Converte o atributo "d" de SVG em Geometry WPF — para ícones feitos à mão.
/// Implementa o mini-DSL de caminhos do SVG: M L H V C S Q T A Z e minúsculas.
/// </summary>
internal static class SvgPath
{
    /// <summary>
    /// Matches a signed decimal with an optional fraction and exponent: "-3e2" reads as -300, and
    /// "1.5.5" reads as 1.5 and then .5.
    /// </summary>
    private static readonly Regex Numero = new(@"[-+]?(?:[0-9]+\.?[0-9]*|\.[0-9]+)(?:[eE][-+]?[0-9]+)?",
        RegexOptions.Compiled);

    public static Geometry? Parse(string d)
    {
        // Null, empty or whitespace-only input returns null before anything is allocated.
        if (string.IsNullOrWhiteSpace(d)) return null;
        try
        {
            // Under the nonzero rule an inner subpath only cuts a hole when it winds opposite to
            // the outer one.
            var geo = new PathGeometry { FillRule = FillRule.Nonzero };
            var p = new Leitor(d);

            // cx/cy is the current point and startX/startY is where Z sends it back.
            double cx = 0, cy = 0;      // corrente
            double startX = 0, startY = 0;
            // The previous control point is only reused when lastCmd shows that the command before
            // was of the matching curve kind.
            double cx2 = 0, cy2 = 0;    // ponto de controle anterior (para S/T)
            char lastCmd = ' ';

            PathFigure? fig = null;
            // Opens a figure at the current point when a drawing command arrives with no figure
            // open, either at the very start or after Z cleared fig.
            void Comecar()
            {
                if (fig == null)
                {
                    fig = new PathFigure { StartPoint = new Point(cx, cy), IsClosed = false, IsFilled = true };
                    geo.Figures.Add(fig);
                }
            }

            // Remembers the last explicit letter so that bare numbers repeat it.
            char comando = ' ';
            while (p.TemMais())
            {
                char c;
                if (p.ProximoEhComando())
                    comando = c = p.LerComando();
                else
                {
                    // repetição implícita: L após M, l após m
                    if (comando is ' ' or 'Z' or 'z') return null;
                    // "M10 10 20 20" moves to (10,10) and then draws a line to (20,20); "L1 1 2 2"
                    // draws two lines. A number before any letter, or right after a close (which
                    // reads none), rejects the path.
                    c = comando == 'M' ? 'L' : comando == 'm' ? 'l' : comando;
                }

                // Lowercase means the coordinates are offsets from the current point.
                bool rel = char.IsLower(c);
                char up = char.ToUpperInvariant(c);

                switch (up)
                {
                    case 'M':
                    {
                        double x = p.Num(), y = p.Num();
                        if (rel) { x += cx; y += cy; }
                        // A moveto always starts a new figure and resets the subpath start, even
                        // when the previous figure is still open.
                        cx = startX = x; cy = startY = y;
                        fig = new PathFigure { StartPoint = new Point(cx, cy), IsClosed = false, IsFilled = true };
                        geo.Figures.Add(fig);
                        break;
                    }
                    case 'L':
                    {
                        Comecar();
                        double x = p.Num(), y = p.Num();
                        if (rel) { x += cx; y += cy; }
                        fig!.Segments.Add(new LineSegment(new Point(x, y), true));
                        cx = x; cy = y;
                        break;
                    }
                    case 'H':
                    {
                        Comecar();
                        double x = p.Num();
                        if (rel) x += cx;
                        fig!.Segments.Add(new LineSegment(new Point(x, cy), true));
                        cx = x;
                        break;
                    }
                    case 'V':
                    {
                        Comecar();
                        double y = p.Num();
                        if (rel) y += cy;
                        fig!.Segments.Add(new LineSegment(new Point(cx, y), true));
                        cy = y;
                        break;
                    }
                    case 'C':
                    {
                        Comecar();
                        double x1 = p.Num(), y1 = p.Num(), x2 = p.Num(), y2 = p.Num(), x = p.Num(), y = p.Num();
                        if (rel) { x1 += cx; y1 += cy; x2 += cx; y2 += cy; x += cx; y += cy; }
                        fig!.Segments.Add(new BezierSegment(new Point(x1, y1), new Point(x2, y2), new Point(x, y), true));
                        // Keeps the second control point so that a following S can mirror it.
                        cx2 = x2; cy2 = y2;
                        cx = x; cy = y;
                        break;
                    }
                    case 'S':
                    {
                        Comecar();
                        double x2 = p.Num(), y2 = p.Num(), x = p.Num(), y = p.Num();
                        if (rel) { x2 += cx; y2 += cy; x += cx; y += cy; }
                        double bx1, by1;
                        char l2 = char.ToUpperInvariant(lastCmd);
                        // Mirrors the previous control point through the current point. If a C
                        // ended at (10,10) with second control (8,6), this S gets first control
                        // (12,14). After any other command the current point is used.
                        if (l2 == 'C' || l2 == 'S') { bx1 = 2 * cx - cx2; by1 = 2 * cy - cy2; }
                        else { bx1 = cx; by1 = cy; }
                        fig!.Segments.Add(new BezierSegment(new Point(bx1, by1), new Point(x2, y2), new Point(x, y), true));
                        cx2 = x2; cy2 = y2;
                        cx = x; cy = y;
                        break;
                    }
                    case 'Q':
                    {
                        Comecar();
                        double x1 = p.Num(), y1 = p.Num(), x = p.Num(), y = p.Num();
                        if (rel) { x1 += cx; y1 += cy; x += cx; y += cy; }
                        fig!.Segments.Add(new QuadraticBezierSegment(new Point(x1, y1), new Point(x, y), true));
                        // Keeps the quadratic control point so that a following T can mirror it.
                        cx2 = x1; cy2 = y1;
                        cx = x; cy = y;
                        break;
                    }
                    case 'T':
                    {
                        Comecar();
                        double x = p.Num(), y = p.Num();
                        if (rel) { x += cx; y += cy; }
                        char l2 = char.ToUpperInvariant(lastCmd);
                        double qx, qy;
                        // Same mirroring as for S. Because the result is stored again below, a
                        // chain of T commands keeps reflecting.
                        if (l2 == 'Q' || l2 == 'T') { qx = 2 * cx - cx2; qy = 2 * cy - cy2; }
                        else { qx = cx; qy = cy; }
                        fig!.Segments.Add(new QuadraticBezierSegment(new Point(qx, qy), new Point(x, y), true));
                        cx2 = qx; cy2 = qy;
                        cx = x; cy = y;
                        break;
                    }
                    case 'A':
                    {
                        Comecar();
                        double rx = p.Num(), ry = p.Num(), rot = p.Num();
                        // Each flag is exactly one character, so the compact form "A5 5 0 1110 10"
                        // reads large=1, sweep=1 and end point (10,10).
                        bool large = p.Flag(), sweep = p.Flag();
                        double x = p.Num(), y = p.Num();
                        if (rel) { x += cx; y += cy; }
                        // A zero radius gives a straight line to the end point. Negative radii are
                        // made positive, and sweep flag 1 maps to Clockwise.
                        if (rx == 0 || ry == 0)
                            fig!.Segments.Add(new LineSegment(new Point(x, y), true));
                        else
                            fig!.Segments.Add(new ArcSegment(new Point(x, y), new Size(Math.Abs(rx), Math.Abs(ry)),
                                rot, large, sweep ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
                        cx = x; cy = y;
                        break;
                    }
                    case 'Z':
                        // Closes any open figure and returns to the subpath start. Clearing fig
                        // makes the next drawing command open a new figure at that point through
                        // Comecar.
                        if (fig != null) fig.IsClosed = true;
                        cx = startX; cy = startY;
                        fig = null;
                        break;
                    default:
                        // An unknown letter rejects the whole path rather than skipping it.
                        return null;
                }
                // Stores the command actually run, including an implied L, so the reflection
                // checks see it.
                lastCmd = c;
            }

            // Freezing makes the geometry immutable and usable from other threads.
            geo.Freeze();
            return geo;
        }
        catch
        {
            // Any failure, such as a missing number, a bad flag or a bad index, yields null
            // instead of a partial geometry.
            return null;
        }
    }

    // ── Leitor de tokens do "d" — nada de Split/Select, pra respeitar ordem ───
    private sealed class Leitor
    {
        /// <summary>
        /// _i only moves forward; every read begins by skipping separators.
        /// </summary>
        private readonly string _s;
        private int _i;
        public Leitor(string s) => _s = s;

        private void Pular()
        {
            // Runs of whitespace and commas count as one separator.
            while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == ','))
                _i++;
        }
        public bool TemMais() { Pular(); return _i < _s.Length; }
        /// <summary>
        /// An E or e at the start of a token is not taken as a command, so it goes the number
        /// route, where Num throws and Parse returns null.
        /// </summary>
        public bool ProximoEhComando() { Pular(); return _i < _s.Length && char.IsLetter(_s[_i]) && _s[_i] != 'E' && _s[_i] != 'e'; }
        /// <summary>
        /// Callers first check ProximoEhComando; the letter is returned as written, case included.
        /// </summary>
        public char LerComando() { Pular(); return _s[_i++]; }
        public double Num()
        {
            Pular();
            // The index check rejects a match found further ahead. In "L 10 x 5" the read at x
            // would otherwise jump to the 5.
            var m = Numero.Match(_s, _i);
            if (!m.Success || m.Index != _i) throw new FormatException("número esperado");
            _i += m.Length;
            // Invariant culture keeps '.' as the decimal separator under any locale.
            return double.Parse(m.Value, CultureInfo.InvariantCulture);
        }
        public bool Flag()
        {
            Pular();
            // Only a single '0' or '1' is accepted; anything else, or the end of input, throws.
            if (_i >= _s.Length || (_s[_i] != '0' && _s[_i] != '1')) throw new FormatException("flag esperada");
            return _s[_i++] == '1';
        }
    }
}
