/*
 * Tests of the context layer in Services/Motor.cs: the window marks of JanelaContexto.Calcular,
 * the recent questions, the retry of default answers in Resolver, the compaction summary and the
 * marker line of a compacted message. Texts are plain letters, so each turn's token estimate
 * (length / 4 rounded up, plus 4) is known.
 */
using QuaraRo.Models;
using QuaraRo.Services;
using Xunit;
using static QuaraRo.Services.JanelaContexto;

namespace QuaraRo.Testes;

public class JanelaContextoTestes
{
    /// <summary>A plain text whose token estimate is exactly <paramref name="tokens"/>.</summary>
    private static string ComTokens(int tokens) => new('a', (tokens - 4) * 4);

    private static Mensagem Usuario(string texto) => new(true, texto);
    private static Mensagem Meltevel(string texto, string tipo = "") => new(false, texto) { Tipo = tipo };

    [Fact]
    public void CalcularMarcaDentroForaECompactada()
    {
        // Summary of 20 tokens (two lines joined by " | "), then turns of 30, 40 and 30.
        var mensagens = new List<Mensagem>
        {
            Usuario("pergunta antiga"),
            Meltevel(new string('b', 30) + "\n" + new string('c', 30), TipoCompactada),
            Usuario(ComTokens(30)),
            Meltevel("fora da janela", TipoAviso),
            Meltevel(ComTokens(40)),
            Usuario(ComTokens(30)),
        };
        var turnos = Turnos(mensagens);
        Assert.Equal([Papel.Usuario, Papel.Resumo, Papel.Usuario, Papel.Meltevel, Papel.Usuario], turnos.Select(t => t.Papel));

        var estado = Calcular(turnos, 100);
        Assert.Equal([Marca.Compactada, Marca.Dentro, Marca.Fora, Marca.Dentro, Marca.Dentro], estado.Marcas);
        Assert.Equal((120, 100, true), (estado.Total, estado.Pct, estado.Cheia));

        // No limit: nothing is left out.
        Assert.DoesNotContain(Marca.Fora, Calcular(turnos, 0).Marcas);

        // The newest turn stays even when it alone is larger than the window.
        var grande = Calcular(Turnos([Usuario(ComTokens(30)), Usuario(ComTokens(50))]), 10);
        Assert.Equal([Marca.Fora, Marca.Dentro], grande.Marcas);
    }

    [Fact]
    public void PerguntasRecentesVemDaMaisNovaParaAMaisVelhaSemAPerguntaAtual()
    {
        var mensagens = new List<Mensagem>
        {
            Meltevel("p1\np2", TipoCompactada),
            Usuario("q3"),
            Meltevel("r3"),
            Usuario("q4"),
            Meltevel("r4"),
            Usuario("q5"),
        };
        Assert.Equal(["q4", "q3", "p2", "p1"], PerguntasRecentes(mensagens, 1000, "q5"));
        Assert.Equal(["q5", "q4", "q3", "p2", "p1"], PerguntasRecentes(mensagens, 1000, "outra"));
        // Only what is still inside the window is reported; the summary always stays.
        Assert.Equal(["q5", "p2", "p1"], PerguntasRecentes(mensagens, 20, null));
    }

    [Fact]
    public void ResolverRetomaOuCombinaOTopicoSoQuandoOMotorCaiNoPadrao()
    {
        // A stand-in engine: only these requests have a bank answer; anything else is the default.
        var banco = new Dictionary<string, string>
        {
            ["o que é fotossíntese?"] = "FOTO",
            ["Python & Flask"] = "PY",
            ["Flask"] = "FLASK",
            ["o que é fotossíntese? como ela funciona por dentro"] = "COMBINADA",
        };
        var pedidos = new List<string>();
        var padrao = false;
        string Buscar(string p)
        {
            pedidos.Add(p);
            padrao = !banco.ContainsKey(p);
            return padrao ? "PADRAO" : banco[p];
        }
        string Resolver(string pergunta, params string[] recentes) => JanelaContexto.Resolver(pergunta, recentes, Buscar, () => padrao);

        // A direct bank answer, or no topic to lean on, keeps the direct answer.
        Assert.Equal("FOTO", Resolver("o que é fotossíntese?", "Flask"));
        Assert.Equal("PADRAO", Resolver("me explica melhor"));

        // A repeat request goes back to the newest topic that the bank answers, with the lead-in.
        Assert.Equal("<p>Claro! Vou retomar o que eu disse sobre <b>“Python &amp; Flask”</b>:</p>PY",
            Resolver("Me explica melhor", "sem resposta", "Python & Flask"));

        // "e quanto ao X?" asks for X; a pronoun question joins the recent topic.
        Assert.Equal("FLASK", Resolver("e quanto ao Flask?", "o que é fotossíntese?"));
        Assert.Equal("COMBINADA", Resolver("como ela funciona por dentro", "o que é fotossíntese?"));

        // A standalone question keeps its default answer and is never joined to the old topic.
        pedidos.Clear();
        Assert.Equal("PADRAO", Resolver("o que é six seven?", "o que é fotossíntese?"));
        Assert.Equal(["o que é six seven?"], pedidos);
    }

    [Fact]
    public void ResumoGuardaAsPerguntasMaisNovasDentroDoOrcamento()
    {
        var mensagens = new List<Mensagem> { Meltevel("antiga 1\nantiga 2", TipoCompactada) };
        for (var i = 0; i < 30; i++)
        {
            mensagens.Add(Usuario($"pergunta número {i} " + new string('x', 80)));
            mensagens.Add(Meltevel("resposta " + i));
            mensagens.Add(Meltevel("aviso " + i, TipoAviso));
        }

        var resumo = Resumo(mensagens);
        Assert.InRange(Tokens("Resumo da conversa: " + string.Join(" | ", resumo)), 1, TokensResumoMax);
        Assert.All(resumo, l => Assert.True(l.Length <= 70 && l.StartsWith("pergunta número ")));
        // Oldest first, ending on the newest, and the next older question would not have fitted.
        var numeros = resumo.Select(l => int.Parse(l.Split(' ')[2])).ToList();
        var primeira = numeros[0];
        Assert.Equal(Enumerable.Range(primeira, 30 - primeira), numeros);
        Assert.True(Tokens("Resumo da conversa: " + string.Join(" | ", resumo.Prepend(Corta($"pergunta número {primeira - 1} " + new string('x', 80), 70)))) > TokensResumoMax);

        // Short histories keep the old summary lines too.
        Assert.Equal(["antiga 1", "antiga 2", "nova"], Resumo([mensagens[0], Usuario("nova"), Meltevel("r")]));
    }

    [Fact]
    public void TextoMarcadorContaAsPerguntasDoResumo()
    {
        // "Resumo da conversa: a | b | c" has 29 characters: 8 + 4 = 12 tokens.
        Assert.Equal("— Conversa compactada · resumo de 3 perguntas guardado (~12 tokens) —",
            Meltevel("a\nb\n\nc", TipoCompactada).TextoMarcador);
        Assert.Contains("resumo de 1 pergunta guardado", Meltevel("a", TipoCompactada).TextoMarcador);
        Assert.Equal("", Meltevel("a\nb").TextoMarcador);
    }
}
