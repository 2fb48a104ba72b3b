/*
 * Turns chat requests into HTML answers: a bar, line or pie chart as inline SVG, or a step-by-step
 * sum, product, average, maximum or minimum with matching Python code. Both public entry points
 * return null when the text is not such a request. Numbers are read in order from the raw text,
 * while keywords are matched on the normalized text. In percentage mode, values that do not add up
 * to 100 are rescaled first, and a warning is placed before the chart.
 */
using System.Text.RegularExpressions;

namespace QuaraRo.Rower;

public static class RowerExtras
{
    private static string Norm(string t) => RowerEngine.NormalizarTexto(t);
    private static bool Palavra(string t, string p) => RowerEngine.PalavraInteiraNoTexto(t, p);

    /// <summary>
    /// Números do texto na ordem em que aparecem. Essa ordem importa – o pedido
    /// "pizza, linha e por porcentagem" precisa bater na primeira barra com o
    /// primeiro número, na segunda com o segundo, e assim por diante.
    /// </summary>
    private static readonly Regex RegexNumero = new(@"-?[0-9]+(?:[.,][0-9]+)?", RegexOptions.Compiled);
    /// <summary>
    /// Matches a digit followed by "%", with optional spaces between, such as "30 %".
    /// </summary>
    private static readonly Regex RegexPorcentoColado = new(@"[0-9]\s*%", RegexOptions.Compiled);

    /// <summary>
    /// Each match becomes one value, and a comma is read as the decimal point, so "1,5" gives 1.5.
    /// </summary>
    private static List<double> ExtrairNumeros(string texto)
    {
        var numeros = new List<double>();
        foreach (Match m in RegexNumero.Matches(texto))
        {
            if (double.TryParse(m.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v))
                numeros.Add(v);
        }
        return numeros;
    }

    private static string Num(double v) => Js.Numero(v);

    private static string Fixo(double v, int casas) => Js.Fixo(v, casas);

    /// <summary>Igual ao FormatarPercentual do rower-extras.js.</summary>
    private static string FormatarPercentual(double v)
    {
        // Keeps one decimal place, and whole results are printed with none, so 12 gives no
        // decimals and 33.33 is cut down to one.
        double r = Js.Arredondar(v * 10) / 10;
        return (r == Math.Floor(r) ? Fixo(r, 0) : Fixo(r, 1)) + "%";
    }

    /// <summary>Porcentagem: pela palavra "porcentagem(s)" ou por um número colado a "%".</summary>
    private static bool EhModoPorcentagem(string texto, string norm) =>
        Palavra(norm, "porcentagem") || Palavra(norm, "porcentagens") || RegexPorcentoColado.IsMatch(texto);

    // Cores das barras/fatias – copiadas de js/rower-extras.js.
    private static readonly string[] Cores =
        { "#8e2de2", "#00c3ff", "#ff6b6b", "#ffd166", "#06d6a0", "#f472b6", "#6200ff", "#2d39e2" };

    // ------------------------------------------------------------------
    // Gráfico de barras (port de GraficoBarras em js/rower-extras.js)
    // ------------------------------------------------------------------
    private static string GraficoBarras(List<double> valores, bool pct)
    {
        // The chart height grows by one 32-unit step per value plus 24 of margin, so 3 values give
        // h = 120.
        double w = 340, alturaBarra = 20.48, passo = 32, x0 = 12;
        double h = 24 + passo * valores.Count;
        const double area = 282;
        // Bars are scaled by the largest absolute value, but never by less than 1; for [30, 10,
        // 25] the widths are 282, 94 and 235.
        double max = Math.Max(valores.Max(Math.Abs), 1);

        var linhas = new System.Text.StringBuilder();
        for (int i = 0; i < valores.Count; i++)
        {
            double v = valores[i];
            // Negative values are drawn by their size, while the label keeps the sign; the minimum
            // of 2 keeps a zero bar visible.
            double largura = Math.Max(2, Math.Abs(v) / max * area);
            // 5.76 is half of the space left over when a 20.48 bar sits in a 32 step, so each bar
            // is centred in its row.
            double y = 12 + i * passo + 5.76;
            var cor = Cores[i % Cores.Length];
            string lbl = pct ? FormatarPercentual(v) : Num(v);
            linhas.Append($@"<rect x=""{Num(x0)}"" y=""{Fixo(y, 1)}"" width=""{Fixo(largura, 1)}"" height=""{Fixo(alturaBarra, 1)}"" rx=""4"" fill=""{cor}""></rect>
      <text x=""{Fixo(x0 + largura + 6, 1)}"" y=""{Fixo(y + alturaBarra / 2 + 4, 1)}"" font-size=""11"" text-anchor=""start"" fill=""currentColor"">{lbl}</text>");
        }
        return $@"<svg viewBox=""0 0 {Num(w)} {Num(h)}"" width=""100%"" height=""{Num(h)}"" style=""max-width:{Num(w)}px;display:block;margin:10px auto"" xmlns=""http://www.w3.org/2000/svg"">
    <line x1=""{Num(x0)}"" y1=""12"" x2=""{Num(x0)}"" y2=""{Num(h - 12)}"" stroke=""currentColor"" stroke-opacity="".25""></line>
    {linhas}
  </svg>";
    }

    // ------------------------------------------------------------------
    // Gráfico de linha (port de GraficoLinha)
    // ------------------------------------------------------------------
    private static string GraficoLinha(List<double> valores, bool pct)
    {
        double w = 340, altura = 200, esquerda = 28, direita = 312;
        // The range always includes 0, so when all values are positive the axis at y = 172 is the
        // zero line.
        double max = Math.Max(valores.Max(), 0);
        double min = Math.Min(valores.Min(), 0);
        // If all values are equal to zero, the range is set to 1 so the division below never
        // divides by zero.
        double faixa = max - min == 0 ? 1 : max - min;
        // Points are spread evenly from x = 28 to x = 312; [10, 20] gives (28, 100) and (312, 28).
        double passo = valores.Count > 1 ? (direita - esquerda) / (valores.Count - 1) : 0;
        const double areaY = 144;

        var pontos = valores.Select((v, i) => (x: esquerda + i * passo, y: altura - 28 - (v - min) / faixa * areaY)).ToList();

        var marcadores = new System.Text.StringBuilder();
        for (int i = 0; i < pontos.Count; i++)
        {
            var p = pontos[i];
            marcadores.Append($@"
    <circle cx=""{Fixo(p.x, 1)}"" cy=""{Fixo(p.y, 1)}"" r=""4"" fill=""#8e2de2""></circle>
    <text x=""{Fixo(p.x, 1)}"" y=""{Fixo(p.y - 10, 1)}"" font-size=""11"" text-anchor=""middle"" fill=""currentColor"">{(pct ? FormatarPercentual(valores[i]) : Num(valores[i]))}</text>
  ");
        }
        var linha = string.Join(" ", pontos.Select(p => Fixo(p.x, 1) + "," + Fixo(p.y, 1)));
        return $@"<svg viewBox=""0 0 {Num(w)} {Num(altura)}"" width=""100%"" height=""{Num(altura)}"" style=""max-width:{Num(w)}px;display:block;margin:10px auto"" xmlns=""http://www.w3.org/2000/svg"">
    <line x1=""{Num(esquerda)}"" y1=""{Num(altura - 28)}"" x2=""{Num(direita)}"" y2=""{Num(altura - 28)}"" stroke=""currentColor"" stroke-opacity="".25""></line>
    <polyline points=""{linha}"" fill=""none"" stroke=""#00c3ff"" stroke-width=""2.5""></polyline>
    {marcadores}
  </svg>";
    }

    // ------------------------------------------------------------------
    // Gráfico de pizza (port de GraficoPizza)
    // ------------------------------------------------------------------
    private static string GraficoPizza(List<double> valores, bool pct)
    {
        // Slices are shares of the sum of absolute values; a zero total becomes 1, so every slice
        // is then empty.
        double total = valores.Sum(Math.Abs);
        if (total == 0) total = 1;
        // Drawing starts at the top (-90°), and sweep flag 1 goes clockwise on screen, because SVG
        // y grows downward.
        double ang = -90;
        var paths = new System.Text.StringBuilder();
        var legenda = new System.Text.StringBuilder();
        double cx = 100, cy = 100, r = 90;
        for (int i = 0; i < valores.Count; i++)
        {
            double v = valores[i];
            double fatia = Math.Abs(v) / total;
            double fim = ang + fatia * 360;
            string cor = Cores[i % Cores.Length];
            double variacao = fim - ang;
            // The large-arc flag is needed once a slice is more than half the circle, for example
            // 75% = 270°.
            string flags = variacao > 180 ? "1" : "0";
            string ponto1 = $"{Fixo(cx + r * Math.Cos(ang * Math.PI / 180), 1)},{Fixo(cy + r * Math.Sin(ang * Math.PI / 180), 1)}";
            string ponto2 = $"{Fixo(cx + r * Math.Cos(fim * Math.PI / 180), 1)},{Fixo(cy + r * Math.Sin(fim * Math.PI / 180), 1)}";
            // A slice of the whole circle has its arc end on its start, which draws nothing, so it
            // is a circle instead.
            paths.Append(variacao >= 360 ? $@"<circle cx=""{Num(cx)}"" cy=""{Num(cy)}"" r=""{Num(r)}"" fill=""{cor}""></circle>"
                : $@"<path d=""M{Num(cx)},{Num(cy)} L{ponto1} A{Num(r)},{Num(r)} 0 {flags} 1 {ponto2} Z"" fill=""{cor}""></path>");
            // The legend shows each value's rounded share of the total unless the values are
            // already percentages.
            long percentualArredondado = (long)Js.Arredondar(fatia * 100);
            string lbl = pct ? FormatarPercentual(v) : $"{Num(v)} ({percentualArredondado}%)";
            legenda.Append($@"<span style=""display:inline-flex;align-items:center;gap:4px;margin:2px 8px 2px 0""><i style=""width:10px;height:10px;border-radius:3px;background:{cor};display:inline-block""></i>{lbl}</span>");
            ang = fim;
        }
        return $@"<svg viewBox=""0 0 200 200"" width=""180"" height=""180"" style=""display:block;margin:10px auto"" xmlns=""http://www.w3.org/2000/svg"">{paths}</svg>
    <div style=""text-align:center;font-size:12.5px"">{legenda}</div>";
    }

    // ------------------------------------------------------------------
    // TentarGerarGrafico – pedidos do tipo "grafico de barras 30 10 25"
    // Retorno: HTML pronto, ou null quando o texto não é um pedido.
    // ------------------------------------------------------------------
    public static string? TentarGerarGrafico(string texto)
    {
        string norm = Norm(texto);
        // Only a request that has the word for chart and at least two numbers produces a chart.
        if (!Palavra(norm, "grafico") && !Palavra(norm, "graficos")) return null;
        var valores = ExtrairNumeros(texto);
        if (valores.Count < 2) return null;

        // "valores em pizza", "setores", "setor"
        string tipo = Palavra(norm, "pizza") || Palavra(norm, "setores") || Palavra(norm, "setor")
            ? "pizza"
            : Palavra(norm, "linha") || Palavra(norm, "linhas") ? "linha" : "barras";

        bool pct = EhModoPorcentagem(texto, norm);

        var usados = valores;
        string aviso = "";
        if (pct)
        {
            double total = valores.Sum();
            // Sums within 0.05 of 100 are used as given; otherwise each value becomes its share to
            // one decimal, so [1, 1, 2] becomes 25, 25, 50, and a zero sum gives all zeros.
            if (Math.Abs(total - 100) >= 0.05)
            {
                usados = total == 0
                    ? valores.Select(_ => 0.0).ToList()
                    : valores.Select(x => Js.Arredondar(x / total * 1000) / 10).ToList();
                aviso = $"<p>⚠️ Só avisando: estes números que você enviou não batem 100% certinho " +
                        $"(deram {FormatarPercentual(total)} no total), mas vou converter em " +
                        $"porcentagem pra você. 😉</p>";
            }
        }

        string gerado = tipo switch
        {
            "pizza" => GraficoPizza(usados, pct),
            "linha" => GraficoLinha(usados, pct),
            _ => GraficoBarras(usados, pct)
        };
        string nomeTipo = tipo switch { "barras" => "de barras", "pizza" => "de pizza", _ => "de linha" };
        // The listed values are the ones actually drawn, which means the rescaled ones in
        // percentage mode.
        string lista = string.Join(", ", usados.Select(v => pct ? FormatarPercentual(v) : Num(v)));
        return $@"
    {aviso}
    <h3>📊 Gráfico {nomeTipo} pronto!</h3>
    <p>Valores usados: {lista}</p>
    {gerado}
  ";
    }

    // ------------------------------------------------------------------
    // TentarPensarCalculo – pedidos do tipo "soma 1 2 3"
    // ------------------------------------------------------------------
    public static string? TentarPensarCalculo(string texto)
    {
        string norm = Norm(texto);
        var nums = ExtrairNumeros(texto);
        // Needs at least two numbers; otherwise it returns null so another handler can answer.
        if (nums.Count < 2) return null;
        string lista = string.Join(", ", nums.Select(Num));

        // The answer starts with the "[md]" marker and ends with the Python line followed by a
        // comment that shows the same result.
        string Resposta(string intro, double resultado, string codigo) =>
            $"[md]\n💭 **Pensando:** você me deu os números {lista} e {intro}\n\n**Resultado: {Num(resultado)}**\n\n```python\n{codigo}  # {Num(resultado)}\n```";

        string arr = "[" + lista + "]";

        // Checks run in a fixed order and the first match wins, so a text that asks for both sum
        // and average gets the sum.
        if (Regex.IsMatch(norm, @"som[ae]|somando|adicion"))
            return Resposta("quer a soma. Vou somar um por um até sobrar só o total.",
                nums.Sum(), $"numeros = {arr}\nsoma = sum(numeros)\nprint(soma)");

        if (Regex.IsMatch(norm, @"multiplic|produto"))
            return Resposta("quer a multiplicação. Vou multiplicar um por um, começando de 1.",
                nums.Aggregate(1d, (a, b) => a * b),
                $"numeros = {arr}\nproduto = 1\nfor n in numeros:\n    produto *= n\nprint(produto)");

        // Example: "media de 2, 4 e 9" gives 15 / 3 = 5.
        if (Regex.IsMatch(norm, @"media"))
            return Resposta($"quer a média. Vou somar todos e dividir pela quantidade de números ({nums.Count}).",
                nums.Sum() / nums.Count, $"numeros = {arr}\nmedia = sum(numeros) / len(numeros)\nprint(media)");

        if (Regex.IsMatch(norm, @"maior"))
            return Resposta("quer o maior entre eles. Vou comparar todos e ficar com o mais alto.",
                nums.Max(), $"numeros = {arr}\nmaior = max(numeros)\nprint(maior)");

        if (Regex.IsMatch(norm, @"menor"))
            return Resposta("quer o menor entre eles. Vou comparar todos e ficar com o mais baixo.",
                nums.Min(), $"numeros = {arr}\nmenor = min(numeros)\nprint(menor)");

        return null;
    }
}
