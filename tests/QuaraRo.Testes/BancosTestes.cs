/*
 * Tests of the nine Rower banks (Dados/rower/<id>.json) through MotorRower, as the program joins
 * them: greeting with the nickname, bank and default answers, the JSON follow-up options, the
 * memory items with the Windows 11 reading and the style preferences, and Deluxe W answering like
 * Deluxe. They mirror what TesteServicos (MotorComMemoria, Tela) expects of the banks on Windows.
 */
using QuaraRo.Models;
using QuaraRo.Rower;
using QuaraRo.Services;
using Xunit;

namespace QuaraRo.Testes;

public class BancosTestes
{
    /// <summary>The empty-conversation suggestions, as in ChatViewModel.BancoDeSugestoes (WPF code).</summary>
    private static readonly string[] Sugestoes =
    [
        "O que é fotossíntese?", "O que é o Big Bang?", "O que foi o Renascimento?", "O que é democracia?",
        "O que é uma equação?", "Como funciona a internet?", "O que é inteligência artificial?",
        "O que é JSON?", "Gráfico de pizza com 30, 50 e 20", "Exemplo de código em Python",
    ];

    private readonly MemoriaGravada _memoria = new();
    private readonly MotorRower _motor;

    public BancosTestes()
    {
        // Always the first greeting and default answer, so answers can be compared.
        RowerEngine.Sorteio = _ => 0;
        _motor = new MotorRower(_memoria);
    }

    public static IEnumerable<object[]> Ids() => Modelo.Todos.Select(m => new object[] { m.Id });

    public static IEnumerable<object[]> IdsComMemoria() => new[] { "standard23", "deluxe23", "deluxe23w" }.Select(id => new object[] { id });

    /// <summary>True for a code point in the ranges TesteServicos counts as emoji.</summary>
    private static bool TemEmoji(string s) =>
        s.EnumerateRunes().Any(r => r.Value is >= 0x1F300 and <= 0x1FAFF || r.Value is >= 0x2600 and <= 0x27BF);

    [Theory]
    [MemberData(nameof(Ids))]
    public void CadaBancoCarregaSaudaRespondeAsSugestoesEOPadrao(string id)
    {
        var dados = CarregadorRower.Carregar(Path.Combine(AppContext.BaseDirectory, "Dados", "rower", id + ".json"));
        Assert.Equal(id, dados.Id);
        Assert.Equal(Modelo.Achar(id)!.Nome, dados.Nome);

        // Every greeting key greets by the nickname (no item key is near enough to steal it).
        _memoria.Apelido = "Teo";
        foreach (var chave in dados.SaudChaves)
        {
            Assert.Contains("Teo", _motor.Responder(id, chave));
            Assert.False(_motor.RespostaFoiPadrao(id), chave);
        }
        _memoria.Apelido = "";
        Assert.Contains("usuário", _motor.Responder(id, "oi"));

        // Each suggestion gets a bank answer; Crystal's chart comes from RowerExtras, tested elsewhere.
        foreach (var sugestao in Sugestoes.Where(s => id != "crystal" || !s.StartsWith("Gráfico", StringComparison.Ordinal)))
        {
            var resposta = _motor.Responder(id, sugestao);
            Assert.False(_motor.RespostaFoiPadrao(id), sugestao);
            if (sugestao.StartsWith("Gráfico", StringComparison.Ordinal)) Assert.Contains("<a href=\"meltevel://planos\">", resposta);
            if (sugestao.Contains("Python")) Assert.Contains("<code class=\"language-python\">", resposta);
        }
        _motor.ResetarFoco();

        Assert.Contains("👋", _motor.Responder(id, "tchau"));
        Assert.Contains("De nada", _motor.Responder(id, "obrigado"));
        // "tchau" is anchored: not at the start of the question, it does not match.
        _motor.Responder(id, "ok então tchau");
        Assert.True(_motor.RespostaFoiPadrao(id));

        Assert.Equal(dados.Padrao[0], _motor.Responder(id, "xyzzy qwerty asdf"));
        Assert.True(_motor.RespostaFoiPadrao(id));
    }

    [Fact]
    public void OJsonOfereceUmExemploEFechaNoObrigado()
    {
        Assert.Contains("JSON", _motor.Responder("standard23", "O que é JSON?"));
        Assert.Contains("<code class=\"language-json\">", _motor.Responder("standard23", "me dá um exemplo"));
        // The closing option answers about JSON (not the general thanks) and ends the focus.
        Assert.Contains("sobre JSON", _motor.Responder("standard23", "obrigado"));
        _motor.Responder("standard23", "me dá um exemplo");
        Assert.True(_motor.RespostaFoiPadrao("standard23"));
    }

    [Theory]
    [MemberData(nameof(IdsComMemoria))]
    public void AsFrasesDeMemoriaGravamEOWindows11LeCpuERam(string id)
    {
        var linha = (string tipo, string param, string texto) => new FuncaoMemoria(tipo, param, texto);

        // Empty memory: the reading box asks for the processor and nothing is written.
        var semDados = _motor.Responder(id, "meu pc atende os requisitos do windows 11?");
        Assert.Contains("<div class=\"mem-leitura\">", semDados);
        Assert.Contains("Eu tenho um CPU", semDados);
        Assert.Empty(_memoria.Linhas);
        Assert.Contains("Ainda não sei", _motor.Responder(id, "que computador eu uso?"));

        Assert.Contains("um PC com Windows 11", _motor.Responder(id, "eu uso o windows 11"));
        Assert.Equal(new[] { linha("tenho", "", "um PC com Windows 11") }, _memoria.Linhas);
        Assert.Contains("Windows 11", _motor.Responder(id, "que computador eu uso?"));
        _motor.Responder(id, "eu uso windows");
        Assert.Equal(new[] { linha("tenho", "", "um PC com Windows") }, _memoria.Linhas);

        Assert.Contains("um CPU Ryzen 5 5600", _motor.Responder(id, "eu tenho um cpu Ryzen 5 5600"));
        Assert.Contains("16 GB de RAM", _motor.Responder(id, "meu pc tem 16 gb de ram"));
        Assert.Contains(linha("tenho", "", "um CPU Ryzen 5 5600"), _memoria.Linhas);
        Assert.Contains(linha("tenho", "", "16 GB de RAM"), _memoria.Linhas);
        var atende = _motor.Responder(id, "meu pc atende os requisitos do windows 11?");
        Assert.Contains("Ryzen 5 5600", atende);
        Assert.Contains("16 GB de RAM", atende);
        Assert.Contains("Sim!", atende);

        // The other phrasings replace the CPU and RAM lines, and the verdict follows them.
        _motor.Responder(id, "meu processador é i7 7700");
        _motor.Responder(id, "tenho 2 gb de ram");
        Assert.Equal(3, _memoria.Linhas.Count);
        var naoAtende = _motor.Responder(id, "requisitos do windows 11");
        Assert.Contains("i7 7700", naoAtende);
        Assert.Contains("abaixo do mínimo", naoAtende);
        Assert.Contains("Não.", naoAtende);

        // "seja mais amigável" simplifies the words of the answers.
        Assert.Contains("utilizar", _motor.Responder(id, "o que é fotossíntese?"));
        Assert.Contains("seja amigável", _motor.Responder(id, "seja mais amigável"));
        Assert.Contains(linha("quero", "seja", "amigável"), _memoria.Linhas);
        var simples = _motor.Responder(id, "o que é fotossíntese?");
        Assert.DoesNotContain("utilizar", simples, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("usar", simples);

        // "comece as respostas com" puts a paragraph before every answer.
        var viajando = _motor.Responder(id, "estou viajando");
        _motor.Responder(id, "comece as respostas com Oiii");
        Assert.Contains(linha("fale", "com", "no início: \"Oiii\""), _memoria.Linhas);
        Assert.StartsWith("<p>Oiii</p>", _motor.Responder(id, "estou viajando"));

        // A "com nenhum(a) emojis" line, as typed in the panel, takes the emoji out.
        _memoria.Linhas.Add(linha("fale", "com nenhum(a)", "emojis"));
        Assert.True(TemEmoji(viajando));
        Assert.False(TemEmoji(_motor.Responder(id, "estou viajando")));
    }

    [Fact]
    public void ODeluxeWRespondeComoODeluxe()
    {
        foreach (var pergunta in Sugestoes.Append("oi").Append("estou viajando").Append("xyzzy qwerty asdf"))
            Assert.Equal(_motor.Responder("deluxe23", pergunta), _motor.Responder("deluxe23w", pergunta));
    }
}
