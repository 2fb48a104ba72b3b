/*
 * Tests of what is kept between runs: the conversations file of ArmazenamentoConversas and the
 * config.json of Configuracao. ArmazenamentoConversas has no folder parameter: its Pasta comes once
 * from the local application data folder, which on Linux follows XDG_DATA_HOME, so the class
 * points that variable at a temporary folder before the store is first touched, and the test
 * refuses to write anywhere else, so the user's real files are never read or replaced.
 */
using QuaraRo.Models;
using QuaraRo.Services;
using Xunit;

namespace QuaraRo.Testes;

public sealed class ConversasTestes : IDisposable
{
    private static readonly string Dados = Path.Combine(Path.GetTempPath(), "QuaraRoDados_" + Guid.NewGuid().ToString("N"));

    /// <summary>The folder must exist: GetFolderPath gives "" for a missing one.</summary>
    static ConversasTestes()
    {
        Directory.CreateDirectory(Dados);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dados);
    }

    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "QuaraRoConfig_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Dados itself stays: Pasta was read from it once and must keep existing.
        foreach (var p in new[] { Path.Combine(Dados, "QuaraRo"), _pasta })
            if (Directory.Exists(p)) Directory.Delete(p, true);
    }

    [Fact]
    public void ConversasVoltamEntreExecucoesEArquivoEstragadoDaListaVazia()
    {
        Assert.StartsWith(Dados, ArmazenamentoConversas.Pasta);
        Assert.Empty(ArmazenamentoConversas.Carregar());

        var conversa = new Conversa { Titulo = "fotossíntese", RecusouEm = 2 };
        conversa.Mensagens.Add(new Mensagem(false, "p1\np2") { Tipo = JanelaContexto.TipoCompactada });
        conversa.Mensagens.Add(new Mensagem(true, "o que é fotossíntese?"));
        conversa.Mensagens.Add(new Mensagem(false, "<p>A luz vira <b>açúcar</b>.</p>"));
        conversa.Mensagens.Add(new Mensagem(false, "Limite de uso atingido!") { Tipo = JanelaContexto.TipoAviso });
        ArmazenamentoConversas.Salvar([conversa]);

        var volta = Assert.Single(ArmazenamentoConversas.Carregar());
        Assert.Equal((conversa.Id, "fotossíntese", 2, conversa.Criada), (volta.Id, volta.Titulo, volta.RecusouEm, volta.Criada));
        Assert.Equal(
            conversa.Mensagens.Select(m => (m.DoUsuario, m.Tipo, m.Texto, m.Hora)),
            volta.Mensagens.Select(m => (m.DoUsuario, m.Tipo, m.Texto, m.Hora)));

        File.WriteAllText(Path.Combine(ArmazenamentoConversas.Pasta, "conversas.json"), "[{\"Titulo\": ");
        Assert.Empty(ArmazenamentoConversas.Carregar());
    }

    [Fact]
    public void ConfiguracaoVoltaEntreExecucoesEArquivoEstragadoDaOPadrao()
    {
        var config = new Configuracao(_pasta);
        Assert.Equal(("Meltevel Home", "standard23"), (config.Dados.Plano, config.Dados.ModeloId));
        config.Dados.Plano = "Meltevel Ultra";
        config.Dados.ModeloId = "crystal";
        config.Dados.TokensGastos = 650;
        config.Dados.BloqueadoEmMs = 1_790_000_000_000;
        config.Dados.BarraExpandida = true;
        config.Salvar();

        var volta = new Configuracao(_pasta).Dados;
        Assert.Equal(("Meltevel Ultra", "crystal", 650, 1_790_000_000_000L, true),
            (volta.Plano, volta.ModeloId, volta.TokensGastos, volta.BloqueadoEmMs, volta.BarraExpandida));

        File.WriteAllText(Path.Combine(_pasta, "config.json"), "{ \"Plano\": ");
        var estragada = new Configuracao(_pasta).Dados;
        Assert.Equal(("Meltevel Home", 0, false), (estragada.Plano, estragada.TokensGastos, estragada.BarraExpandida));
    }
}
