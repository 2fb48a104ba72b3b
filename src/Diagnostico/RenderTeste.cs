/*
 * Renders answers for visual checks outside the normal window. Executar gets HTML either from the
 * answer engine, run with a fixed draw and a test memory, or from a ready file. It wraps that HTML
 * in a RespostaView on a dark padded Border and passes it to Desenhar, which lays it out at the
 * chosen width and saves a PNG. Estresse collects every message from the JSON answer banks and
 * runs a sample, plus the longest ones, through ConstrutorHtml with full layout and timing, then
 * writes a text report. Both methods return a process exit code: 0 on success, 1 on failure.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaraRo.Rower;
using QuaraRo.Services;
using QuaraRo.Render;

namespace QuaraRo.Diagnostico;

/// <summary>
/// Diagnóstico de renderização, pedido no CLI: 
/// --render "&lt;modelo&gt;" "&lt;pergunta&gt;" "&lt;png&gt;" [largura] roda o motor real e grava a resposta em um PNG para conferência visual
/// --render-html "&lt;arquivo&gt;" "&lt;png&gt;" [largura] (usa pedaços HTML prontos)
/// </summary>
public static class RenderTeste
{
    /// <summary>Memória do próprio usuário vazia, para o teste do motor ficar reproduzível.</summary>
    private sealed class MemoriaDeTeste : IMemoriaRower
    {
        /// <summary>
        /// Executar fills Linhas from the --mem arguments, and Funcoes returns it unchanged, so the
        /// engine sees exactly those entries. Lembrar discards every write, so a run never alters
        /// the memory.
        /// </summary>
        public List<FuncaoMemoria> Linhas { get; } = [];
        public string Apelido => "";
        public IReadOnlyList<FuncaoMemoria> Funcoes() => Linhas;
        public void Lembrar(string tipo, string texto, string substitui) { }
    }

    public static int Executar(string[] args)
    {
        try
        {
            var memoria = new MemoriaDeTeste();
            // Each "--mem a|b|c" pair adds one entry. The loop stops one short of the end so
            // args[i + 1] always exists, and a value that does not split into exactly three parts
            // is skipped.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--mem")
                {
                    var p = args[i + 1].Split('|');
                    if (p.Length == 3) memoria.Linhas.Add(new FuncaoMemoria(p[0], p[1], p[2]));
                }

            string html;
            string png;
            double largura = 860;
            // With "--render", the three following arguments are read as model, question and PNG
            // path. A missing one throws, and the catch below turns that into an error file.
            int iRender = Array.IndexOf(args, "--render");
            if (iRender >= 0)
            {
                string modelo = args[iRender + 1];
                string pergunta = args[iRender + 2];
                png = args[iRender + 3];
                // Width stays 860 unless a fifth argument parses as a double; for example,
                // "--render m q out.png 1200" gives 1200, while "--render m q out.png x" keeps
                // 860.
                if (iRender + 4 < args.Length && double.TryParse(args[iRender + 4], out double l)) largura = l;

                // renderização deve ser 100% reproduzível: mesmo sorteio sempre
                RowerEngine.Sorteio = _ => 0;
                html = new MotorRower(memoria).Responder(modelo, pergunta);
            }
            else
            {
                // --render-html <arquivo.html> <png> [largura]: testa só o pedaço HTML
                int i = Array.IndexOf(args, "--render-html");
                // This branch takes the HTML file from the argument after "--render-html", the PNG
                // from the next one, and an optional width from the one after that.
                html = File.ReadAllText(args[i + 1]);
                png = args[i + 2];
                if (i + 3 < args.Length && double.TryParse(args[i + 3], out double l)) largura = l;
            }
            // "--animar" anywhere in the arguments turns on animation in the view.
            bool anim = args.Contains("--animar");
            var view = new RespostaView { Animar = anim, Html = html };

            // fundo escuro e padding de 28
            var fundo = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(11, 13, 26)),
                Padding = new Thickness(28),
                Child = view
            };
            // The Border gets a fixed width, so 28 of padding on each side leaves 804 of the
            // default 860 for the answer view.
            fundo.Width = largura;

            return Desenhar(fundo, largura, png);
        }
        catch (Exception ex)
        {
            // The error file sits beside the last argument: "out.png" becomes "out.erro.txt", and
            // a trailing width "1200" becomes "1200.erro.txt".
            File.WriteAllText(Path.ChangeExtension(args.Last(), ".erro.txt"), ex.ToString());
            return 1;
        }
    }

    /// <summary>
    /// Passa por cada resposta dos bancos pelo construtor de HTML e mede o tempo. Falha se alguma lançar exceção ou der altura inválida.
    /// </summary>
    public static int Estresse(string? saida, int quantas)
    {
        var sb = new System.Text.StringBuilder();
        int falhas = 0;
        try
        {
            // The banks are every *.json file in Dados/rower under the executable's folder.
            string dir = Path.Combine(AppContext.BaseDirectory, "Dados", "rower");
            var respostas = new List<(string Banco, string Chave, string Html)>();
            foreach (var arq in Directory.GetFiles(dir, "*.json"))
            {
                var dados = CarregadorRower.Carregar(arq);
                // Coletar walks an item tree recursively. Each message becomes one entry; a
                // message starting with "[md]" after its leading whitespace is converted from
                // markdown with the prefix removed. A Leitura adds one combined HTML entry, and
                // then each child in Opcoes is visited. The key is the item's first key, or "?"
                // when it has none.
                void Coletar(ItemRower it)
                {
                    foreach (var msg in it.Mensagens ?? [])
                    {
                        string m = msg.TrimStart();
                        string html = m.StartsWith("[md]", StringComparison.Ordinal)
                            ? MarkdownHtml.Converter(m[4..].Trim())
                            : msg;
                        // The ${nomeIA} placeholder is replaced with a fixed name before drawing.
                        respostas.Add((dados.Id, it.Chaves.FirstOrDefault() ?? "?", html.Replace("${nomeIA}", "Davi")));
                    }
                    if (it.Leitura is { } f)
                        respostas.Add((dados.Id, it.Chaves.FirstOrDefault() ?? "?",
                            f.Antes + f.Cab + "<div class=\"mem-resposta\">" + f.Padrao + "</div>"));
                    foreach (var o in it.Opcoes) Coletar(o);
                }
                foreach (var it in dados.Itens) Coletar(it);
            }

            // uma amostra a cada passo + as 80 mais longas como teste de pressão
            int passo = Math.Max(1, respostas.Count / quantas);
            // The step is the count divided by quantas, with a minimum of 1. For example, 1000
            // answers with quantas 100 gives a step of 10 and picks indices 0, 10, …, 990, which
            // is 100 answers. When quantas exceeds the count, the step is 1 and every answer is
            // taken.
            var lote = respostas.Where((_, i) => i % passo == 0).ToList();
            // The 80 longest answers are appended even if the sample already holds them, so some
            // answers are drawn twice.
            lote.AddRange(respostas.OrderByDescending(r => r.Html.Length).Take(80));
            sb.AppendLine($"{respostas.Count} respostas nos bancos; desenhando {lote.Count}");

            // One stopwatch runs for the whole loop. Each timing is the difference between two
            // Elapsed readings, and the reported total covers every answer.
            var sw = Stopwatch.StartNew();
            var medicoes = new List<(double Ms, string Banco, string Chave, int Tamanho)>();
            double alturaMax = 0;
            foreach (var (banco, chave, html) in lote)
            {
                try
                {
                    double t0 = sw.Elapsed.TotalMilliseconds;
                    // Build, measure at width 800 with unlimited height, arrange and update, so
                    // each timing covers full layout and not just construction.
                    var painel = new ConstrutorHtml(animar: false).Construir(html);
                    // altura NaN ou negativa no Measure = falha
                    painel.Measure(new Size(800, double.PositiveInfinity));
                    painel.Arrange(new Rect(0, 0, 800, painel.DesiredSize.Height));
                    painel.UpdateLayout();
                    double dt = sw.Elapsed.TotalMilliseconds - t0;
                    medicoes.Add((dt, banco, chave, html.Length));
                    alturaMax = Math.Max(alturaMax, painel.DesiredSize.Height);
                    if (double.IsNaN(painel.DesiredSize.Height) || painel.DesiredSize.Height < 0)
                        throw new InvalidOperationException("altura inválida " + painel.DesiredSize.Height);
                }
                catch (Exception e)
                {
                    falhas++;
                    // Every failure is counted, but only the first 15 are written to the report.
                    if (falhas <= 15) sb.AppendLine($"FALHOU [{banco}] {chave}: {e.GetType().Name}: {e.Message}");
                }
            }
            var top = medicoes.OrderByDescending(x => x.Ms).Take(3);
            // The summary line gives total seconds, the mean and slowest time per answer, and the
            // tallest height seen. The three slowest answers follow.
            sb.AppendLine($"tempo total {sw.Elapsed.TotalSeconds:F1}s; média {medicoes.Average(x => x.Ms):F1} ms; mais lenta {medicoes.Max(x => x.Ms):F0} ms; maior altura {alturaMax:F0}px");
            foreach (var t in top) sb.AppendLine($"   lenta: {t.Ms:F0} ms  [{t.Banco}] {t.Chave}  ({t.Tamanho} letras de HTML)");
            sb.AppendLine(falhas == 0 ? "\nTUDO CERTO" : $"\n{falhas} FALHA(S)");
        }
        catch (Exception e)
        {
            falhas++;
            sb.AppendLine("ERRO NO TESTE: " + e);
        }
        // The report is written whatever happened, when a path was given. The exit code is 1 if
        // any answer failed or if collecting the answers threw.
        if (saida is not null) File.WriteAllText(saida, sb.ToString());
        return falhas > 0 ? 1 : 0;                       // código de saída
    }

    /// <summary>
    /// Desenha a borda num PNG.
    /// </summary>
    private static int Desenhar(Border fundo, double largura, string png)
    {
        // as fontes e o pincel vêm dos recursos do App, propagados a partir do Border
        TextElement.SetFontFamily(fundo, (FontFamily)Application.Current.FindResource("FonteMeltevel"));
        // These attached text properties are inherited from the Border down to the view.
        // FindResource throws if a key is missing from the App resources, and Executar's catch
        // then writes the error file.
        TextElement.SetForeground(fundo, (Brush)Application.Current.FindResource("PincelTexto"));

        // mede com altura livre, arranja no tamanho final e atualiza o layout
        fundo.Measure(new Size(largura, double.PositiveInfinity));
        // Arranging at the measured height makes the bitmap height match the content.
        fundo.Arrange(new Rect(0, 0, largura, fundo.DesiredSize.Height));
        fundo.UpdateLayout();

        // Sizes are rounded up; for example, a height of 1234.2 becomes 1235. At 96 DPI one
        // device-independent unit is one pixel.
        int w = (int)Math.Ceiling(largura), h = (int)Math.Ceiling(fundo.DesiredSize.Height);
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(fundo);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        // The stream is disposed when the method returns, after Save has finished.
        using var fs = File.Create(png);
        enc.Save(fs);
        return 0;
    }
}
