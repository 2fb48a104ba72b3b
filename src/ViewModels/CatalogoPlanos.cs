/*
 * Builds the four fixed plan cards for the comparison table. Cor and Degrade turn hex strings into
 * frozen solid or gradient brushes. Tokens builds each card's first feature line from the plan
 * limit and the cost of the model named by ModeloEstimativa. Criar returns a new list on every
 * call, but the frozen brushes inside it can be shared freely.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using QuaraRo.Models;
using QuaraRo.Services;

namespace QuaraRo.ViewModels;

public static class CatalogoPlanos
{
    /// <summary>
    /// Key given to Modelo.Achar to pick the model whose cost turns a plan limit into a sends
    /// estimate.
    /// </summary>
    const string ModeloEstimativa = "deluxe";

    /// <summary>
    /// ColorConverter parses "#RRGGBB" and throws on a malformed string, so every hex literal here
    /// must be valid.
    /// </summary>
    static Brush Cor(string hex) => Congelar(new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)));

    static Brush Degrade(string[] cores, bool diagonal = false)
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new(0, 0),
            EndPoint = diagonal ? new(1, 1) : new(1, 0),
        };
        // Stops are spread evenly: three colours land at 0, 0.5 and 1, and seven at steps of 1/6.
        // A single colour goes to 0, so the division by Length - 1 never sees zero.
        for (var i = 0; i < cores.Length; i++)
            b.GradientStops.Add(new((Color)ColorConverter.ConvertFromString(cores[i]),
                cores.Length == 1 ? 0 : (double)i / (cores.Length - 1)));
        return Congelar(b);
    }

    /// <summary>
    /// Freezing makes the brush read-only, so one instance can be used by any card and from any
    /// thread.
    /// </summary>
    static Brush Congelar(Brush b) { b.Freeze(); return b; }

    static string Milhar(int n) => n.ToString("N0", new CultureInfo("pt-BR"));

    /// <summary>
    /// Os tokens são compartilhados (uso renovado a cada 5h) e o que muda de um
    /// plano para outro é quanto esse saldo rende em mensagens do modelo padrão.
    /// </summary>
    static PlanoLinha Tokens(string plano)
    {
        // O Home não tem saldo: lá o que conta é a quantidade de mensagens.
        if (plano.Replace("Meltevel ", "").Trim() == "Home")
            return new PlanoLinha("token", "20 mensagens a cada 5h", "Sem limite de uso: é só a quantidade de mensagens");

        // Every card except the R$0 one shows LimiteDoPlano for that plan divided by this model's
        // CustoTokens.
        var modelo = Modelo.Achar(ModeloEstimativa);
        return new PlanoLinha("token", "Uso renovado a cada 5h",
            $"≈ {MeltevelTokens.LimiteDoPlano(plano) / modelo.CustoTokens} envios no {modelo.Nome}");
    }

    public static IReadOnlyList<PlanoItem> Criar() =>
    [
        new()
        {
            // This card's border is 1 thick; the other cards keep the default of 2.
            Nome = "Meltevel Home", Curto = "Home", Preco = "R$0", PrecoRiscado = false, EspessuraBorda = 1,
            Linhas =
            [
                Tokens("Meltevel Home"),
                new("robo", "Rower 2.3 Deluxe e Standard, 2.1 Deluxe, Mini e Clássico"),
                new("lampada", "Modo básico"),
                new("suporte", "Suporte padrão"),
            ],
            Borda = Cor("#2E2E30"), Fundo = Degrade(new[] { "#1C1C1E", "#141416" }, true), CorBotao = Cor("#4A4A4F"),
        },

        new()
        {
            Nome = "Meltevel Go", Curto = "Go", Preco = "R$4,49/mês", PrecoRiscado = true,
            Linhas =
            [
                Tokens("Meltevel Go"),
                new("cerebro", "Respostas avançadas"),
                new("foguete", "Suporte expandido"),
                new("imagem", "Gerador de imagem offline"),
            ],
            Borda = Degrade(new[] { "#00C3FF", "#007BFF", "#00C3FF" }), Fundo = Degrade(new[] { "#0B2A4A", "#13324F" }, true),
            CorBotao = Cor("#0A84FF"),
        },

        new()
        {
            Nome = "Meltevel Extended", Curto = "Extended", Preco = "R$39,99/mês", PrecoRiscado = true,
            Linhas =
            [
                Tokens("Meltevel Extended"),
                new("brilho", "Tudo do Go"),
                new("cerebro", "Rower 2.2 Crystal (gráficos, código e cálculo)"),
                new("bola", "Pensamento profundo"),
            ],
            Borda = Degrade(new[] { "#8E2DE2", "#C400FF", "#8E2DE2" }), Fundo = Degrade(new[] { "#2A1450", "#34205A" }, true),
            CorBotao = Cor("#8E2DE2"),
        },

        new()
        {
            Nome = "Meltevel Ultra", Curto = "Ultra", Preco = "R$99,99/mês", PrecoRiscado = true,
            Linhas =
            [
                Tokens("Meltevel Ultra"),
                new("brilho", "Tudo do Extended"),
                new("robo", "Prioridade nos modelos Rower"),
            ],
            Borda = Degrade(new[] { "#FF0000", "#FF9900", "#FFEE00", "#33FF00", "#00FFEE", "#0066FF", "#CC00FF" }),
            Fundo = Degrade(new[] { "#2C3E50", "#5C6573" }, true),
            CorBotao = Cor("#C400FF"),
        },
    ];
}
