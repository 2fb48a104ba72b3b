/*
 * Tests of a bank read by CarregadorRower from JSON text and answered by RowerEngine, as MotorRower
 * joins them: the fallbacks of the loader and the memory written by a follow-up option.
 */
using System.Text;
using QuaraRo.Rower;
using Xunit;

namespace QuaraRo.Testes;

public class RowerEngineTestes
{
    private static DadosRower Ler(string json) => CarregadorRower.Carregar(new MemoryStream(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void ItensQueNaoSaoListaViramListaVazia()
    {
        foreach (var itens in new[] { "null", "{}", "\"x\"" })
            Assert.Empty(Ler($$"""{"id":"mini","itens":{{itens}}}""").Itens);
    }

    [Fact]
    public void OpcaoDoFocoGravaSuaMemoria()
    {
        var dados = Ler("""
            {"id":"standard23","padrao":["?"],"itens":[{"c":["meu pc"],"m":["<p>Qual?</p>"],"f":"pc",
             "o":[{"c":["notebook"],"m":["<p>Anotado.</p>"],"mem":{"t":"tenho","x":"um notebook","s":""}}]}]}
            """);
        var memoria = new MemoriaGravada();
        var motor = new RowerEngine(dados, MarkdownHtml.Converter, memoria);

        Assert.Equal("<p>Qual?</p>", motor.BuscarResposta("meu pc", ""));
        Assert.Equal("<p>Anotado.</p>", motor.BuscarResposta("notebook", ""));
        Assert.Equal(new[] { new FuncaoMemoria("tenho", "", "um notebook") }, memoria.Funcoes());
    }
}
